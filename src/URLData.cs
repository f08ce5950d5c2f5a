/// <summary>
/// The token of Patcher's steps: where the launcher config says the files and the game version are.
/// </summary>
public class URLData
{
    public string mainCDNURL;
    public string altCDNURL;
    public string gameURL;
    public string currentBuild;
}

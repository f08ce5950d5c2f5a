using UnityEngine;

/// <summary>
/// Opens its url when clicked.
/// </summary>
public class OpenOnClick : MonoBehaviour
{
    public string url;

    void OnClick()
    {
        Application.OpenURL(url);
    }
}

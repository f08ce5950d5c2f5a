using System.Diagnostics;
using UnityEngine;

/// <summary>
/// The Start button: disabled until Enable(); a click then starts the game program.
/// </summary>
public class LaunchAppOnClick : MonoBehaviour
{
    public string appPath;

    public bool isEnabled { get; private set; }

    public void Enable()
    {
        isEnabled = true;
    }

    void OnClick()
    {
        if (isEnabled)
            Process.Start(appPath);
    }
}

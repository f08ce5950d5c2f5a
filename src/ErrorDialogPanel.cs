using System;
using UnityEngine;

/// <summary>
/// The error dialog: a title, a message and a retry button that hides it and runs the retry.
/// </summary>
public class ErrorDialogPanel : MonoBehaviour
{
    public UILabel title;
    public UILabel message;
    public GameObject retryButton;

    Action _retry;

    void Awake()
    {
        gameObject.SetActive(false);
    }

    public void ShowPanel(string titleText, string messageText, Action retry)
    {
        title.text = titleText;
        message.text = messageText;
        _retry = retry;
        retryButton.SetActive(true);
        gameObject.SetActive(true);
    }

    /// <summary>
    /// This launcher is outdated: no retry is offered.
    /// </summary>
    public void ShowUpdatePanel(string version)
    {
        ShowPanel(Stage.Titles[(int) Stages.OutdatedPatcher],
            Stage.Messages[(int) Stages.OutdatedPatcher] + " Your version: " + version, null);
        retryButton.SetActive(false);
    }

    void OnRetry()
    {
        gameObject.SetActive(false);
        if (_retry != null)
            _retry();
    }
}

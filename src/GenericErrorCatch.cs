using UnityEngine;

/// <summary>
/// Shows the error dialog for any exception that reaches the engine's log.
/// </summary>
public static class GenericErrorCatch
{
    public static ErrorDialogPanel errorDialog;

    public static void Refresh()
    {
        Application.RegisterLogCallback(OnLog);
    }

    static void OnLog(string condition, string stackTrace, LogType type)
    {
        if (type == LogType.Exception && errorDialog != null)
            errorDialog.ShowPanel("Unexpected error", condition, null);
    }
}

using System;
using System.Collections;
using Svelto.Tasks;
using UnityEngine;

/// <summary>
/// Downloads one file, relative to the main CDN (or to the game URL) unless its url is absolute, is done,
/// and hands the text or the bytes on. A failed download calls the critical error with a retry that downloads again.
/// </summary>
public class DownloadFileTask : Task, ITaskChain
{
    public DownloadFileTask(Stages stage, Stages errorStage, string url, Action<Stages, Action> onCriticalError,
        Action<string> onText) : this(stage, errorStage, url, false, onCriticalError, onText, null)
    {
    }

    public DownloadFileTask(Stages stage, Stages errorStage, string url, bool fromGameURL,
        Action<Stages, Action> onCriticalError, Action<string> onText)
        : this(stage, errorStage, url, fromGameURL, onCriticalError, onText, null)
    {
    }

    public DownloadFileTask(Stages stage, Stages errorStage, string url, Action<Stages, Action> onCriticalError,
        Action<byte[]> onBytes) : this(stage, errorStage, url, false, onCriticalError, null, onBytes)
    {
    }

    DownloadFileTask(Stages stage, Stages errorStage, string url, bool fromGameURL,
        Action<Stages, Action> onCriticalError, Action<string> onText, Action<byte[]> onBytes)
    {
        _stage = stage;
        _errorStage = errorStage;
        _url = url;
        _fromGameURL = fromGameURL;
        _onCriticalError = onCriticalError;
        _onText = onText;
        _onBytes = onBytes;
    }

    public void Execute(object token)
    {
        _urlData = (URLData) token;
        TaskRunner.Instance.Run(Download());
    }

    IEnumerator Download()
    {
        using (WWW www = new WWW(FullURL()))
        {
            yield return www;

            if (www.error != null)
            {
                Debug.LogError("Could not download " + www.url + ": " + www.error);
                _onCriticalError(_errorStage, () => Execute(_urlData));
                yield break;
            }

            GA.API.Design.NewEvent("Step:" + _stage);
            isDone = true;
            executeOnComplete(true);

            // Last, so that an error found in the data shows over the next step's label.
            if (_onText != null)
                _onText(www.text);
            else
                _onBytes(www.bytes);
        }
    }

    string FullURL()
    {
        if (_url.Contains("://"))
            return _url;

        return (_fromGameURL ? _urlData.gameURL : _urlData.mainCDNURL) + _url;
    }

    readonly Stages _stage;
    readonly Stages _errorStage;
    readonly string _url;
    readonly bool _fromGameURL;
    readonly Action<Stages, Action> _onCriticalError;
    readonly Action<string> _onText;
    readonly Action<byte[]> _onBytes;
    URLData _urlData;
}

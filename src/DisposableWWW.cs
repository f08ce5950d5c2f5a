using System;
using UnityEngine;

/// <summary>
/// One download that can be disposed; DisposeWithError aborts a stuck one and marks it failed.
/// </summary>
public class DisposableWWW : IDisposable
{
    public readonly WWW www;

    public DisposableWWW(string url)
    {
        www = new WWW(url);
    }

    public bool isDisposed { get; private set; }
    public bool hadError { get; private set; }

    public void Dispose()
    {
        if (isDisposed)
            return;
        isDisposed = true;
        www.Dispose();
    }

    public void DisposeWithError()
    {
        hadError = true;
        Dispose();
    }
}

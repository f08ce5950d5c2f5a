/*
 * Lets any thread hand work to the main thread: PushAction enqueues under a lock, and the single
 * instance made by Init drains the queue in its Update each frame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Runs actions pushed from any thread on the main thread, in the next frame.
/// </summary>
public class MainThreadCaller : MonoBehaviour
{
    public static MainThreadCaller Instance { get; private set; }

    readonly Queue<Action> _actions = new Queue<Action>();

    public static void Init()
    {
        if (Instance == null)
            Instance = new GameObject("MainThreadCaller").AddComponent<MainThreadCaller>();
    }

    public void PushAction(Action action)
    {
        lock (_actions) _actions.Enqueue(action);
    }

    void Update()
    {
        // Takes one action at a time and runs it outside the lock, so an action may push more
        // work; those actions also run in this same Update.
        while (true)
        {
            Action action;
            lock (_actions)
            {
                if (_actions.Count == 0)
                    return;
                action = _actions.Dequeue();
            }
            action();
        }
    }
}

/*
 * Describes a unit of work that reports progress, completion and completion callbacks.
 */
using System;

namespace Svelto.Tasks
{
    public interface IAbstractTask
    {
        IAbstractTask OnComplete(Action<bool> action);
        bool isDone { get; }
        float progress { get; }
    }
}

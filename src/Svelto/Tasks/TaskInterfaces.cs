/*
 * Declares a runner contract for starting, pausing and stopping coroutines, and a task that can
 * execute.
 */
using System.Collections;
using System.Collections.Generic;

namespace Svelto.Tasks
{
    public interface IRunner {
        void StartCoroutine(IEnumerator task);
        /// <summary>
        /// This overload accepts an enumerable as well as an enumerator.
        /// </summary>
        void StartCoroutine(IEnumerable task);

        void StopAllCoroutines();

        bool paused { get; set; }
        bool stopped { get; }
    }

    public interface ITask : IAbstractTask
    {
        void Execute();
    }
}

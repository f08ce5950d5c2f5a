using System.Collections;
using System.Collections.Generic;

namespace Svelto.Tasks
{
    /// <summary>
    /// One task of the TaskRunner that can be paused, resumed and stopped. Nested iterators run to their end
    /// before the outer one goes on; anything else they yield goes on to the engine.
    /// </summary>
    public class TaskRoutine
    {
        readonly TaskRunner _runner;
        readonly IEnumerator _task;
        volatile bool _paused;
        volatile bool _stopped;

        internal TaskRoutine(TaskRunner runner, IEnumerator task)
        {
            _runner = runner;
            _task = task;
        }

        public void Start()
        {
            _runner.runner.StartCoroutine(Process());
        }

        public void Stop()
        {
            _stopped = true;
        }

        public void Pause()
        {
            _paused = true;
        }

        /// <summary>
        /// Does nothing to a stopped routine.
        /// </summary>
        public void Resume()
        {
            _paused = false;
        }

        IEnumerator Process()
        {
            IEnumerator task = Flatten(_task);
            while (!_stopped)
            {
                if (_paused)
                    yield return null;
                else if (task.MoveNext())
                    yield return task.Current;
                else
                    yield break;
            }
        }

        internal static IEnumerator Flatten(IEnumerator root)
        {
            var stack = new Stack<IEnumerator>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                if (!top.MoveNext())
                    stack.Pop();
                else if (top.Current is IEnumerator)
                    stack.Push((IEnumerator) top.Current);
                else
                    yield return top.Current;
            }
        }
    }
}

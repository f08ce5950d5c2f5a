/*
 * Gives each coroutine its own background thread, which steps the flattened coroutine with a 1 ms
 * sleep between steps. Each thread captures the generation count when it is started.
 * StopAllCoroutines raises that count, so threads started earlier end at their next check and
 * later ones run normally.
 */
using System.Collections;
using System.Threading;

namespace Svelto.Tasks
{
    /// <summary>
    /// Runs each coroutine on a background thread; StopAllCoroutines ends the ones it runs.
    /// </summary>
    public class MultiThreadRunner : IRunner
    {
        volatile int _generation;
        volatile bool _stopped;
        volatile bool _paused;

        public bool paused
        {
            get { return _paused; }
            set { _paused = value; }
        }

        public bool stopped
        {
            get { return _stopped; }
        }

        public void StartCoroutine(IEnumerable task)
        {
            StartCoroutine(task.GetEnumerator());
        }

        public void StartCoroutine(IEnumerator task)
        {
            _stopped = false;
            int generation = _generation;
            new Thread(() => Run(task, generation)) {IsBackground = true}.Start();
        }

        public void StopAllCoroutines()
        {
            _stopped = true;
            _generation++;
        }

        void Run(IEnumerator task, int generation)
        {
            IEnumerator steps = TaskRoutine.Flatten(task);
            // While paused, the thread sleeps without stepping. The stopped property only reports
            // the last StopAllCoroutines call, until the next StartCoroutine clears it.
            while (generation == _generation && (_paused || steps.MoveNext()))
                Thread.Sleep(1);
        }
    }
}

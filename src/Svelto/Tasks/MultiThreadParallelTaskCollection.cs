/*
 * The first MoveNext sizes the pool of worker threads and starts it. Each worker takes iterators
 * from the shared, locked queue and steps each one, flattened, to its end, so one worker may run
 * several tasks in turn. MoveNext returns true until the live-worker count reaches zero, then
 * raises onComplete and returns false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Svelto.Tasks
{
    /// <summary>
    /// Run by its runner, it runs its tasks in parallel on threads, at most maxConcurrentTasks at once, and
    /// ends, raising onComplete, when all have ended. Stopping the runner stops it for good, without onComplete.
    /// </summary>
    public class MultiThreadParallelTaskCollection : IEnumerator
    {
        public event Action onComplete;

        readonly IRunner _runner;
        readonly uint _maxConcurrentTasks;
        readonly Queue<IEnumerator> _tasks = new Queue<IEnumerator>();
        /// <summary>
        /// A value of -1 means not yet started. After the start it counts the live worker threads,
        /// and each worker decrements it as it exits.
        /// </summary>
        int _running = -1;
        volatile bool _stopped;

        bool stopped
        {
            // Once the runner reports stopped, that state is latched here. This collection
            // therefore stays stopped even though MultiThreadRunner.StartCoroutine later clears
            // the runner's flag.
            get { return _stopped || (_stopped = _runner.stopped); }
        }

        public MultiThreadParallelTaskCollection(IRunner runner) : this(runner, (uint) Environment.ProcessorCount)
        {
        }

        public MultiThreadParallelTaskCollection(IRunner runner, uint maxConcurrentTasks)
        {
            _runner = runner;
            _maxConcurrentTasks = maxConcurrentTasks;
        }

        public void Add(IEnumerator task)
        {
            _tasks.Enqueue(task);
        }

        public object Current
        {
            get { return null; }
        }

        public bool MoveNext()
        {
            if (_running < 0)
            {
                // For example, a limit of 8 with 3 queued tasks starts 3 threads. With no tasks,
                // the count is 0, no thread starts, and this same call raises onComplete. A task
                // added after this point runs only if a worker is still taking from the queue.
                _running = (int) Math.Min(_maxConcurrentTasks, (uint) _tasks.Count);
                for (int i = _running; i > 0; i--)
                    new Thread(Work) {IsBackground = true}.Start();
            }

            if (stopped)
                return false;
            if (Thread.VolatileRead(ref _running) > 0)
                return true;

            if (onComplete != null)
                onComplete();
            return false;
        }

        public void Reset()
        {
        }

        void Work()
        {
            while (!stopped)
            {
                IEnumerator task;
                lock (_tasks)
                {
                    if (_tasks.Count == 0)
                        break;
                    task = _tasks.Dequeue();
                }

                IEnumerator steps = TaskRoutine.Flatten(task);
                // While the runner is paused, the worker sleeps 1 ms per turn without stepping;
                // otherwise it steps the task until it ends. Nested iterators are handled by
                // Flatten.
                while (!stopped && (_runner.paused || steps.MoveNext()))
                    if (_runner.paused)
                        Thread.Sleep(1);
            }

            Interlocked.Decrement(ref _running);
        }
    }
}

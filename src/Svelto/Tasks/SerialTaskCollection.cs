using System.Collections;
using System.Collections.Generic;

namespace Svelto.Tasks
{
    /// <summary>
    /// Runs its items in order: an iterator to its end, an ITask by Execute() and an ITaskChain by
    /// Execute(token), each then waited on until it is done.
    /// </summary>
    public class SerialTaskCollection : IEnumerator
    {
        readonly List<object> _tasks = new List<object>();
        readonly object _token;
        IEnumerator _run;

        public SerialTaskCollection(object token)
        {
            _token = token;
        }

        public void Add(IEnumerator task)
        {
            _tasks.Add(task);
        }

        public void Add(IAbstractTask task)
        {
            _tasks.Add(task);
        }

        public object Current
        {
            get { return _run.Current; }
        }

        public bool MoveNext()
        {
            if (_run == null)
                _run = Run();
            return _run.MoveNext();
        }

        public void Reset()
        {
            _run = null;
        }

        IEnumerator Run()
        {
            foreach (object task in _tasks)
            {
                if (task is IEnumerator)
                {
                    yield return task;
                    continue;
                }

                if (task is ITaskChain)
                    ((ITaskChain) task).Execute(_token);
                else
                    ((ITask) task).Execute();

                while (!((IAbstractTask) task).isDone)
                    yield return null;
            }
        }
    }
}

using System.Collections;
using UnityEngine;

namespace Svelto.Tasks
{
    /// <summary>
    /// Runs tasks on the main thread as coroutines of a MonoBehaviour it makes for itself.
    /// </summary>
    public class TaskRunner
    {
        static TaskRunner _instance;
        MonoBehaviour _runner;

        public static TaskRunner Instance
        {
            get { return _instance ?? (_instance = new TaskRunner()); }
        }

        internal MonoBehaviour runner
        {
            get
            {
                if (_runner == null)
                    _runner = new GameObject("TaskRunner").AddComponent<RunnerBehaviour>();
                return _runner;
            }
        }

        public TaskRoutine CreateTask(IEnumerator task)
        {
            return new TaskRoutine(this, task);
        }

        /// <summary>
        /// Starts the task at once; a null task is ignored.
        /// </summary>
        public void Run(IEnumerator task)
        {
            if (task != null)
                CreateTask(task).Start();
        }

        public void Stop()
        {
            runner.StopAllCoroutines();
        }

        class RunnerBehaviour : MonoBehaviour
        {
        }
    }
}

/*
 * Base class for tasks that report completion only through a done flag.
 */
using System;

namespace Svelto.Tasks
{
    public abstract class Task : IAbstractTask
    {
        /// <summary>
        /// Starting with an empty delegate means the field is never null when invoked.
        /// </summary>
        protected Action<bool>	executeOnComplete = delegate(bool b){};

        protected Task()
        {
        }

        public virtual bool isDone
        {
            get;
            protected set;
        }

        public virtual float progress
        {
            // Progress is all-or-nothing: 0 until done, then 1.
            get { return isDone ? 1 : 0; }
        }

        public virtual IAbstractTask OnComplete(Action<bool> action)
        {
            // Callbacks are added to the delegate, and returning this allows calls to be chained.
            executeOnComplete += action;
            return this;
        }
    }
}

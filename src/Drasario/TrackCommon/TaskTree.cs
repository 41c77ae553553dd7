using Drasario.Multithreading;
using System;
using System.Collections.Generic;

namespace Drasario.TrackCommon
{
    /// <summary>
    /// A multithreading task tree
    /// </summary>
    public class TaskTree
    {
        private List<TaskTree> _tasks = new List<TaskTree>();

        public class ConcreteTask : TaskTree
        {
            public Action _action;
            public Task _task;

            /// <summary>
            /// Returns false once the task has ended, and the parent then drops the task from its
            /// list. Ended may be raised on every call after the end.
            /// </summary>
            public override bool Update()
            {
                TryRun();

                bool ended;

                if (EnableMultithread)
                {
                    ended = _task.HasEnded;
                }
                else
                {
                    ended = true;
                }

                if (ended && Ended != null)
                    Ended();

                return !ended;
            }

            public override void TryRun()
            {
                if (!_running)
                {
                    _running = true;

                    if (EnableMultithread)
                    {
                        _task.Run();
                    }
                    else
                    {
                        if (_action != null)
                            _action();
                    }
                }
            }
        }

        /*
         * Action called when all tasks are resolved
         */
        public Action Ended;



        /// <summary>
        /// Add a sub-task
        /// </summary>
        /// <param name="task">sub-task</param>
        public void Add(TaskTree task)
        {
            _tasks.Add(task);
        }

        /// <summary>
        /// Try to run the task : not thread-safe !
        /// </summary>
        public virtual void TryRun()
        {
            if (!_running)
            {
                _running = true;
            }
        }

        public void Wait()
        {
            do
            { }
            while (Update());
        }

        /// <summary>
        /// Try to Update (call this to run the task)
        /// </summary>
        /// <returns>True, while the task is still running</returns>
        public virtual bool Update()
        {
            // Children are updated in order, and a child is removed as soon as its own Update
            // returns false.
            TryRun();

            bool allTasksEnded = true;

            for (int i = 0; i < _tasks.Count; i++)
            {
                var task = _tasks[i];

                if(!task.Update())
                {
                    _tasks.RemoveAt(i);
                    i--;
                }
                else
                {
                    allTasksEnded = false;
                }
            }

            // Ended fires on every Update in which no child remains running, including a tree with
            // no children at all.
            if (allTasksEnded && Ended != null)
                Ended();

            return !allTasksEnded;
        }

        /// <summary>
        /// Add a task to the tree
        /// </summary>
        /// <param name="action">The task to run</param>
        public TaskTree Add(Action action)
        {
            ConcreteTask task = new ConcreteTask();

            // The mode is fixed when a task is added. Update later reads the flag again, so the
            // flag must not change while tasks are pending.
            if (EnableMultithread)
            {
                task._task = Task.Create(action);
            }
            else
            {
                task._action = action;
            }

            Add(task);
            return task;
        }

        private bool _running = false;

        private static bool EnableMultithread = true;
    }
}

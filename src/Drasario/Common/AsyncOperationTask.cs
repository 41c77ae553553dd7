using System;
using System.Collections;
using System.Threading.Tasks;

namespace Drasario.Common
{
    /// <summary>
    /// An <see cref="IAsyncOperation"/> representing a <see cref="Task"/>, currently
    /// executing.
    /// </summary>
    /// <remarks>
    /// The <see cref="Task"/> returned by the wrapped function is expected to already be started, that is
    /// calling <see cref="Task.Start()"/> on the <see cref="Task"/> is not required.
    /// </remarks>
    public class AsyncOperationTask : IAsyncOperation
    {
        private Func<Task> _taskFunc;

        /// <summary>
        /// Create a new <see cref="AsyncOperationTask"/>.
        /// </summary>
        /// <param name="taskFunc">The function creating the task to wrap in this operation.</param>
        /// <param name="name">The descriptive name of this operation.</param>
        public AsyncOperationTask(Func<Task> taskFunc, string name = null)
        {
            Name = name;
            _taskFunc = taskFunc;
        }

        /// <inheritdoc />
        public override void Abort()
        {
            throw new NotImplementedException("AsyncOperationTask does not handle Abort");
        }

        /// <inheritdoc />
        public override IEnumerator OnExecute()
        {
            // A null function or a null task ends the operation at once instead of raising an
            // error.
            Task task = _taskFunc?.Invoke();
            if (task == null)
            {
                yield break;
            }
			
			// The wait checks IsCompleted only, so a faulted or cancelled task also ends the
			// operation and its exception is not rethrown here.
			while (!task.IsCompleted)
            {
                yield return null;
            }

            // The function reference is released only after a run that reached completion.
            _taskFunc = null;
        }
    }
}

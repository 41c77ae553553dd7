using System.Collections;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Drasario.Common
{
    /// <summary>
    /// An operation that runs over several frames as a coroutine of <see cref="CoroutineManager"/>.
    /// Its body is <see cref="OnExecute"/>, by default the enumerator given at construction; Done is
    /// raised once the body has ended or the operation was aborted.
    /// </summary>
    public class IAsyncOperation
    {
        public string Name { get; set; }

        protected IEnumerator Enumerator { get; set; }

        public bool ShowProgression { get; set; }

        public bool AllowSceneActivation { get; set; }

        public bool IsRunning { get; private set; }

        public bool IsDone { get; private set; }

        public bool IsAborted { get; private set; }

        public string Error { get; private set; }

        public virtual bool HasProgress => false;

        public virtual float Progress => IsDone ? 1.0f : 0.0f;

        public virtual string FormatName => Name;

        public event AsyncOperationEvent Done;

        public IAsyncOperation()
        {
        }

        public IAsyncOperation(IEnumerator enumerator, string name)
        {
            Enumerator = enumerator;
            Name = name;
        }

        /// <summary>
        /// Waits for an addressable load to end.
        /// </summary>
        public IAsyncOperation(AsyncOperationHandle handle, string name)
            : this(WaitHandle(handle), name)
        {
        }

        private static IEnumerator WaitHandle(AsyncOperationHandle handle)
        {
            while (handle.IsValid() && !handle.IsDone)
            {
                yield return null;
            }
        }

        public virtual IEnumerator OnExecute()
        {
            return Enumerator;
        }

        /// <summary>
        /// Starts the operation now, unless it is already running or done.
        /// </summary>
        public void Execute()
        {
            AsyncOperationManager.Instance.ExecuteOperation(this);
        }

        /// <summary>
        /// Ends the operation: one that has not started yet never runs its body, one that runs stops
        /// at its next step. Done is raised either way.
        /// </summary>
        public virtual void Abort()
        {
            if (IsDone)
            {
                return;
            }

            IsAborted = true;
            if (!IsRunning)
            {
                Finish();
            }
        }

        public void _SetError(string error)
        {
            Error = error;
            IDrasarioLogger.LogError<ILoggerTag>((Name ?? GetType().Name) + ": " + error, null);
        }

        /// <summary>
        /// The coroutine that runs the body step by step; nested enumerators and operations that the
        /// body yields are waited on by <see cref="CoroutineEx"/>.
        /// </summary>
        internal IEnumerator Run()
        {
            if (IsRunning || IsDone)
            {
                yield break;
            }

            IsRunning = true;
            IEnumerator body = IsAborted ? null : OnExecute();
            while (body != null && !IsAborted && body.MoveNext())
            {
                yield return body.Current;
            }

            IsRunning = false;
            Finish();
        }

        private void Finish()
        {
            if (IsDone)
            {
                return;
            }

            IsDone = true;
            Done?.Invoke(this);
        }

        public override string ToString()
        {
            return Name ?? GetType().Name;
        }
    }
}

/*
 * Runs asynchronous operations either at once through ExecuteOperation or through a first-in
 * first-out queue, where only one queued operation is current at a time. Every started operation
 * goes into _running and is subscribed to Done. OnOperationDone unsubscribes it and, when it was
 * the current queued one, clears it and moves the queue on. Operations that are already done are
 * skipped instead of started.
 */
using System.Collections;
using System.Collections.Generic;

namespace Drasario.Common
{
    /// <summary>
    /// Runs <see cref="IAsyncOperation"/>s: directly, or one at a time through its queue.
    /// </summary>
    public class AsyncOperationManager : TrueSingleton<AsyncOperationManager>
    {
        private readonly List<IAsyncOperation> _queue = new List<IAsyncOperation>();
        private readonly List<IAsyncOperation> _running = new List<IAsyncOperation>();
        private IAsyncOperation _currentQueued;

        public bool HasQueuedOperations => _currentQueued != null || _queue.Count > 0;

        /// <summary>
        /// True while an operation that lets scenes activate is queued or running.
        /// </summary>
        public bool HasAllowSceneActivationOperations
        {
            get
            {
                foreach (IAsyncOperation operation in _running)
                {
                    if (operation.AllowSceneActivation) return true;
                }
                foreach (IAsyncOperation operation in _queue)
                {
                    if (operation.AllowSceneActivation) return true;
                }
                return false;
            }
        }

        public void AddQueuedOperation(IAsyncOperation operation)
        {
            _queue.Add(operation);
            // Work starts here only when no queued operation is current. Otherwise the new
            // operation waits until OnOperationDone finishes the current one.
            if (_currentQueued == null)
            {
                ExecuteNextQueued();
            }
        }

        public void ExecuteOperation(IAsyncOperation operation)
        {
            if (operation.IsRunning || operation.IsDone)
            {
                return;
            }
            CoroutineManager.Start(ExecuteOperationCoroutine(operation));
        }

        /// <summary>
        /// This is not an iterator, so its body runs as soon as it is called. The operation is
        /// therefore already in _running and subscribed before CoroutineManager receives the
        /// enumerator from Run.
        /// </summary>
        public IEnumerator ExecuteOperationCoroutine(IAsyncOperation operation)
        {
            // A finished operation raises Done no more, so it is not kept among the running ones.
            if (operation.IsDone)
            {
                return operation.Run();
            }
            _running.Add(operation);
            operation.Done += OnOperationDone;
            return operation.Run();
        }

        private void OnOperationDone(IAsyncOperation operation)
        {
            operation.Done -= OnOperationDone;
            _running.Remove(operation);
            if (operation == _currentQueued)
            {
                _currentQueued = null;
                ExecuteNextQueued();
            }
        }

        private void ExecuteNextQueued()
        {
            // Entries that are already done are dropped without becoming current. One that is
            // already running when dequeued would be skipped by ExecuteOperation, so it is
            // subscribed here so that its Done still moves the queue on.
            while (_currentQueued == null && _queue.Count > 0)
            {
                IAsyncOperation next = _queue[0];
                _queue.RemoveAt(0);
                if (next.IsDone)
                {
                    continue;
                }
                _currentQueued = next;
                if (next.IsRunning)
                {
                    next.Done += OnOperationDone;
                }
                ExecuteOperation(next);
            }
        }
    }
}

/*
 * Queues prioritized async tasks and runs them one batch at a time. RequestTaskExecution gets the
 * context and element indices from the settings, then adds the request. LateUpdate starts
 * ExecuteRequests when requests are waiting, no preventer is registered and no batch is running.
 * ExecuteRequests sorts in descending order, so the smallest indices sit at the end of the list,
 * then pops and awaits one delegate at a time. Requests added during a batch are re-sorted in so
 * they still take their place. Cancelling, by a game mode stopping or by a preventer added with
 * the cancel flag, ends the batch and discards every request still queued. Start must run before
 * any request is made.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Core.Game;
using UnityEngine;

namespace Drasario.GCU3.Game.PriorityManagement
{
    public sealed class PriorityManager : IGenericManager<PriorityManager>
    {
        /// <summary>
        /// The delegate receives the current batch's token and should stop when it is cancelled.
        /// </summary>
        public delegate Task PrioritizedTaskDelegate(CancellationToken token);
        
        [SerializeField]
        private PriorityManagerSettings _settings;

        private List<PrioritizedRequest> _requests;
        private PrioritizedRequestsComparer _requestsComparer;
        private CancellationTokenSource _currentExecutionTokenSource;
        private SemaphoreSlim _executionSemaphore;
        /// <summary>
        /// While any object is registered here, LateUpdate starts no new batch.
        /// </summary>
        private Preventer<object> _executionPreventers;

        private sealed class PrioritizedRequest : IDisposable
        {
            private PriorityRequest _request;
            private int _contextPriority;
            private int _elementPriority;

            public PriorityRequest Request => _request;
            public int ContextPriority => _contextPriority;
            public int ElementPriority => _elementPriority;

            public PrioritizedRequest(in PriorityRequest request, in int contextPriority, in int elementPriority)
            {
                _request = request;
                _contextPriority = contextPriority;
                _elementPriority = elementPriority;
            }

            public void Dispose()
            {
                if (_request != null)
                {
                    _request.Dispose();
                    _request = null;
                }
            }
        }

        /// <summary>
        /// Orders by context index first, then by element index. The modifier flips the direction.
        /// </summary>
        private sealed class PrioritizedRequestsComparer : IComparer<PrioritizedRequest>
        {
            private int _comparisonModifier = 1;

            public PrioritizedRequestsComparer(bool useAscendingOrder)
            {
                _comparisonModifier = useAscendingOrder ? 1 : -1;
            }

            public int Compare(PrioritizedRequest x, PrioritizedRequest y)
            {
                // Example in descending mode: (0,2), (1,0) and (0,1) sort to (1,0), (0,2), (0,1).
                // RemoveLast then takes (0,1) first, so smaller indices run sooner.
                var contextComparison = _comparisonModifier * x.ContextPriority.CompareTo(y.ContextPriority);
                if (contextComparison != 0)
                {
                    return contextComparison;
                }

                return _comparisonModifier * x.ElementPriority.CompareTo(y.ElementPriority);
            }
        }

        protected override void OnDestroy()
        {
            // Pending requests are disposed before the list is dropped. Cancelling here also ends
            // any batch still awaiting.
            ClearAllRequests();

            _requests = null;
            _requestsComparer = null;

            if (_currentExecutionTokenSource != null)
            {
                _currentExecutionTokenSource.Cancel();
                _currentExecutionTokenSource.Dispose();
                _currentExecutionTokenSource = null;
            }

            if (_executionSemaphore != null)
            {
                _executionSemaphore.Dispose();
                _executionSemaphore = null;
            }

            if (_executionPreventers != null)
            {
                ((IPreventer<object>)_executionPreventers).Delete();
                _executionPreventers = null;
            }

            if (GameModeManager.HasInstance)
            {
                GameModeManager.Instance.GameModeStopped -= OnGameModeStopped;
            }

            base.OnDestroy();
        }

        protected override void Start()
        {
            base.Start();
            
            _requests = new List<PrioritizedRequest>();
            // false selects descending order, which puts the highest priority at the end of the
            // list for RemoveLast.
            _requestsComparer = new PrioritizedRequestsComparer(false);
            // A count of 0 marks a batch in progress. Both RequestTaskExecution and LateUpdate
            // rely on this.
            _executionSemaphore = new SemaphoreSlim(1, 1);
            _executionPreventers = new Preventer<object>();

            GameModeManager.Instance.GameModeStopped += OnGameModeStopped;
        }

        private void OnGameModeStopped(IGameMode obj)
        {
            _currentExecutionTokenSource?.Cancel();
        }

        public void RequestTaskExecution(PriorityRequest request)
        {
            // When the lookup fails, the settings leave int.MaxValue in any index they did not
            // find, so the request is still queued but sorts after the others.
            if (!_settings.TryRetrievePrioritiesForRequest(request, out int contextPriority, out int elementPriority))
            {
                IDrasarioLogger.LogWarning<GCU3Tags.PriorityManagement>(GetType().Name, 
                    "Settings couldn't retrieve priorities for the current request, we'll use the default values provided by the settings");
            }

            var newRequest = new PrioritizedRequest(request, contextPriority, elementPriority);
            _requests.Add(newRequest);

            // Sorting happens here only while a batch runs. Otherwise ExecuteRequests sorts when
            // it starts.
            if (_executionSemaphore.CurrentCount == 0)
            {
                _requests.Sort(_requestsComparer);
            }
        }

        public void AddExecutionPreventer(in object lockObject, in bool cancelCurrentExecution)
        {
            _executionPreventers.Add(lockObject);

            if (cancelCurrentExecution)
            {
                // Cancelling also drops every request still queued once the current task returns.
                _currentExecutionTokenSource?.Cancel();
            }
        }

        public void RemoveExecutionPreventer(in object lockObject)
        {
            _executionPreventers.Remove(lockObject);
        }

        private void LateUpdate()
        {
            // The count check keeps a second batch from starting while one is still awaiting.
            if (!((IPreventer<object>)_executionPreventers).IsEmpty() || _requests.Count == 0 || _executionSemaphore.CurrentCount == 0)
            {
                return;
            }

            // Fire and forget. Failures of individual tasks are caught and logged inside the loop.
            _ = ExecuteRequests();
        }

        private async Task ExecuteRequests()
        {
            // The LateUpdate guard ensures the count is 1 here, so this Wait does not block. It
            // takes the slot before the first await.
            _executionSemaphore.Wait();
            _requests.Sort(_requestsComparer);

            using (_currentExecutionTokenSource = new CancellationTokenSource())
            {
                var token = _currentExecutionTokenSource.Token;

                while (_requests.Count != 0)
                {
                    // Taking the last element gives the highest-priority request remaining.
                    var currentRequest = _requests.RemoveLast();
                    try
                    {
                        await currentRequest.Request.TaskDelegate(token);
                        // Catches a cancellation that arrives while the delegate runs, even if the
                        // delegate ignores its token and completes normally.
                        token.ThrowIfCancellationRequested();
                    }
                    catch (OperationCanceledException _)
                    {
                        // The finally does the cleanup, then we leave the loop
                        break;
                    }
                    catch (Exception e)
                    {
                        IDrasarioLogger.LogError<GCU3Tags.PriorityManagement>(GetType().Name, 
                            $"An exception occured while executing a priority request" +
                            $" context {currentRequest.Request.Parameters.ContextUid}" +
                            $" element {currentRequest.Request.Parameters.ElementUid}: {System.Environment.NewLine} " +
                            $"{e}");
                    }
                    finally
                    {
                        // Each request is disposed whether it succeeded, threw or was cancelled.
                        currentRequest.Dispose();
                    }
                }
            }

            // After a cancellation, the requests still queued are discarded. The null check covers
            // OnDestroy having cleared the list during the await.
            if (_currentExecutionTokenSource != null
                && _currentExecutionTokenSource.IsCancellationRequested
                && _requests != null)
            {
                for (var i = _requests.Count; i-- != 0;)
                {
                    _requests[i].Dispose();
                }

                _requests.Clear();
            }

            _currentExecutionTokenSource = null;
            // The null-conditional call covers the semaphore having been disposed by OnDestroy
            // while the batch was awaiting.
            _executionSemaphore?.Release();
        }

        public void ClearAllRequests()
        {
            if (_requests != null)
            {
                // Iterates backward from Count - 1 down to 0, disposing each request before the
                // list is cleared.
                for (var i = _requests.Count; i-- != 0;)
                {
                    _requests[i].Dispose();
                }
                _requests.Clear();
            }
        }
    }
}

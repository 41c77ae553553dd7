/*
 * Bundles PriorityParameters with the delegate to run. PriorityManager reads both when it ranks
 * and executes the request.
 */
using System;

namespace Drasario.GCU3.Game.PriorityManagement
{
    public sealed class PriorityRequest : IDisposable
    {
        private PriorityParameters _parameters;
        private PriorityManager.PrioritizedTaskDelegate _taskDelegate;

        public PriorityParameters Parameters => _parameters;
        public PriorityManager.PrioritizedTaskDelegate TaskDelegate => _taskDelegate;

        public PriorityRequest(in PriorityParameters parameters, in PriorityManager.PrioritizedTaskDelegate taskDelegate)
        {
            _parameters = parameters;
            _taskDelegate = taskDelegate;
        }

        public void Dispose()
        {
            // Only the delegate is cleared. Parameters stays readable after disposal, which the
            // error log in PriorityManager relies on.
            _taskDelegate = null;
        }
    }
}

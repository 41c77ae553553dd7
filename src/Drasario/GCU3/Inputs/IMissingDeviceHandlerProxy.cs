/*
 * Lets only one missing-device request run at a time. HandleMissingDevices stores the task from
 * the subclass's _HandleMissingDevices, awaits it, then clears it. A second call made while that
 * task is still pending logs an error and returns false at once, without starting another request.
 */
using System.Threading.Tasks;
using Drasario.Common;

namespace Drasario.GCU3.Inputs
{
    public abstract class IMissingDeviceHandlerProxy: IProjectProxy
    {
        private Task<bool> _missingDevicesTask = null;

        protected abstract Task<bool> _HandleMissingDevices();
        
        public bool MissingDeviceHandlingInProgress => _missingDevicesTask != null && !_missingDevicesTask.IsCompleted;

        public async Task<bool> HandleMissingDevices()
        {
            if (MissingDeviceHandlingInProgress)
            {
                IDrasarioLogger.LogError<ILoggerTag>(GetType().Namespace, "Missing devices handler already handling a missing device request for a player");
                return false;
            }

            _missingDevicesTask = _HandleMissingDevices();
            
            var result = await _missingDevicesTask;

            _missingDevicesTask = null;
            
            return result;
        }
    }
}

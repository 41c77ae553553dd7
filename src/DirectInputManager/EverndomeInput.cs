/*
 * Delays an action until calls stop arriving, and pairs a device record with events that relay its
 * removal and state changes. Each Debounce call cancels every pending delay, registers a new
 * cancellation source and starts a timer. The timer's continuation runs the action only if its own
 * source was not cancelled, so only the last call in a burst within the timeout fires.
 */
using System.Collections.Generic;
using System;
using System.Threading.Tasks;
using System.Threading;

namespace DirectInputManager
{
    public class Debouncer
    {
        public Debouncer(int timeoutMs = 300)
        {
            TimeoutMs = timeoutMs;
        }

        public void Debounce(Action TargetAction)
        {
            CancelAllTokens();

            System.Threading.CancellationTokenSource tokenSource = new System.Threading.CancellationTokenSource();

            lock (_lockThis)
            {
                CancelTokens.Add(tokenSource);
            }

            // The continuation is scheduled on the caller's synchronization context, so Debounce
            // needs one to exist where it is called, and the action runs back on that context.
            Task.Delay(TimeoutMs, tokenSource.Token)
                .ContinueWith((task) =>
                {
                    // ContinueWith without options also runs after a cancelled delay, so this
                    // check is what drops every call superseded by a later one.
                    if (tokenSource.IsCancellationRequested == false)
                    {
                        CancelAllTokens();
                        CancelTokens = new List<CancellationTokenSource>();

                        lock (_lockThis)
                        {
                            TargetAction();
                        }
                    }
                },
                TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void CancelAllTokens()
        {
            foreach (CancellationTokenSource cancelToken in CancelTokens)
            {
                if (cancelToken.IsCancellationRequested == false)
                    cancelToken.Cancel();
            }
        }

        int TimeoutMs;
        List<CancellationTokenSource> CancelTokens = new List<CancellationTokenSource>();
        readonly object _lockThis = new System.Object();
    }

    public class ActiveDeviceInfo
    {
        public event deviceInfoEvent OnDeviceRemoved;
        public event deviceStateEvent OnDeviceStateChange;

        public void DeviceRemoved(DeviceInfo device)
        {
            OnDeviceRemoved?.Invoke(device);
        }

        public void DeviceStateChange(DeviceInfo device, FlatJoyState2 state)
        {
            OnDeviceStateChange?.Invoke(device, state);
        }

        public DeviceInfo deviceInfo;
        /// <summary>
        /// Stored alongside the device for callers to compare against, e.g. to spot a change in
        /// state.
        /// </summary>
        public int stateHash;
    }
}

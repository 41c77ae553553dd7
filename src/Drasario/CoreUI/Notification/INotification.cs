/*
 * Base component for timed notifications whose outcome is set by OnAccept, OnCancel or OnClose, or
 * ends through a timeout. Show starts a delay of DurationInMs alongside a polling loop and returns
 * whatever outcome is stored when either of them finishes. Init resets the stored outcome to None
 * before each showing.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;

namespace Drasario.CoreUI.Notification
{
    public abstract class INotification : MonoBehaviour
    {
        [SerializeField]
        private int _durationInMs = 5000;
        private NotificationResult _result = NotificationResult.None;
        private Task<NotificationResult> _timer;

        public NotificationResult Result { get => _result; }

        public int DurationInMs { get => _durationInMs; set => _durationInMs = value; }

        public virtual void Init(INotificationParameters parameters = null)
        {
            _result = NotificationResult.None;
        }

        public async Task<NotificationResult> Show()
        {
            _timer = WaitForDuration();
            // Show returns _result rather than the value of whichever task ended first, so after a
            // timeout with no user action the result is None, not the timer's Cancel.
            await Task.WhenAny(WaitForResult(), _timer);

            return _result;
        }

        private async Task<NotificationResult> WaitForResult()
        {
            // Polls once per continuation through Task.Yield and also stops as soon as the timer
            // completes, so this loop never outlives the timeout.
            while (_result == NotificationResult.None && !_timer.IsCompleted)
            {
                await Task.Yield();
            }

            return _result;
        }

        private async Task<NotificationResult> WaitForDuration()
        {
            await Task.Delay(_durationInMs);
            return NotificationResult.Cancel;
        }

        public virtual void OnAccept()
        {
            _result = NotificationResult.Accept;
        }

        public virtual void OnCancel()
        {
            _result = NotificationResult.Cancel;
        }

        public virtual void OnClose()
        {
            _result = NotificationResult.Close;
        }

        public virtual void Dispose()
        {
            // Destroying the GameObject removes the notification from the scene; the instance must
            // not be used after this call.
            Destroy(gameObject);
        }
    }
}

/*
 * Invokes one of two UnityEvents depending on InputManager.Instance.HasMainDevice. This happens
 * each time the manager raises DeviceAvailabilityChangedEvent, and optionally when the component
 * is enabled. Subscription is tried in Awake and retried in Start and OnEnable while _eventPlugged
 * is false. OnDisable drops it, so re-enabling subscribes again.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Drasario.Core.Inputs
{
    //=====================================================================================
    public class UnityEventsDeviceConnected : MonoBehaviour
    {
        //-------------------------------------------------------------------------------------
        [SerializeField] private UnityEvent _onDeviceConnected = new UnityEvent();
        [SerializeField] private UnityEvent _onDeviceDisconected = new UnityEvent();
        [SerializeField] private bool _playAtOnEnable = true;

        /// <summary>
        /// Guards against adding the same handler twice across Awake, Start and OnEnable.
        /// </summary>
        private bool _eventPlugged = false;

        //-------------------------------------------------------------------------------------
        #region Local Methods
        private void OnDeviceAvailabilityChanged(bool available)
        {
            // The available argument is not used. The event choice reads HasMainDevice from the
            // manager instead.
            CallDeviceEvent();
        }
        #endregion

        //-------------------------------------------------------------------------------------
        private void Awake()
        {
            TryPlugWithManager();
        }

        //-------------------------------------------------------------------------------------
        private void TryPlugWithManager()
        {
            // With no manager yet, the flag stays false so Start or the next OnEnable retries.
            if (InputManager.Instance != null)
            {
                _eventPlugged = true;
                InputManager.Instance.DeviceAvailabilityChangedEvent += OnDeviceAvailabilityChanged;
            }
        }

        //-------------------------------------------------------------------------------------
        private void OnDestroy()
        {
            if (InputManager.HasInstance)
            {
                // Skipped when there is no instance, since then there is nothing to unsubscribe
                // from.
                InputManager.Instance.DeviceAvailabilityChangedEvent -= OnDeviceAvailabilityChanged;
            }
        }

        //-------------------------------------------------------------------------------------
        private void Start()
        {
            // Covers a manager that appeared between Awake and Start.
            if (!_eventPlugged)
            {
                TryPlugWithManager();
            }
        }

        //-------------------------------------------------------------------------------------
        private void OnEnable()
        {
            if (!_eventPlugged)
            {
                TryPlugWithManager();
            }

            // When enabled, the matching event is raised once on enable, giving listeners the
            // current device state without waiting for a change.
            if (_playAtOnEnable && InputManager.Instance != null)
            {
                CallDeviceEvent();
            }
        }

        //-------------------------------------------------------------------------------------
        private void OnDisable()
        {
            if (InputManager.HasInstance)
            {
                // The flag is cleared only when the unsubscribe happened, so the next OnEnable
                // re-subscribes.
                _eventPlugged = false;
                InputManager.Instance.DeviceAvailabilityChangedEvent -= OnDeviceAvailabilityChanged;
            }
        }

        //-------------------------------------------------------------------------------------
        private void CallDeviceEvent()
        {
            // This assumes InputManager.Instance is not null. OnEnable checks for a manager
            // before calling this.
            if (InputManager.Instance.HasMainDevice)
            {
                // A main device means connected; otherwise the disconnected event fires.
                _onDeviceConnected?.Invoke();
            }
            else
            {
                _onDeviceDisconected?.Invoke();
            }
        }

        //-------------------------------------------------------------------------------------
    }
}

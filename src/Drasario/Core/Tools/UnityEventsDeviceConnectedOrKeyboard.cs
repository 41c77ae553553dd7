/*
 * Invokes _onCorrectControl when InputManager's main device is a keyboard or mouse, or when
 * InputManager reports a main device, and _onOtherControl otherwise. The check runs at Start and
 * on every main-device or device-availability change. An event fires only on the first check or
 * when the result flips. Subscription happens in Awake when InputManager exists, with one retry in
 * Start. Handlers are removed only in OnDestroy, so checks keep running while the component is
 * disabled.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem;
using Drasario.Core.Inputs;
using Drasario.Core.Platforms;
using Drasario.Core.Game;
using System.Runtime.ExceptionServices;

namespace Drasario.Core.Tools
{
    public class UnityEventsDeviceConnectedOrKeyboard : MonoBehaviour
    {
        [SerializeField]
        private UnityEvent _onCorrectControl = new UnityEvent();
        [SerializeField]
        private UnityEvent _onOtherControl = new UnityEvent();

        [SerializeField]
        private bool _playAtStart = true;

        /// <summary>
        /// Without _alreadyCalledOnce, a first result of false would match the default of
        /// _wasCorrectLastTime and be skipped.
        /// </summary>
        private bool _wasCorrectLastTime;
        private bool _alreadyCalledOnce;
        private bool _eventPlugged;

        private void OnMainInputStyleChangedEvent(InputDevice oldInputDevice, InputDevice newInputDevice)
        {
            TryPlayEvents();
        }

        private void OnDeviceAvailabilityChanged(bool available)
        {
            TryPlayEvents();
        }

        private void Awake()
        {
            TryPlugWithManager();
        }

        private void TryPlugWithManager()
        {
            if (InputManager.HasInstance)
            {
                _eventPlugged = true;
                InputManager.Instance.MainDeviceChangedEvent += OnMainInputStyleChangedEvent;
                InputManager.Instance.DeviceAvailabilityChangedEvent += OnDeviceAvailabilityChanged;
            }
        }

        private void OnDestroy()
        {
            if (InputManager.HasInstance)
            {
                InputManager.Instance.MainDeviceChangedEvent -= OnMainInputStyleChangedEvent;
                InputManager.Instance.DeviceAvailabilityChangedEvent -= OnDeviceAvailabilityChanged;
            }
        }

        private void Start()
        {
            if (_eventPlugged == false)
            {
                TryPlugWithManager();
            }

            // With _playAtStart off, nothing plays until the first device event.
            if (_playAtStart)
            {
                TryPlayEvents();
            }
        }

        private void TryPlayEvents()
        {
            var isControlCorrect = AreControlsCorrect();

            if (_alreadyCalledOnce && isControlCorrect == _wasCorrectLastTime)
            {
                return;
            }
            _alreadyCalledOnce = true;
            _wasCorrectLastTime = isControlCorrect;

            if (isControlCorrect)
            {
                _onCorrectControl?.Invoke();
            }
            else
            {
                _onOtherControl?.Invoke();
            }
        }

        private bool AreControlsCorrect()
        {
            // Either condition suffices; for example, a keyboard main device passes whatever
            // HasMainDevice reports.
            return InputManager.Instance.MainDevice is Keyboard ||
                    InputManager.Instance.MainDevice is Mouse ||
                    InputManager.Instance.HasMainDevice;
        }
    }
}

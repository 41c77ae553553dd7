/*
 * Invokes one of two UnityEvents depending on whether the input style of InputManager's main
 * device is listed in _inputStylesArray. A check runs on enable and on each main-device change,
 * and an event fires only when the style differs from the last one handled. Subscribing is retried
 * in Awake, OnEnable and Start because InputManager.Instance may not exist yet. OnDisable drops
 * the subscription and clears the flag, so the next OnEnable subscribes again.
 */
using Drasario.Core.Inputs;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;

namespace Drasario.Core.Tools
{
    public class UnityEventPlayForInputStyles : MonoBehaviour
    {
        [SerializeField]
        private InputStyle[] _inputStylesArray = new InputStyle[0];

        [SerializeField]
        private UnityEvent _onCorrectInputStyle = new UnityEvent();
        [SerializeField]
        private UnityEvent _onOtherInputStyle = new UnityEvent();

        [SerializeField]
        private bool _playAtOnEnable = true;
        [SerializeField]
        private bool _playAtInputStyleChange = true;

        /// <summary>
        /// Null until the first style is found, so the first check always fires an event.
        /// </summary>
        private InputStyle? _lastInputStyle;
        /// <summary>
        /// True while OnMainInputStyleChangedEvent is subscribed, which keeps the retries from
        /// subscribing twice.
        /// </summary>
        private bool _eventPlugged;

        /// <summary>
        /// The device arguments are ignored, and the style is re-read from InputManager.MainDevice.
        /// </summary>
        private void OnMainInputStyleChangedEvent(InputDevice oldInputDevice, InputDevice newInputDevice)
        {
            TryPlayEvents();
        }

        private void Awake()
        {
            TryPlugWithManager();
        }

        private void TryPlugWithManager()
        {
            // With _playAtInputStyleChange off, the component never subscribes, so only OnEnable
            // can play.
            if (InputManager.Instance != null && _playAtInputStyleChange)
            {
                _eventPlugged = true;
                InputManager.Instance.MainDeviceChangedEvent += OnMainInputStyleChangedEvent;
            }
        }

        private void OnDestroy()
        {
            // Removing a handler that is not subscribed has no effect, so this does nothing after
            // OnDisable.
            if (InputManager.HasInstance)
            {
                InputManager.Instance.MainDeviceChangedEvent -= OnMainInputStyleChangedEvent;
            }
        }

        private void Start()
        {
            if (_eventPlugged == false)
            {
                TryPlugWithManager();
            }
        }

        private void OnEnable()
        {
            if (_eventPlugged == false)
            {
                TryPlugWithManager();
            }

            if (_playAtOnEnable)
            {
                TryPlayEvents();
            }
        }

        private void OnDisable()
        {
            if (InputManager.HasInstance)
            {
                _eventPlugged = false;
                InputManager.Instance.MainDeviceChangedEvent -= OnMainInputStyleChangedEvent;
            }
        }

        private void TryPlayEvents()
        {
            if (InputManager.Instance == null)
            {
                return;
            }
            var newInputStyle = InputStyleParser.GetInputStyleFromDevice(InputManager.Instance.MainDevice);

            // _lastInputStyle survives a disable, so re-enabling with an unchanged style plays
            // nothing.
            if (_lastInputStyle == newInputStyle)
            {
                return;
            }
            _lastInputStyle = newInputStyle;

            if (IsOnCorrectPlatform(newInputStyle))
            {
                _onCorrectInputStyle?.Invoke();
            }
            else
            {
                _onOtherInputStyle?.Invoke();
            }
        }

        private bool IsOnCorrectPlatform(InputStyle newInputStyle)
        {
            // An empty array sends every style to _onOtherInputStyle.
            for (int i = 0, iCount = _inputStylesArray.Length; i < iCount; i++)
            {
                if (_inputStylesArray[i] == newInputStyle)
                {
                    return true;
                }
            }
            return false;
        }
    }
}

/*
 * Rewind menu built around a slider from 0 to 1. Holding the forward or backward button moves the
 * slider each frame; step buttons ask a handler for a new slider value; validate and cancel
 * forward their clicks. All results reach listeners through the events declared here. OnEnable
 * wires the slider and the click buttons, and OnDisable unwires them. Forward and backward are not
 * wired; Update polls them instead. Run shows the children and moves the slider to 1.
 */
using System;
using Drasario.Common;
using Drasario.Core.Inputs;
using Drasario.Core.UI;
using Drasario.CoreUI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Drasario.Racing.UI
{
    public class UIRewind : IMenu
    {
        [SerializeField]
        private Slider _slider = default;
        [SerializeField]
        private DrasarioButton _validateButton = default;
        [SerializeField]
        private DrasarioButton _cancelButton = default;
        [SerializeField]
        private DrasarioButton _backwardButton = default;
        [SerializeField]
        private DrasarioButton _forwardButton = default;
        [SerializeField]
        private DrasarioButton _backwardStepButton = default;        
        [SerializeField]
        private DrasarioButton _forwardStepButton = default;

        /// <summary>
        /// Slider units moved per second while a scrub button is held; at 0.1, the full range from
        /// 0 to 1 takes 10 seconds.
        /// </summary>
        [SerializeField]
        private float _ratioSpeed = 0.1f;

        /// <summary>
        /// NegativeInfinity means no drag time is being counted; when counting, Update adds frame
        /// time and resets the field after more than 0.1 seconds.
        /// </summary>
        private float _dragDuration = Single.NegativeInfinity;

        private Action<float> _forwardActionHandler;
        private Action<float> _backwardActionHandler;
        private Func<int, float> _backwardStepActionHandler;
        private Func<int, float> _forwardStepActionHandler;
        private Action _cancelActionHandler;
        private Action _validateActionHandler;
        private Action<float> _onSliderValueChangedHandler;

        public event Action<float> ForwardActionHandler
        {
            add
            {
                // Removing before adding means that subscribing the same delegate twice still
                // stores it once, so it runs once per action.
                _forwardActionHandler -= value;
                _forwardActionHandler += value;
            }
            remove
            {
                _forwardActionHandler -= value;
            }
        }

        public event Action<float> BackwardActionHandler
        {
            add
            {
                _backwardActionHandler -= value;
                _backwardActionHandler += value;
            }
            remove
            {
                _backwardActionHandler -= value;
            }
        }

        /// <summary>
        /// The handler returns the new slider value; with several handlers subscribed, the value
        /// returned by the last one is used.
        /// </summary>
        public event Func<int, float> ForwardStepActionHandler
        {
            add
            {
                _forwardStepActionHandler -= value;
                _forwardStepActionHandler += value;
            }
            remove
            {
                _forwardStepActionHandler -= value;
            }
        }

        public event Func<int, float> BackwardStepActionHandler
        {
            add
            {
                _backwardStepActionHandler -= value;
                _backwardStepActionHandler += value;
            }
            remove
            {
                _backwardStepActionHandler -= value;
            }
        }

        public event Action CancelActionHandler
        {
            add 
            {
                _cancelActionHandler -= value;
                _cancelActionHandler += value;
            }
            remove
            {
                _cancelActionHandler -= value;
            }
        }

        public event Action ValidateActionHandler
        {
            add
            {
                _validateActionHandler -= value;
                _validateActionHandler += value;
            }
            remove
            {
                _validateActionHandler -= value;
            }
        }

        public event Action<float> OnSliderValueChangedHandler
        {
            add
            {
                _onSliderValueChangedHandler -= value;
                _onSliderValueChangedHandler += value;
            }
            remove
            {
                _onSliderValueChangedHandler -= value;
            }
        }

        public Slider Slider
        {
            get { return _slider; }
        }

        private void OnCancelButtonPressed()
        {
            if(Utils.IsActionValid(ref _cancelActionHandler))
            {
                _cancelActionHandler();
            }            
        }

        private void OnValidateButtonPressed()
        {
            if (Utils.IsActionValid(ref _validateActionHandler))
            {
                _validateActionHandler();
            }         
        }

        private void OnForwardButtonPressed()
        {
            if (Utils.IsActionValid(ref _forwardActionHandler))
            {
                // Each frame the button is held, the slider moves by _ratioSpeed times the frame
                // time; at 60 fps that is about 0.0017. Setting the value can also fire
                // onValueChanged, which calls OnSliderValueChanged before the forward handler
                // receives the clamped value.
                _slider.value += _ratioSpeed * Time.deltaTime;
                _slider.value = Mathf.Clamp01(_slider.value);
                _forwardActionHandler(_slider.value);
            }
        }

        private void OnBackwardButtonPressed()
        {
            if (Utils.IsActionValid(ref _backwardActionHandler))
            {
                _slider.value -= _ratioSpeed * Time.deltaTime;
                _slider.value = Mathf.Clamp01(_slider.value);
                _backwardActionHandler(_slider.value);
            }
        }
        
        internal void OnBackwardStepButtonPressed()
        {
            if (_backwardStepActionHandler != null)
            {
                // SetValueWithoutNotify keeps a step from firing OnSliderValueChanged; only the
                // step handler sees the change.
                _slider.SetValueWithoutNotify(_backwardStepActionHandler(-1));
            }
        }

        internal void OnForwardStepButtonPressed()
        {
            if (_forwardStepActionHandler != null)
            {
                _slider.SetValueWithoutNotify(_forwardStepActionHandler(1));
            }
        }

        private void OnSliderValueChanged(float value)
        {
            if (Utils.IsActionValid(ref _onSliderValueChangedHandler))
            {
                _onSliderValueChangedHandler(value);
            }            
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            // Children are shown on enable only when the default behaviour is Show; otherwise they
            // stay hidden until Run.
            gameObject.EnableChildren(_defaultBehaviourOnEnable == MenuEnableBehaviour.Show);

            // Every listener added here is removed in OnDisable, so repeated enable and disable
            // cycles do not stack duplicate listeners.
            _slider.onValueChanged.AddListener(OnSliderValueChanged);

            if (_cancelButton != null)
            {
                _cancelButton.onClick.AddListener(OnCancelButtonPressed);
            }
            
            if (_validateButton != null)
            {
                _validateButton.onClick.AddListener(OnValidateButtonPressed);
            }

            if (_backwardStepButton != null)
            {
                _backwardStepButton.onClick.AddListener(OnBackwardStepButtonPressed);
            }

            if (_forwardStepButton != null)
            {
                _forwardStepButton.onClick.AddListener(OnForwardStepButtonPressed);
            }
        }

        protected override void OnDisable()
        {
            base.OnDisable();

            _slider.onValueChanged.RemoveListener(OnSliderValueChanged);
            
            if (_cancelButton != null)
            {
                _cancelButton.onClick.RemoveListener(OnCancelButtonPressed);
            }

            if (_validateButton)
            {
                _validateButton.onClick.RemoveListener(OnValidateButtonPressed);
            }

            if (_backwardStepButton != null)
            {
                _backwardStepButton.onClick.RemoveListener(OnBackwardStepButtonPressed);
            }

            if (_forwardStepButton != null)
            {
                _forwardStepButton.onClick.RemoveListener(OnForwardStepButtonPressed);
            }
        }
        
        protected override void Update()
        {
            base.Update();

            // If both scrub buttons are held, forward wins and backward is ignored for that frame.
            if(_forwardButton.IsButtonPressed)
            {
                OnForwardButtonPressed();
            }
            else if (_backwardButton.IsButtonPressed)
            {
                OnBackwardButtonPressed();
            }

            if (_dragDuration != Single.NegativeInfinity)
            {
                _dragDuration += Time.deltaTime;
                if (_dragDuration > 0.1f)
                {
                    _dragDuration = Single.NegativeInfinity;
                }
            }
        }

        public void Run()
        {
            gameObject.EnableChildren(true);
            if (_slider)
            {
                // Starts at the end of the range; this assignment fires onValueChanged when the
                // value actually changes.
                _slider.value = 1.0f;
            }
        }

        public void Stop()
        {
            gameObject.EnableChildren(false);
        }

        /// <summary>
        /// Toggles every control. Then, for each player's event system whose selection is on one of
        /// these controls, it calls RefreshSelection.
        /// </summary>
        private void SetButtonInteractable(bool interactable)
        {
            if(_validateButton != null)
            {
                _validateButton.interactable = interactable;
            }
            if (_cancelButton != null)
            {
                _cancelButton.interactable = interactable;
            }
            if (_backwardButton != null)
            {
                _backwardButton.interactable = interactable;
            }
            if (_forwardButton != null)
            {
                _forwardButton.interactable = interactable;
            }
            _slider.interactable = interactable;

            foreach (var playerEventSystem in DrasarioPlayerInputManager.Instance.PlayerEventSystemMap)
            {
                EventSystem eventSystem = playerEventSystem.Value;
                if (eventSystem.currentSelectedGameObject == _validateButton.gameObject ||
                    eventSystem.currentSelectedGameObject == _cancelButton.gameObject ||
                    eventSystem.currentSelectedGameObject == _backwardButton.gameObject ||
                    eventSystem.currentSelectedGameObject == _forwardButton.gameObject ||
                    eventSystem.currentSelectedGameObject == _slider.gameObject)
                {
                    RefreshSelection(eventSystem);
                }
            }
        }

        protected override void _OnGamepadConnected(InputDevice connectedDevice)
        {
            base._OnGamepadConnected(connectedDevice);

            // The selection is refreshed only when the input manager maps the device to an event
            // system.
            EventSystem eventSystem = DrasarioPlayerInputManager.Instance.GetEventSystemForDevice(connectedDevice);
            if (eventSystem != null)
            {
                RefreshSelection(eventSystem);
            }
        }

        protected override void _OnGamepadDisconnected(InputDevice disconnectedDevice)
        {
            base._OnGamepadDisconnected(disconnectedDevice);

            EventSystem eventSystem = DrasarioPlayerInputManager.Instance.GetEventSystemForDevice(disconnectedDevice);
            if (eventSystem != null)
            {
                RefreshSelection(eventSystem);
            }
        }

        private void OnTouchActiveChanged(bool enabled)
        {
        }
    }
}

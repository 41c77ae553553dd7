/*
 * Forwards an InputAction's started, canceled and performed callbacks to either a tap or a hold
 * set of UnityEvents. For hold actions it also scrubs a PlayableDirector timeline in step with
 * hold progress. SetActionReference resets the feedback, moves the callbacks to the new action and
 * reads the Hold duration from the action's interactions text. A positive duration marks the
 * action as hold and activates this GameObject; otherwise the GameObject is deactivated. Start
 * caches the timeline length, and Update counts down _holdingTimer in unscaled time to map elapsed
 * hold onto that length. RemoveActionReference, also called from OnDestroy, unbinds.
 */
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Events;
using UnityEngine.Playables;

namespace Drasario.GCU3.UI
{
    public class InputFeedbacksHandler : MonoBehaviour
    {
        /// <summary>
        /// Invoked on every SetActionReference call before rebinding, including when the new action
        /// is null.
        /// </summary>
        [SerializeField] private UnityEvent _onReset = new UnityEvent();

        /// <summary>
        /// Which of the two sets fires is decided by IsHold at callback time, that is by the
        /// duration read for the current action.
        /// </summary>
        [SerializeField] private InputBaseUnityEvent _tapUnityEvents = new InputBaseUnityEvent();
        [SerializeField] private InputBaseUnityEvent _holdUnityEvents = new InputBaseUnityEvent();

        [SerializeField] private PlayableDirector _holdPlayableDirector;
        /// <summary>
        /// Substrings searched in InputAction.interactions, for example in the text
        /// Hold(duration=0.8).
        /// </summary>
        private static readonly string INTERACTION_TYPE_HOLD = "Hold";
        private static readonly string HOLD_DURATION_STRING = "Hold(duration=";

        /// <summary>
        /// When false, a performed hold leaves the timeline at its last sampled time instead of
        /// rewinding it.
        /// </summary>
        [SerializeField] private bool _resetPlayableDirectorAtPerformed = true;

        #region Input actions handling

        private InputAction _inputAction;
        /// <summary>
        /// A value of -1 marks a non-hold action; IsHold treats any value above zero as hold.
        /// </summary>
        private float _holdDuration = -1f;
        /// <summary>
        /// Seconds of hold remaining; Update scrubs only while it is above zero, so setting it to
        /// -1 or 0 stops the scrubbing.
        /// </summary>
        private float _holdingTimer;

        private StringBuilder _durationStringBuilder;
        /// <summary>
        /// Stays at 1 second when Start finds no director or no timeline asset.
        /// </summary>
        private float _timeLineDuration = 1f;

        [System.Serializable]
        private class InputBaseUnityEvent
        {
            [SerializeField] private UnityEvent _onStart = new UnityEvent();
            [SerializeField] private UnityEvent _onCancel = new UnityEvent();
            [SerializeField] private UnityEvent _onPerformed = new UnityEvent();

            public void Start()
            {
                _onStart?.Invoke();
            }

            public void Cancel()
            {
                _onCancel?.Invoke();
            }

            public void Performed()
            {
                _onPerformed?.Invoke();
            }
        }
        
        private void OnActionStarted(InputAction.CallbackContext context)
        {
            if(IsHold())
            {
                // Starting at the full duration makes Update scrub from the beginning of the
                // timeline.
                _holdingTimer = _holdDuration;
                ResetHoldPlayableDirector();
                _holdUnityEvents.Start();
            }
            else
            {
                _tapUnityEvents.Start();
            }
        }
        
        private void OnActionCanceled(InputAction.CallbackContext context)
        {
            if (IsHold())
            {
                // Setting -1 stops Update's scrubbing before the timeline is rewound.
                _holdingTimer = -1f;
                ResetHoldPlayableDirector();
                _holdUnityEvents.Cancel();
            }
            else
            {
                _tapUnityEvents.Cancel();
            }
        }
        
        private void OnActionPerformed(InputAction.CallbackContext context)
        {
            if (IsHold())
            {
                _holdingTimer = -1f;
                if (_resetPlayableDirectorAtPerformed)
                {
                    ResetHoldPlayableDirector();
                }
                _holdUnityEvents.Performed();
            }
            else
            {
                _tapUnityEvents.Performed();
            }
        }
        
        public void SetActionReference(in InputAction inputAction)
        {
            // Setting 0 stops any scrubbing left over from the previous action.
            _holdingTimer = 0f;
            ResetHoldPlayableDirector();
            _onReset?.Invoke();

            if (_inputAction != null)
            {
                // Unsubscribes from the previous action so its callbacks no longer reach this
                // handler.
                UnplugAtionReferenceEvents(ref _inputAction);
            }

            if (inputAction == null)
            {
                Common.IDrasarioLogger.LogError<GCU3Tags.UI>($"InputActionReference is null");
                return;
            }
            
            _inputAction = inputAction;
            _inputAction.started += OnActionStarted;
            _inputAction.canceled += OnActionCanceled;
            _inputAction.performed += OnActionPerformed;

            // Detection is a substring test, so any interactions text containing Hold counts.
            if (IsActionReferenceContainsHold(in _inputAction))
            {
                // set hold duration
                _holdDuration = GetHoldDuration(in _inputAction);
                gameObject.SetActive(true);
            }
            else
            {
                _holdDuration = -1f;
                // Deactivating stops Update, but the subscriptions made above remain, so tap
                // events still fire.
                gameObject.SetActive(false);
            }
        }
        
        public void RemoveActionReference()
        {
            if (_inputAction != null)
            { 
                UnplugAtionReferenceEvents(ref _inputAction);
                _inputAction = null;
            }
        }

        private void Start()
        {
            if (_holdPlayableDirector != null && _holdPlayableDirector.playableAsset != null)
            {
                // PlayableAsset.duration is a double, narrowed to float for the progress math.
                _timeLineDuration = (float)_holdPlayableDirector.playableAsset.duration;
            }
        }

        private void OnDestroy()
        {
            RemoveActionReference();

            if (_durationStringBuilder != null)
            {
                _durationStringBuilder.Clear();
                _durationStringBuilder = null;
            }
        }

        private void Update()
        {
            if (_holdingTimer > 0f && _holdDuration > 0f && _holdPlayableDirector != null)
            {
                _holdingTimer -= Time.unscaledDeltaTime;
                // Example: duration 0.8 s, timeline 2 s and a timer of 0.6 after 0.2 s of holding
                // gives (0.8 - 0.6) / 0.8 = 0.25, so time 0.5 s. In the last frame the timer can
                // overshoot below zero, for example -0.01 gives 1.0125, which Clamp01 turns into
                // 1, so time 2 s, the timeline end.
                float holdedTime = Mathf.Clamp01((_holdDuration - _holdingTimer) / _holdDuration) * _timeLineDuration;
                SetHoldTimeLineTime(in holdedTime);
            }
        }

        private void UnplugAtionReferenceEvents(ref InputAction inputAction)
        {
            if (inputAction != null)
            {
                inputAction.started -= OnActionStarted;
                inputAction.canceled -= OnActionCanceled;
                inputAction.performed -= OnActionPerformed;
            }
        }

        private static bool IsActionReferenceContainsHold(in InputAction inputAction)
        {
            // String.Contains compares ordinally, so the match is case-sensitive.
            return inputAction.interactions.Contains(INTERACTION_TYPE_HOLD);
        }

        private float GetHoldDuration(in InputAction inputAction)
        {
            string interactionString = inputAction.interactions;
            if (!interactionString.Contains(HOLD_DURATION_STRING))
            {
                // A Hold interaction without an explicit duration uses the Input System's global
                // default hold time.
                return InputSystem.settings.defaultHoldTime;
            }

            // Example: for Tap,Hold(duration=0.8,pressPoint=0.5), the start index lands right
            // after the equals sign and the end index on the following comma, giving 0.8.
            int durationStart = interactionString.IndexOf(HOLD_DURATION_STRING, System.StringComparison.Ordinal) + HOLD_DURATION_STRING.Length;
            int durationEnd = interactionString.IndexOfAny(new[] { ',', ')' }, durationStart);
            if (durationEnd < 0)
            {
                // With no closing comma or parenthesis, the value runs to the end of the text.
                durationEnd = interactionString.Length;
            }
            // This StringBuilder constructor copies only the slice from durationStart of length
            // durationEnd - durationStart.
            _durationStringBuilder = new StringBuilder(interactionString, durationStart, durationEnd - durationStart, durationEnd - durationStart);
            
            // Only the duration value of Hold(duration=x) is parsed; other parameters and
            // interactions are skipped. The invariant culture expects a dot
            // decimal separator.
            return float.Parse(_durationStringBuilder.ToString(), CultureInfo.InvariantCulture);
        }

        private void SetHoldTimeLineTime(in float time)
        {
            _holdPlayableDirector.time = time;
            _holdPlayableDirector.Evaluate();
        }

        private void ResetHoldPlayableDirector()
        {
            if (_holdPlayableDirector != null)
            {
                _holdPlayableDirector.Stop();
                const float time = 0f;
                // Evaluating at time 0 after Stop leaves the bound objects showing the start of
                // the hold timeline.
                SetHoldTimeLineTime(time);
            }
        }

        private bool IsHold()
        {
            // A duration of zero or less is treated as a tap.
            return _holdDuration > 0f;
        }

        #endregion

    }
}

using Drasario.Common;
using Drasario.CoreUI;
using Drasario.GCU3.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Drasario.Core.UI;

namespace Drasario.GCU3.Game.Credits
{
    /// <summary>
    /// Scrolls the generated credits text vertically, starting at the top, and closes once the
    /// bottom has been held for a second.
    /// </summary>
    [RequireComponent(typeof(ScrollRect))]
    public class CreditsMenu : IEdgeBarsMenu<CreditsMenuContext>, IToggleableUI
    {
        [HeaderAttribute("Credits")]
        [SerializeField]       
        private CreditsSettings _settings;

        [HeaderAttribute("UI Elements")]
        [SerializeField]
        private ScrollRect _scrollRect;
        [SerializeField]
        private RectTransform _contentRect;
        [SerializeField]
        private TextMeshProUGUI _text;
        [SerializeField]
        private TextAlignmentOptions _textAlignement = TextAlignmentOptions.Center;


        [HeaderAttribute("Settings")]
        [SerializeField]
        private bool _isDragEnabled = true;
        [SerializeField]
        private bool _isPlayerActionEnabled = true;

        [HeaderAttribute("Animation settings")]
        [SerializeField, Range(0f,1f)]
        private float _animationSpeed = 0.5f;
        [SerializeField, Range(0f,5f)]
        private float _timeToReachAnimationSpeed = 0.5f;
        [SerializeField, Range(0f,5f)]
        private float _delayBeforeAutoAnimation = 2f;
        
        private bool _isShown;

        private float _overflowRatio;
        /// <summary>
        /// Normalized scroll value where 1 is the top and 0 is the bottom, matching
        /// ScrollRect.verticalNormalizedPosition.
        /// </summary>
        private float _currentAnimationValue = 1f;                

        /// <summary>
        /// While true, the auto scroll does not restart. Player input and dragging set it, and
        /// cancelling input or ending a drag clears it.
        /// </summary>
        private bool _isAnyInputReceived;
        private float _autoAnimationTimer;
        private IEnumerator _autoAnimationCoroutine;

        /// <summary>
        /// Only its side of 0.5 matters to TryUpdateAnimation: above means scroll toward 1,
        /// otherwise toward 0.
        /// </summary>
        private float _targetAnimationValue;
        /// <summary>
        /// Ramps up from zero to _animationSpeed, so every restart eases in instead of jumping to
        /// full speed.
        /// </summary>
        private float _currentAnimationSpeed;

        private float _dragStartPosition;        

        private float _secondsSinceStart = 0.0f;
        /// <summary>
        /// Static and not readonly, so any change here affects every instance.
        /// </summary>
        private static float CREDIT_WATCHED_EVENT_DURATION_SECONDS = 60.0f;
                

        private float _secondsSinceReachedBottom = 0.0f;
        private static float CREDIT_REACHED_BOTTOM_SECONDS = 1.0f;

        private bool _creditsWatchedEventLaunched = false;
        private Action _creditsWatchedEvent;
        public event Action CreditsWatched
        {
            add
            {
                _creditsWatchedEvent += value;
            }
            remove
            {
                _creditsWatchedEvent -= value;
            }
        }

        #region MonoBehaviour Functions

        protected override void Start()
        {
            base.Start();

            if(_scrollRect == null)
            {
                _scrollRect = GetComponent<ScrollRect>();

                if(_scrollRect == null)
                {
                    IDrasarioLogger.LogError<CoreUITags>("No ScrollRect component found on credits UI: it's required for component to work.");
                    enabled = false;
                    return;
                }
            }

            _scrollRect.horizontal = false;

            RefreshFromSettings();
        }

        protected override void Update()
        {
            base.Update();
            
            // Timers only advance while the object is active, so time spent hidden does not count
            // toward the watched or bottom thresholds.
            if(gameObject.activeInHierarchy)
            {
                // The timer stops counting once it passes the delay, so the coroutine is started
                // only once per idle period. StopAutoAnimationAndResetSpeed resets the timer,
                // which allows another start.
                if(!_isAnyInputReceived && _autoAnimationTimer <= _delayBeforeAutoAnimation)
                {
                    _autoAnimationTimer += Time.deltaTime;

                    if(_autoAnimationTimer > _delayBeforeAutoAnimation)
                    {
                        _autoAnimationCoroutine = AutoAnimationCoroutine();
                        StartCoroutine(_autoAnimationCoroutine);
                    }
                }

                _secondsSinceStart += Time.deltaTime;
            
                // The flag makes this fire at most once per instance. OnEnable does not reset it,
                // so showing the screen again does not raise it again.
                if(_secondsSinceStart >= CREDIT_WATCHED_EVENT_DURATION_SECONDS && !_creditsWatchedEventLaunched)
                {
                    _creditsWatchedEvent?.Invoke();

                    _creditsWatchedEventLaunched = true;
                }

                // The time at the bottom is never reset, so scrolling back up does not restart the
                // one-second countdown. Hide keeps being called every frame while the object stays
                // active.
                if(_scrollRect.verticalNormalizedPosition <= 0.0f)
                {
                    _secondsSinceReachedBottom += Time.deltaTime;
                
                    if(_secondsSinceReachedBottom >= CREDIT_REACHED_BOTTOM_SECONDS)
                    {
                        Hide();
                    }
                }
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();

            // Each show starts from the top with no input. A target of 0 makes the first auto pass
            // scroll down toward the end.
            _isAnyInputReceived = false;
            _targetAnimationValue = 0f;
            _currentAnimationValue = 1f;

            StopAutoAnimationAndResetSpeed();

            if(_scrollRect != null)
            {
                _scrollRect.verticalNormalizedPosition = _currentAnimationValue;
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            _scrollRect = null;
            _contentRect = null;
            _text = null;

            _autoAnimationCoroutine = null;

            _creditsWatchedEvent = null;
        }

        #endregion

        [ShowMethod]
        public void RefreshFromSettings()
        {
            _text.text = _settings.GenerateCreditsText();
            _text.alignment = _textAlignement;

            UpdatePreferredHeight();
        }

        /// <summary>
        /// When the text is taller than its rect, the content rect is stretched downward so the
        /// scroll range matches the text.
        /// </summary>
        private void UpdatePreferredHeight()
        {
            //The idea behind this is to get the height of the container, or Rect
            float containerHeight = _text.rectTransform.rect.height;

            //Get the natural height of the text (if it had no limitations)
            float textHeight = _text.preferredHeight;

            //So this is the ratio between the two heights
            _overflowRatio = textHeight / containerHeight;

            //So if more than 1, it's flowing over the limits
            if(_overflowRatio > 1)
            {
                //So there might be different ways of achieving to have more text than the possible
                //One being that you will edit the Rect pivot so the center will be at the end

                //So to get behind of this, it's simpler to desire a phasis starting from the bottom,
                //so it's very cool to get the ratio of overflow, extract one (so the residual flow, extra of the height) and get the length
                //This way if the value is 1, then there won't be a displacement at all
                //If the value is 2, there will be 1 more height: so there will be `1` characters over the basic height limit
                _contentRect.anchorMin = Vector2.down * (_overflowRatio - 1);

                //Now reset the position to the bottom of this new size
                _contentRect.offsetMin = Vector2.zero;
            }
        }

        /// <summary>
        /// Any value above 0.5 scrolls up toward the top, and anything else scrolls down. The first
        /// input stops the auto scroll and resets the speed, so steering eases in.
        /// </summary>
        public void UpdatePlayerInput(float targetDirection)
        {
            if(!_isPlayerActionEnabled)
            {
                return;
            }

            if(!_isAnyInputReceived)
            {
                _isAnyInputReceived = true;
                StopAutoAnimationAndResetSpeed();
            }

            _targetAnimationValue = targetDirection;
            
            TryUpdateAnimation();
        }

        /// <summary>
        /// This only lets the auto-scroll timer count again. The current target and speed stay as
        /// they are.
        /// </summary>
        public void CancelPlayerInput()
        {
            if(!_isPlayerActionEnabled)
            {
                return;
            }

            _isAnyInputReceived = false;
        }

        private void StopAutoAnimationAndResetSpeed()
        {
            if(_autoAnimationCoroutine != null)
            {
                StopCoroutine(_autoAnimationCoroutine);
                _autoAnimationCoroutine = null;
            }
            
            _autoAnimationTimer = 0f;

            //Reset to complete stop on next animation call per target change
            _currentAnimationSpeed = 0f;
        }

        /// <summary>
        /// Runs one pass toward the current target, then flips the target and stops. The update
        /// timer later starts the next pass, after another delay.
        /// </summary>
        private IEnumerator AutoAnimationCoroutine()
        {
            while(!_isAnyInputReceived)
            {
                bool isTargetAnimationRunning = TryUpdateAnimation();

                if(!isTargetAnimationRunning)
                {
                    //Switch between start and end
                    _targetAnimationValue = _targetAnimationValue == 0f ? 1f : 0f;

                    StopAutoAnimationAndResetSpeed();
                    break;
                }

                yield return null;
            }
        }

        private bool TryUpdateAnimation()
        {
            bool isTargetAnimationRunning = true;

            //Each time we get the actual animation value, as it might be changed outsite from the player inputs
            _currentAnimationValue = _scrollRect.verticalNormalizedPosition;

            //Update animation speed
            if(_currentAnimationSpeed < _animationSpeed)
            {
                // Accelerates linearly and reaches full speed after _timeToReachAnimationSpeed
                // seconds. For example, with a speed of 0.5 and a time of 0.5 seconds, speed rises
                // by 1.0 per second. Unscaled time keeps it moving while the game is paused. If
                // the time setting is 0, this becomes a division by zero and gives infinity, which
                // the clamp below limits to full speed.
                _currentAnimationSpeed +=  Time.unscaledDeltaTime / _timeToReachAnimationSpeed * _animationSpeed;

                if(_currentAnimationSpeed > _animationSpeed)
                {
                    _currentAnimationSpeed = _animationSpeed;
                }
            }

            //Ensure speed over animation ratio
            //So a longer text will be a bit faster because it must be
            if(_targetAnimationValue > 0.5f)
            {
                //Move to end
                _currentAnimationValue += Time.unscaledDeltaTime * _currentAnimationSpeed / _overflowRatio;

                if(_currentAnimationValue > _targetAnimationValue)
                {
                    _currentAnimationValue = _targetAnimationValue;
                    isTargetAnimationRunning = false;
                }
            }
            else
            {
                //Move to start
                _currentAnimationValue -= Time.unscaledDeltaTime * _currentAnimationSpeed / _overflowRatio;
                
                if(_currentAnimationValue < _targetAnimationValue)
                {
                    _currentAnimationValue = _targetAnimationValue;
                    isTargetAnimationRunning = false;
                }
            }        

            _scrollRect.verticalNormalizedPosition = _currentAnimationValue;

            return isTargetAnimationRunning;
        }

#region Drag and Scroll handling

        public void OnBeginDrag(PointerEventData eventData)
        {
            if(_isDragEnabled)
            {
                _isAnyInputReceived = true;
                _dragStartPosition = _scrollRect.verticalNormalizedPosition;

                StopAutoAnimationAndResetSpeed();
            }
        }

        public void OnDrag(PointerEventData eventData)
        {
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            if(_isDragEnabled)
            {
                _isAnyInputReceived = false;
                // After a drag the auto scroll keeps going in the direction of the drag: dragging
                // down toward 0 targets the bottom, and otherwise it targets the top.
                _targetAnimationValue = _dragStartPosition > _scrollRect.verticalNormalizedPosition ? 0f : 1f;
            }
        }
#endregion
    }
}

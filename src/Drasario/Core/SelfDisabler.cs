/*
 * Counts down in Update, optionally fades a CanvasGroup's alpha to zero, then deactivates its own
 * GameObject and activates the listed objects. The phases run in order: countdown, then fading,
 * then disable. OnDisable clears all timing state, so each enable that starts the countdown begins
 * fresh.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Core
{
    public class SelfDisabler : MonoBehaviour
    {
        [SerializeField] private bool _startCountdownOnEnable = true;
        [SerializeField] private float _disablingTime = 1.0f;

        [Tooltip("You'll need an Canvas Group in your object if you want to fade out")]
        [SerializeField] private bool _fade;
        [SerializeField] private float _fadeTime;

        private float _currentTime;
        private bool _inCountdown;

        private bool _isFading;
        private float _currentFadingTime;
        private CanvasGroup _canvasGroup;

        [Tooltip("Enable other objects when this one is disabled.")]
        [SerializeField] private List<GameObject> objectsToEnableOnDisable = new List<GameObject>();
        

        /// <summary>
        /// Restarting resets both timers and any cached CanvasGroup's alpha to 1, which also
        /// cancels a fade in progress.
        /// </summary>
        public void StartDisableCountdown()
        {
            _currentTime = _disablingTime;
            _currentFadingTime = _fadeTime;
            _isFading = false;
            _inCountdown = true;

            if(_canvasGroup != null)
            {
                _canvasGroup.alpha = 1.0f;
            }
        }

        #region Unity functions
        protected void OnEnable()
        {
            if(_startCountdownOnEnable)
            {
                StartDisableCountdown();
            }

            // On the first enable this lookup runs after StartDisableCountdown, so that call finds
            // no cached group and the alpha is not reset then.
            if (_canvasGroup == null)
            {
                _canvasGroup = GetComponent<CanvasGroup>();
            }
        }

        protected void OnDisable()
        {
            _inCountdown = false;
            _isFading = false;

            _currentFadingTime = 0.0f;
            _currentTime = 0.0f;
        }

        protected void Update()
        {
            if(_inCountdown)
            {
                // The phase ends on the first Update after the timer reaches zero or below, not on
                // the frame that crosses zero.
                if(_currentTime > 0.0f)
                {
                    _currentTime -= Time.deltaTime;
                }
                else
                {
                    _currentTime = 0.0f;
                    _inCountdown = false;

                    if(_fade)
                    {
                        _isFading = true;
                    }
                    else
                    {
                        DisableObject();
                    }
                }
            }

            // Fading can begin in the same frame the countdown ends. With _fadeTime 0, the else
            // branch runs at once and no division happens.
            if(_isFading)
            {
                if(_currentFadingTime > 0.0f)
                {
                    _currentFadingTime -= Time.deltaTime;
                    if(_canvasGroup!=null)
                    {
                        // The alpha is the remaining share of the fade; with _fadeTime 2 and 0.5
                        // seconds left, it is 0.25.
                        _canvasGroup.alpha = _currentFadingTime / _fadeTime;
                    }
                }
                else
                {
                    _currentFadingTime = 0.0f;
                    _isFading = false;
                    DisableObject();
                }
            }
        }
        #endregion

        protected void DisableObject()
        {
            // SetActive(false) calls OnDisable right away, resetting the timers before the listed
            // objects are enabled.
            gameObject.SetActive(false);
            if(objectsToEnableOnDisable != null && objectsToEnableOnDisable.Count > 0)
            {
                for(int i = 0; i < objectsToEnableOnDisable.Count; i++)
                {
                    objectsToEnableOnDisable[i].SetActive(true);
                }
            }
        }

    }
}

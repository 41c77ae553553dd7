/*
 * Drives a full-screen black overlay by animating a CanvasGroup's alpha. Show starts a fade-in,
 * Update counts a timer down each frame, and StartHide turns it into a fade-out that calls Hide
 * when the timer runs out. The three paths share _state, _fadeTimer and _fadeDuration, and
 * UpdateAlpha turns them into an alpha. FadeInFinished fires when the fade-in completes.
 */
using System;
using Drasario.Core.UI;
using Drasario.CoreUI;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    public class BlackFadeMenu : IMenu, IAnimatedHideMenu
    {
        /// <summary>
        /// Removing before adding keeps one delegate from being subscribed twice, so a repeated
        /// subscription still fires once per fade-in.
        /// </summary>
        public event Action FadeInFinished {
            add {
                _fadeInFinishedEvent -= value;
                _fadeInFinishedEvent += value;
            }
            remove {
                _fadeInFinishedEvent -= value;
            }
        }

        private enum State
        {
            Showed,
            Showing,
            Hidding
        }
        
        [SerializeField] private CanvasGroup _backgroundCanvasGroup;
        [SerializeField] private float _defaultFadeDuration = 0.2f;

        private State _state = State.Showing;
        
        [SerializeField] private float _fadeDuration = 0.2f;
        private float _fadeTimer;

        private Action _fadeInFinishedEvent;

        public override void Show()
        {
            base.Show();
            
            _fadeDuration = _defaultFadeDuration;
            
            _state = State.Showing;
            // The timer holds the time remaining, so starting it at the full duration gives alpha
            // 0 on the first UpdateAlpha.
            _fadeTimer = _defaultFadeDuration;
            
            UpdateAlpha();
        }

        public void StartHide()
        {
            _fadeDuration = _defaultFadeDuration;
            _state = State.Hidding;
            
            // Mirrors a fade-in still in progress so alpha stays continuous. With duration 0.2 and
            // 0.05 left, alpha is 0.75; the hide timer becomes 0.15, which gives 1 - 0.05 / 0.2 =
            // 0.75. A finished fade-in restarts the fade-out from the full duration.
            if ( _fadeTimer <= 0 || _fadeTimer >= _fadeDuration )
            {
                _fadeTimer = _fadeDuration;
            }
            else
            {
                _fadeTimer = _fadeDuration - _fadeTimer;
            } 
            UpdateAlpha(); 
        }
        
        protected override void Update()
        {
            base.Update();
            
            if ( _state == State.Showing )
            {
                _fadeTimer -= Time.deltaTime;
                
                if ( _fadeTimer <= 0 )
                {
                    // Clamped to zero so StartHide sees the fade-in as finished and runs a full
                    // fade-out.
                    _fadeTimer = 0f;
                    _state = State.Showed;
                    _fadeInFinishedEvent?.Invoke();
                }
                UpdateAlpha();
            }
            else if ( _state == State.Hidding )
            {
                _fadeTimer -= Time.deltaTime;
            
                if ( _fadeTimer <= 0 )
                {
                    Hide();
                }
                UpdateAlpha();
            }
        }
        private void UpdateAlpha()
        {

            if ( _state == State.Showing )
            {
                _backgroundCanvasGroup.alpha = (_fadeDuration - _fadeTimer) / _fadeDuration;
            }
            else if ( _state == State.Hidding )
            {
                _backgroundCanvasGroup.alpha = 1 -(_fadeDuration - _fadeTimer) / _fadeDuration;
            }
            else
            {
                // The Showed state keeps the overlay fully opaque.
                _backgroundCanvasGroup.alpha = 1;
            }
        }
        
        protected override void OnDestroy()
        {
            // Drops every subscriber so none outlives the menu.
            _fadeInFinishedEvent = null;
            base.OnDestroy();
        }
    }
}

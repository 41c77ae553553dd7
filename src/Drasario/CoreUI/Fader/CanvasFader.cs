using System;
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.CoreUI.Fader
{
    /// <summary>
    /// <para>A component utility to control a CanvasGroup in order to fade it.</para>
    /// </summary>
    public class CanvasFader : MonoBehaviour
    {
        [SerializeField] private CanvasGroup _canvasGroup;

        [SerializeField] private FadeStep fadeStep;
        /// <summary>
        /// Equals the CanvasGroup alpha: 0 leaves the screen visible, 1 fully covers it, so fading
        /// out raises it and fading in lowers it.
        /// </summary>
        [SerializeField] private float _fadeRatio;
        private float _fadeDuration = 1f;

        private Action _endFadeOutEvent;
        private Action _endFadeInEvent;
        private Action _midCrossFadeEvent;
        public float FadeRatio => _fadeRatio;

        /// <summary>
        /// <para>Event called when the CanvasFader finish fading out.</para>
        /// </summary>
        public event Action EndFadeOutEvent
        {
            add
            {
                _endFadeOutEvent -= value;
                _endFadeOutEvent += value;
            }
            remove => _endFadeOutEvent -= value;
        }

        /// <summary>
        /// <para>Event called when the CanvasFader finish fading in.</para>
        /// </summary>
        public event Action EndFadeInEvent
        {
            add
            {
                _endFadeInEvent -= value;
                _endFadeInEvent += value;
            }
            remove => _endFadeInEvent -= value;
        }

        /// <summary>
        /// <para>Event called when the CanvasFader finish the middle of the crossfade.</para>
        /// </summary>
        public event Action MidCrossFadeEvent
        {
            add
            {
                _midCrossFadeEvent -= value;
                _midCrossFadeEvent += value;
            }
            remove => _midCrossFadeEvent -= value;
        }
        
        #region MonoBehaviour
        protected void Awake()
        {
            // Starts fully transparent, so nothing is covered until a fade is requested.
            ForceRevealScreen();
        }

        protected void Update()
        {
            switch (fadeStep)
            {
                case FadeStep.FADE_OUT:
                    // Ratio rises by deltaTime/duration each frame; with duration 2 s at 60 fps
                    // that is about 0.0083 per frame.
                    _fadeRatio = Mathf.Clamp01(_fadeRatio += Time.deltaTime / _fadeDuration);

                    if (_fadeRatio >= 1f)
                    {
                        fadeStep = FadeStep.IDLE;

                        if (_endFadeOutEvent != null)
                            _endFadeOutEvent.Invoke();
                    }

                    break;
                case FadeStep.FADE_IN:
                    _fadeRatio = Mathf.Clamp01(_fadeRatio -= Time.deltaTime / _fadeDuration);

                    if (_fadeRatio <= 0f)
                    {
                        fadeStep = FadeStep.IDLE;

                        if (_endFadeInEvent != null)
                            _endFadeInEvent.Invoke();
                    }

                    break;
                case FadeStep.CROSS_FADE:
                    // Each leg takes half the duration: with duration 1 s reaching 1 takes 0.5 s, then
                    // the fade-in leg takes another 0.5 s.
                    _fadeRatio = Mathf.Clamp01(_fadeRatio += Time.deltaTime / _fadeDuration);

                    if (_fadeRatio >= 1f)
                    {
                        // Switches straight to fading in, so EndFadeInEvent signals the end of the
                        // whole crossfade.
                        fadeStep = FadeStep.FADE_IN;

                        if (_midCrossFadeEvent != null)
                            _midCrossFadeEvent.Invoke();
                    }

                    break;
                case FadeStep.IDLE:
                    break;
            }


            // Written every frame, so a forced alpha is overwritten on the next Update by the
            // stored ratio.
            _canvasGroup.alpha = _fadeRatio;
        }
        #endregion
        /// <summary>
        /// A duration of zero makes the per-frame step infinite and the ratio snaps to its clamped
        /// end.
        /// </summary>
        public void FadeIn(float duration = 1f)
        {
            fadeStep = FadeStep.FADE_IN;
            _fadeDuration = duration;
        }

        public void FadeOut(float duration = 1f)
        {
            fadeStep = FadeStep.FADE_OUT;
            _fadeDuration = duration;
        }

        /// <summary>
        /// <para>Trigger the crossfade, that will <see cref="MidCrossFadeEvent"/> once 50% and finish on <see cref="EndFadeInEvent"/></para>
        /// </summary>
        /// <param name="duration">In seconds the crossfade should last</param>
        public void CrossFade(float duration = 1f)
        {
            fadeStep = FadeStep.CROSS_FADE;
            _fadeDuration = duration * 0.5f;
        }

        public void ForceHideScreen()
        {
            // Both the alpha and _fadeRatio are set, so the next Update keeps the screen hidden.
            _fadeRatio = 1f;
            _canvasGroup.alpha = 1;
            fadeStep = FadeStep.IDLE;
        }

        public void ForceRevealScreen()
        {
            _canvasGroup.alpha = 0;
            fadeStep = FadeStep.IDLE;
        }

        private enum FadeStep
        {
            IDLE,
            FADE_IN,
            FADE_OUT,
            CROSS_FADE
        }
    }
}

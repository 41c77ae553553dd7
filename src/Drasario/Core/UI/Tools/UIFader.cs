/*
 * MonoBehaviour that fades a CanvasGroup with a coroutine and combines the fade with an alpha set
 * by callers, showing the lower of the two during a fade. A call made while a fade runs retargets
 * that fade instead of starting another. FadeInAsync and FadeOutAsync await a completion source
 * that is completed by the finishing coroutine, by StopFading or by the inactive-object shortcut.
 * FadeFinished fires when a fade ends or is skipped, not when it is stopped.
 */
using System;
using System.Collections;
using System.Threading.Tasks;
using UnityEngine;

namespace Drasario.Core.UI.Tools
{
    public class UIFader : MonoBehaviour
    {
        public enum FadeType { FadeIn, FadeOut, None }

        [Tooltip("Reference to the convas group, if this is set to NULL/none this will automaticly search for a canvas on self gameobject, if none can be found it will add one.")]
        [SerializeField]
        private CanvasGroup _fadingGroup;

        private FadeType _ongoingFade = FadeType.None;
        private float _ongoingFadeInverseDuration = 1.0f;
        private float _ongoingFadeTarget;
        private float _ongoingFadeAlpha = 1.0f;
        private float _userAlpha = 1.0f;
        private Action<FadeType> _fadeFinished;

        /// <summary>
        /// Makes the first fade on an active object start from the opposite end of the range.
        /// </summary>
        private bool _fadedAtLeastOnce;

        private TaskCompletionSource<bool> _fadeCompletionTask;

        public event Action<FadeType> FadeFinished
        {
            // Removing before adding keeps each handler subscribed at most once.
            add
            {
                _fadeFinished -= value;
                _fadeFinished += value;
            }
            remove
            {
                _fadeFinished -= value;
            }
        }

        [HideInInspector]
        public FadeType OngoingFade
        {
            get => _ongoingFade;
            private set => _ongoingFade = value;
        }

        [HideInInspector]
        public float Alpha
        {
            // Returns the alpha actually shown, which can differ from the last value set.
            get => _fadingGroup.alpha;
            set
            {
                _userAlpha = value;
                RefreshAlpha();
            }
        }

        public void FadeOut(float duration = 1.0f)
        {
            if (OngoingFade != FadeType.None)
            {
                // Retargets the running coroutine from the current alpha. The pending completion
                // task is kept, so awaiters of the first call are released when the retargeted
                // fade ends.
                ModifyOngoingFadeValues(FadeType.FadeOut, duration);
                return;
            }

            StartFading(FadeType.FadeOut, duration);
        }

        public void FadeIn(float duration = 1.0f)
        {
            if (OngoingFade != FadeType.None)
            {
                ModifyOngoingFadeValues(FadeType.FadeIn, duration);
                return;
            }

            StartFading(FadeType.FadeIn, duration);
        }

        public async Task FadeOutAsync(float duration = 1.0f)
        {
            FadeOut(duration);
            // Null only before any fade. After the inactive-object shortcut, the task is already
            // complete and the await returns at once.
            if (_fadeCompletionTask != null)
            {
                await _fadeCompletionTask.Task;
            }
        }

        public async Task FadeInAsync(float duration = 1.0f)
        {
            FadeIn(duration);
            if (_fadeCompletionTask != null)
            {
                await _fadeCompletionTask.Task;
            }
        }

        public void StopFading()
        {
            // Stopping completes the pending task, so an awaiting caller of FadeInAsync or
            // FadeOutAsync is released.
            OngoingFade = FadeType.None;
            StopAllCoroutines();
            _fadeCompletionTask?.TrySetResult(true);
        }

        private void Awake()
        {
            TryRetrieveCanvasGroup();
        }

        private void OnDisable()
        {
            // Disabling stops the coroutine, leaving the fade mid-way without raising
            // FadeFinished.
            StopFading();
        }

        private void OnDestroy()
        {
            StopAllCoroutines();
            _fadingGroup = null;
        }

        private void RefreshAlpha()
        {
            if (OngoingFade != FadeType.None)
            {
                // For example, a caller alpha of 0.6 and a fade alpha of 0.8 show 0.6; outside a
                // fade the caller's value is shown as is.
                _fadingGroup.alpha = Mathf.Min(_ongoingFadeAlpha, _userAlpha);
                return;
            }

            _fadingGroup.alpha = _userAlpha;
        }

        private void StartFading(FadeType type, float duration)
        {

            _fadeCompletionTask = new TaskCompletionSource<bool>();
            TryRetrieveCanvasGroup();
            if (isActiveAndEnabled)
            {

                if (!_fadedAtLeastOnce)
                {
                    _fadedAtLeastOnce = true;
                    // Snaps to the start value, 1 for FadeOut and 0 for FadeIn, before the
                    // coroutine reads Alpha as its starting point.
                    _fadingGroup.alpha = type == FadeType.FadeOut ? 1.0f : 0;
                }

                StartCoroutine(FadeCoroutine(type, duration));
            }
            else // if GO is inactive, skip animation directly to end
            {
                TaskCompletionSource<bool> completion = _fadeCompletionTask;
                // Writes the end value straight to the group, bypassing the caller alpha, and
                // leaves OngoingFade unchanged.
                _fadingGroup.alpha = type == FadeType.FadeOut ? 0.0f : 1.0f;
                _fadeFinished?.Invoke(type);
                completion.TrySetResult(true);
            }
        }

        private IEnumerator FadeCoroutine(FadeType type, float duration)
        {
            ModifyOngoingFadeValues(type, duration);

            while (true)
            {
                // MoveTowards lands exactly on the target once it is within one step, which is
                // what ends the loop.
                _ongoingFadeAlpha = Mathf.MoveTowards(_ongoingFadeAlpha, _ongoingFadeTarget, Time.unscaledDeltaTime * _ongoingFadeInverseDuration);

                RefreshAlpha();

                if (_ongoingFadeAlpha == _ongoingFadeTarget)
                {
                    break;
                }
                yield return null;
            }
            // Reads OngoingFade, so a fade retargeted mid-way reports its latest type.
            FadeType finishedType = OngoingFade;
            // The task is captured and OngoingFade reset before handlers run. A handler that
            // starts a new fade replaces _fadeCompletionTask, and it needs OngoingFade at None to
            // start a coroutine rather than retarget this one.
            TaskCompletionSource<bool> completion = _fadeCompletionTask;
            OngoingFade = FadeType.None;
            _fadeFinished?.Invoke(finishedType);
            completion?.TrySetResult(true);
        }

        private void TryRetrieveCanvasGroup()
        {
            if (_fadingGroup == null)
            {
                _fadingGroup = gameObject.GetComponent<CanvasGroup>();

                if (_fadingGroup == null)
                {
                    _fadingGroup = gameObject.AddComponent<CanvasGroup>();
                }
            }
        }

        private void ModifyOngoingFadeValues(FadeType type, float duration)
        {
            OngoingFade = type;
            // Starts from the shown alpha, so a retarget continues from where the group is.
            _ongoingFadeAlpha = Alpha;
            _ongoingFadeTarget = type == FadeType.FadeIn ? 1.0f : 0.0f;
            // For example, a shown alpha of 0.25 with a FadeIn over 1.5 s gives (1 - 0.25) / 1.5 =
            // 0.5 per second. A zero duration uses float.MaxValue to finish on the first step.
            _ongoingFadeInverseDuration = duration == 0.0f ? float.MaxValue : Mathf.Abs(Alpha - _ongoingFadeTarget) / duration;
        }
    }
}

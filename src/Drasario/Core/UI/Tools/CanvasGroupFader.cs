/*
 * Serializable helper that animates a CanvasGroup's alpha toward 1 or 0 over a duration with async
 * tasks. Each FadeIn or FadeOut cancels any fade in flight through the shared token source and
 * starts its own, so the newest call wins and the superseded one returns Canceled. StopFading
 * cancels without starting another fade.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Drasario.Core.UI.Tools
{
    [Serializable]
    public sealed class CanvasGroupFader
    {
        public enum FadeResult { Completed, Canceled }

        [Tooltip("Reference to the canvas group that will have its alpha controlled.")][SerializeField]
        private CanvasGroup _fadingGroup;

        private CancellationTokenSource _fadeCancellationTokenSource;

        // Methods ===============================================================================

        public async Task<FadeResult> FadeIn(float duration = 1f)
        {
            _fadeCancellationTokenSource?.Cancel();
            _fadeCancellationTokenSource = new CancellationTokenSource();

            try
            {
                await FadeTo(1f, duration, _fadeCancellationTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
                return FadeResult.Canceled;
            }
            // Only a fade that ran to its end disposes and clears the source; a canceled one
            // leaves the field to whichever call replaced it.
            _fadeCancellationTokenSource.Dispose();
            _fadeCancellationTokenSource = null;
            return FadeResult.Completed;
        }

        public async Task<FadeResult> FadeOut(float duration = 1f)
        {
            _fadeCancellationTokenSource?.Cancel();
            _fadeCancellationTokenSource = new CancellationTokenSource();

            try
            {
                await FadeTo(0f, duration, _fadeCancellationTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
                return FadeResult.Canceled;
            }
            _fadeCancellationTokenSource.Dispose();
            _fadeCancellationTokenSource = null;
            return FadeResult.Completed;
        }

        public void StopFading()
        {
            _fadeCancellationTokenSource?.Cancel();
            _fadeCancellationTokenSource = null;
        }

        private async Task FadeTo(float targetAlpha, float duration, CancellationToken cancellationToken)
        {
            // With no group assigned, the fade ends at once and reports Completed.
            if (_fadingGroup == null)
            {
                return;
            }

            float currentAlpha = _fadingGroup.alpha;
            targetAlpha = Mathf.Clamp01(targetAlpha);
            // The rate covers the remaining distance in the given seconds; for example, alpha 0.5
            // toward 1 over 2 s moves 0.25 per second. A zero duration uses float.MaxValue to jump
            // on the first step with elapsed time.
            var inverseDuration = duration == 0.0f ? float.MaxValue : Mathf.Abs(currentAlpha - targetAlpha) / duration;

            while (currentAlpha != targetAlpha)
            {
                // Unscaled delta time keeps the fade running while Time.timeScale is 0.
                currentAlpha = Mathf.MoveTowards(currentAlpha, targetAlpha, Time.unscaledDeltaTime * inverseDuration);
                _fadingGroup.alpha = currentAlpha;

                await Task.Yield();

                // Checked after the yield, so a cancel arriving after the final step still throws
                // and reports Canceled.
                cancellationToken.ThrowIfCancellationRequested();
            }
        }
    }
}

/*
 * Shows and hides a loading-screen UI root behind a cross-fade image, either at once or as a
 * coroutine fade that runs on unscaled time over a serialized duration. Awake and Init both call
 * HideInstant, so the screen starts with the root off and the fade image off and transparent.
 * ShowAsync plays a transition sound first when one is set, and both async paths run CrossFade,
 * which fades the image in to opaque, switches the root while fully covered, then fades back out.
 * Init keeps the game-mode data for subclasses, and OnDestroy clears it.
 */
using System.Collections;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.CoreUI.LoadingScreen
{
    [Drasario.Common.UseVisualElements]
    public class LoadingScreen : MonoBehaviour, ILoadingScreen
    {
        [SerializeField]
        private float _fadeDuration = 1f;

        [SerializeField]
        private Image _crossFadeImage;

        [SerializeField]
        private GameObject _uiRoot;

        [SerializeField, Core.Audio.FMOD.SoundRef]
        private string _transitionSoundRef = string.Empty;

        protected Core.Game.IGameModeData _gameModeData;

        /// <summary>
        /// Unscaled delta time keeps the fade advancing even when Time.timeScale is zero, for
        /// example while the game is paused.
        /// </summary>
        private float DeltaTime => Time.unscaledDeltaTime;

        #region Monobehaviour
        protected virtual void OnDestroy()
        {
            _gameModeData = null;
        }
        #endregion

        public virtual async Task Init(Core.Game.IGameModeData gameModeData)
        {
            HideInstant();
            _gameModeData = gameModeData;
        }

        public IEnumerator ShowAsync()
        {
            if (!string.IsNullOrEmpty(_transitionSoundRef))
            {
                Core.Audio.FMOD.AudioManagerFMOD.Instance.PlaySound(_transitionSoundRef);
            }
            yield return CrossFade(FadeMode.ShowLoadingScreen);
        }

        public void ShowInstant()
        {
            _uiRoot.SetActive(true);
            SetAlpha(0);
            _crossFadeImage.gameObject.SetActive(false);
        }

        public IEnumerator HideAsync()
        {
            // With a zero or negative duration there is nothing to fade, so the screen is hidden
            // in the same frame.
            if (_fadeDuration <= 0f)
            {
                HideInstant();
            }
            else
            {
                yield return CrossFade(FadeMode.HideLoadingScreen);
            }
        }

        public void HideInstant()
        {
            _uiRoot.SetActive(false);
            SetAlpha(0);
            _crossFadeImage.gameObject.SetActive(false);
        }

        protected void Awake()
        {
            HideInstant();
        }

        private IEnumerator CrossFade(FadeMode mode)
        {
            float time = 0f;
            // Each half takes half the duration: with the default of 1 second, 0.5 s fading in and
            // 0.5 s fading out.
            float halfDuration = _fadeDuration / 2f;

            _crossFadeImage.gameObject.SetActive(true);
            SetAlpha(0);

            if (mode == FadeMode.ShowLoadingScreen)
            {
                // When showing, the root is kept off during the fade-in so the loading UI appears
                // only once the image covers everything.
                _uiRoot.SetActive(false);
            }

            while (time < halfDuration)
            {
                // Yielding before sampling means the first frame draws alpha 0 and each later
                // frame uses the time gathered so far.
                yield return null;
                float alpha = Mathf.Lerp(0, 1, time / halfDuration);
                SetAlpha(alpha);
                time += DeltaTime;
            }

            SetAlpha(1);
            // The root is switched while the image is fully opaque, so the swap itself is never
            // visible.
            _uiRoot.SetActive(mode == FadeMode.ShowLoadingScreen);
            // Carries the overshoot into the second half: if time reached 0.52 with a half of 0.5,
            // the fade-out starts at 0.02 instead of 0.
            time -= halfDuration;

            while (time < halfDuration)
            {
                yield return null;
                float alpha = Mathf.Lerp(1, 0, time / halfDuration);
                SetAlpha(alpha);
                time += DeltaTime;
            }
            SetAlpha(0);
            _crossFadeImage.gameObject.SetActive(false);

            if (mode == FadeMode.HideLoadingScreen)
            {
                _uiRoot.SetActive(false);
            }
        }

        private void SetAlpha(float alpha)
        {
            // Color is a struct, so it is copied, changed and assigned back for the new alpha to
            // reach the image.
            Color color = _crossFadeImage.color;
            color.a = alpha;
            _crossFadeImage.color = color;
        }

        private enum FadeMode
        {
            ShowLoadingScreen,
            HideLoadingScreen
        }
    }
}

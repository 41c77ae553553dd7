/*
 * Title screen backdrop that switches between a clear and a blurred image, shows or hides the
 * logo, and plays the title music; Show and Hide toggle the whole object. Every reference is
 * null-checked before use, so unassigned parts are tolerated.
 */
using Drasario.CoreUI;
using Drasario.GCU3.Audio;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Drasario.GCU3.UI
{
    public sealed class TitleScreenAnimatedBackground : UIBehaviour, IToggleableUI
    {
        [SerializeField] private RectTransform _backgroundClear;
        [SerializeField] private RectTransform _backgroundBlur;
        [SerializeField] private CanvasGroup _enabledCanvasGroupWhenBlur;
        [SerializeField] private RectTransform _gameLogo;
        [SerializeField] private GCU3MusicPlayer _titleMusic;

        /// <summary>
        /// Uses activeInHierarchy, so this is false while a parent is inactive, even after Show.
        /// </summary>
        public bool IsShown => gameObject.activeInHierarchy;

        public void Show()
        {
            gameObject.SetActive(true);
        }

        public void Hide()
        {
            gameObject.SetActive(false);
        }

        public void Play()
        {
            // Nothing plays when no music player is assigned.
            _titleMusic?.PlayMusic();
        }
        
        /// <summary>
        /// Clear and blurred backgrounds are always set to opposite states, and the canvas group is
        /// enabled only while blurred.
        /// </summary>
        public void ActivateBlurredBackground(bool blur)
        {
            SafeActivate(_backgroundClear, !blur);
            SafeActivate(_backgroundBlur, blur);

            if (_enabledCanvasGroupWhenBlur != null)
                _enabledCanvasGroupWhenBlur.enabled = blur;
        }

        public void ShowLogo(bool show)
        {
            SafeActivate(_gameLogo, show);
        }

        /// <summary>
        /// Skipping null references lets an unassigned background or logo leave the other parts
        /// working.
        /// </summary>
        private void SafeActivate(RectTransform transform, bool active)
        {
            if (transform == null)
                return;

            transform.gameObject.SetActive(active);
        }
    }
}

using System;
using Drasario.Core.UI;
using Drasario.Common;
using Drasario.Core.UI.Tools;
using UnityEngine;

namespace Drasario.UI.PerformanceShop
{
    /// <summary>
    /// Menu of the Performance Shop header
    /// </summary>
    public class UIHeaderMenu : IMenu
    {
        /// <summary>
        /// Flags of different elements to display in the header
        /// </summary>
        [Flags]
        public enum DisplayFlags
        {
            /// <summary>
            /// SeeOnly is zero, so a flag test against it is always false. Everything sets all
            /// bits, so it includes flags added later.
            /// </summary>
            SeeOnly = 0,
            Wallet = 1 << 0,
            SwapBackForMap = 1 << 1,
            PlayerInfo = 1 << 2,
            Everything = int.MaxValue,
        }

        #region Bindings
        Preventer<System.Object> _pausePreventer = new Preventer<System.Object>();
        public Preventer<System.Object> PausePreventer { get => _pausePreventer; }
        #endregion

        #region Fade
        private UIFader _fader = null;

        /// <summary>
        /// Shows the menu and fades it in, from transparent when it was hidden.
        /// </summary>
        public void FadeIn()
        {
            UIFader fader = GetFader();
            if (!Enabled)
            {
                fader.GetComponent<CanvasGroup>().alpha = 0.0f;
            }
            Show();
            fader.FadeIn();
        }

        /// <summary>
        /// Fades the menu out; it is hidden when the fade ends, its alpha back to opaque for a
        /// later Show.
        /// </summary>
        public void FadeOut()
        {
            GetFader().FadeOut();
        }

        private UIFader GetFader()
        {
            if (_fader == null)
            {
                _fader = GetComponent<UIFader>();
                if (_fader == null)
                {
                    // The fader fades the menu's own canvas group.
                    if (GetComponent<CanvasGroup>() == null)
                    {
                        gameObject.AddComponent<CanvasGroup>();
                    }
                    _fader = gameObject.AddComponent<UIFader>();
                }
                _fader.FadeFinished += OnFadeFinished;
            }
            return _fader;
        }

        private void OnFadeFinished(UIFader.FadeType fadeType)
        {
            // A fade out turned back into a fade in reports FadeIn, and the menu stays shown.
            if (fadeType == UIFader.FadeType.FadeOut)
            {
                Hide();
                _fader.GetComponent<CanvasGroup>().alpha = 1.0f;
            }
        }
        #endregion

        #region Observers
        protected override void OnDestroy()
        {
            if (_pausePreventer != null)
            {
                ((IPreventer<System.Object>)_pausePreventer).Delete();
                _pausePreventer = null;
            }

            base.OnDestroy();
        }
        #endregion
    }
}

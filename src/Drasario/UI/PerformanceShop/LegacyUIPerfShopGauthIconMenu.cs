using System;
using System.Collections.Generic;
using Drasario.Core.UI;
using Drasario.Core.UI.Tools;
using Drasario.Game.Camera;
using UnityEngine;

namespace Drasario.UI.PerformanceShop
{
    /// <summary>
    /// Each icon type is one value. Count is the number of real types, not an icon.
    /// </summary>
    [Obsolete]
    public class LegacyUIPerfShopGauthIconMenu : IMenu
    {
        /// <summary>
        /// The type of icons that the gauth menu supports
        /// </summary>
        public enum PerfShopIconType
        {
            Placement,
            Contextual,
            Engineer_Available_Mechanic,
            Engineer_Available_Builder,
            Engineer_Available_Scientist,
            Engineer_Available_Recreative,
            BuildingGauge,
            Hotspot_Available,
            Rewards_Collectible,
            Incentive,
            Count
        }

        /// <summary>
        /// The icon prefab of each type, indexed by type.
        /// </summary>
        [SerializeField]
        private TMPButton[] _iconPrefabs = new TMPButton[(int)PerfShopIconType.Count];

        /// <summary>
        /// The icons shown, each with the world anchor it stays over.
        /// </summary>
        private readonly List<KeyValuePair<TMPButton, Transform>> _icons = new List<KeyValuePair<TMPButton, Transform>>();

        /// <summary>
        /// Adds an icon of the type, kept over the anchor's screen position. The caller destroys
        /// the icon when it no longer shows it; an icon whose anchor is destroyed goes with it.
        /// </summary>
        public TMPButton AddIcon(PerfShopIconType iconType, Transform anchor)
        {
            TMPButton icon = Instantiate(_iconPrefabs[(int)iconType], transform);
            _icons.Add(new KeyValuePair<TMPButton, Transform>(icon, anchor));
            PlaceIcon(icon, anchor);
            return icon;
        }

        private void LateUpdate()
        {
            for (int i = _icons.Count - 1; i >= 0; i--)
            {
                TMPButton icon = _icons[i].Key;
                Transform anchor = _icons[i].Value;
                if (icon == null || anchor == null)
                {
                    if (icon != null)
                    {
                        Destroy(icon.gameObject);
                    }
                    _icons.RemoveAt(i);
                    continue;
                }
                PlaceIcon(icon, anchor);
            }
        }

        private static void PlaceIcon(TMPButton icon, Transform anchor)
        {
            Camera camera = BaseSceneSingleton<CameraManager, SingletonNotAutoCreatable>.Instance.MainCamera;
            icon.transform.position = camera.WorldToScreenPoint(anchor.position);
        }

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
    }
}

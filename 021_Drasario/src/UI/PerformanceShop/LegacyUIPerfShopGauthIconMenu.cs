using System;
using System.Collections.Generic;
using Drasario.Core.UI;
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

        [SerializeField]
        private TMPButton[] _iconPrefabs = new TMPButton[(int)PerfShopIconType.Count];

        private readonly List<KeyValuePair<TMPButton, Transform>> _icons = new List<KeyValuePair<TMPButton, Transform>>();

        /// <summary>
        /// Adds an icon of the given type, kept over the target on screen; the caller removes it by destroying its game object.
        /// </summary>
        public TMPButton AddIcon(PerfShopIconType iconType, Transform target)
        {
            TMPButton icon = Instantiate(_iconPrefabs[(int)iconType], transform);
            _icons.Add(new KeyValuePair<TMPButton, Transform>(icon, target));
            return icon;
        }

        protected override void Update()
        {
            base.Update();
            _icons.RemoveAll(icon => icon.Key == null || icon.Value == null);
            Camera camera = Camera.main;
            if (camera == null)
            {
                return;
            }
            foreach (KeyValuePair<TMPButton, Transform> icon in _icons)
            {
                icon.Key.transform.position = camera.WorldToScreenPoint(icon.Value.position);
            }
        }
    }
}

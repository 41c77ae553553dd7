using System;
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
    }
}

using Drasario.Common;
using Drasario.Core;
using System.Collections.Generic;
using UnityEngine;
using Drasario.GCU3.Game.PerformanceShop;

namespace Drasario.GCU3
{
    [System.Serializable]
    [UseVisualElements]
    public class PerformanceShopGridSettings : ScriptableObject
    {
        /// <summary>
        /// XRef id used to identify which building types used by the different grid profiles.
        /// </summary>
        [System.Serializable]
        public struct BuildingTypesId
        {
            /// <summary>
            /// Cross-reference id of the building type that the grid profiles treat as the repair
            /// shop.
            /// </summary>
            [SerializeField]
            private UniqueId                           _repairShopId;
            public UniqueId RepairShopId => _repairShopId;

        }

        /// <summary>
        /// Struct that define a group of cell profile. A single group is used for a particular PerformanceShopSettings Grid Layout.
        /// </summary>
        [System.Serializable]
        public struct GridCellProfileList
        {
            [SerializeField]
            private List<GTSProfile.GTSGridCellProfile>   _cellProfiles;
            /// <summary>
            /// Read-only view over the serialized list. It is null if the list was never
            /// serialized.
            /// </summary>
            public IReadOnlyList< GTSProfile.GTSGridCellProfile> CellProfiles => _cellProfiles;
        }

        /// <summary>
        /// Define which are the grid cell profides XRef id used for the different building types of the PerformanceShopSettings grid Layouts.
        /// </summary>
        [SerializeField]
        private BuildingTypesId                   _buildingTypes;
        public BuildingTypesId BuildingTypes => _buildingTypes;

        /// <summary>
        /// Defines the list of grid profiles to be used by the grid layout of the respective indexes in the PerformanceShopSettings
        /// </summary>
        [SerializeField]
        private List<GridCellProfileList>        _cellProfiles;
        /// <summary>
        /// Entry i serves grid layout i of PerformanceShopSettings, so the order must match that
        /// asset. The list is returned as is, and callers can modify it.
        /// </summary>
        public List<GridCellProfileList> CellProfiles => _cellProfiles;

        [SerializeField]
        private PerformanceShopSettings         _performanceShopSettings;
        public PerformanceShopSettings PerformanceShopSettings => _performanceShopSettings;
    }
}

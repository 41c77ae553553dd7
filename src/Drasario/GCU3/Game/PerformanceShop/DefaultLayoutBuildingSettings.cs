/*
 * Describes one building placed by a shop's default layout: which blueprint, its main cell on the
 * grid, its rank, its orientation and an optional vehicle model. The two ids are linked to their
 * catalogs for editing. Equality covers blueprint and placement, so
 * PerformanceShopDefaultLayoutSettings can compare building lists entry by entry. ToString
 * resolves the blueprint name through the database when one is loaded.
 */
using Drasario.Core;
using Drasario.Common;
using Drasario.GCU3.Catalogs;
using System;

using Drasario.Core.FileSystem;
using Drasario.Racing.Catalogs;

using UnityEngine;

namespace Drasario.GCU3.Game.PerformanceShop
{
    /// <summary>
    /// Wrapper class to serialize building settings in layouts.
    /// </summary>
    [Serializable]
    [UseVisualElements]
    public class DefaultLayoutBuildingSettings
    {
        /// <summary>
        /// Stays UniqueId.Invalid until it is linked to a BuildingBlueprint.
        /// </summary>
        [SerializeField]
        [UniqueIdLinker(typeof(BuildingBlueprint))]
        private UniqueId _bluePrintUID                                      = UniqueId.Invalid;
        public UniqueId BluePrintUID{get{ return _bluePrintUID;}}

        /// <summary>
        /// X and Z of the building's main cell, both defaulting to 0.
        /// </summary>
        [SerializeField]
        private int    _mainCellX                                           = 0;
        public int     MainCellX                                            {get{ return _mainCellX;}}

        [SerializeField]
        private int    _mainCellZ                                           = 0;
        public int     MainCellZ                                            {get{ return _mainCellZ;}}

        [SerializeField]
        private int                     _rank                               = 0;
        public int                      Rank                                {get{ return _rank;}}

        [SerializeField]
        private BuildingOrientation     _orientation                        = BuildingOrientation.Normal;
        public BuildingOrientation      Orientation                         {get{ return _orientation;}}
        
        /// <summary>
        /// Optional vehicle model linked to the VehicleModel catalog, Invalid by default.
        /// </summary>
        [SerializeField]
        [UniqueIdLinker(typeof(VehicleModel))]
        private UniqueId                _vehicleUId                         = UniqueId.Invalid;
        public UniqueId                 VehicleModelUID                     {get{ return _vehicleUId;}}

        public override bool Equals(object obj)
        {
            if(obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            DefaultLayoutBuildingSettings o = obj as DefaultLayoutBuildingSettings;

            // Every field except the vehicle model id is compared, so two entries that differ only
            // in vehicle count as equal.
            if( !_bluePrintUID.Equals(o._bluePrintUID)
            ||  !_mainCellX.Equals(o._mainCellX)
            ||  !_mainCellZ.Equals(o._mainCellZ)
            ||  !_rank.Equals(o._rank)
            ||  !_orientation.Equals(o._orientation))
            {
                return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override string ToString()
        {
            // Fallback text, used when no database instance exists, when the catalog is missing or
            // when the id is not found.
            string buildingName = string.Format("Unknown building {0}", _bluePrintUID);

            BuildingBlueprint buildingBlueprint;
            if(BaseSceneSingleton<DatabaseManager, SingletonNotAutoCreatable>.HasInstance)
            {
                // The null-conditional call yields null when GetCatalog returns null, and ?? false
                // turns that into an ordinary miss.
                if(BaseSceneSingleton<DatabaseManager, SingletonNotAutoCreatable>.Instance.GetCatalog<BuildingCatalog>()?.TryGetBlueprintOfId(_bluePrintUID, out buildingBlueprint) ?? false)
                {
                    buildingName = buildingBlueprint.Name;
                }
            }

            // Example: a blueprint named Garage at rank 2, cell 4,7 and Normal orientation gives
            // "Garage rank 2 in [4,7,Normal]".
            return $"{buildingName} rank {Rank} in [{MainCellX},{MainCellZ},{Orientation}]";
        }
    }
}

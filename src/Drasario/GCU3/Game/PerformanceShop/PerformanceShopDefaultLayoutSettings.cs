/*
 * Asset holding the starting layout of a shop: bounds on the purchased cell area, floor and theme
 * ids, and ordered lists of building and engineer entries. PerformanceShopSettings references one
 * of these and includes it in its own equality. Equals here compares the scalar settings first,
 * then each list by count, then element by element through each entry's Equals.
 */
using Drasario.Common;
using Drasario.Core;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;

namespace Drasario.GCU3.Game.PerformanceShop
{
    /// <summary>
    /// Default layout of a shop: purchased area, floor, theme, buildings and engineers.
    /// </summary>
    [UseVisualElements]
    public class PerformanceShopDefaultLayoutSettings : ScriptableObject
    {

        /// <summary>
        /// Lower bounds of the purchased area default to 18 cells on X and 12 on Z.
        /// </summary>
        [SerializeField]
        private int       _minPurchasedCellX                    = 18;
        public int        MinPurchasedCellX                     {get{ return _minPurchasedCellX;}}

        [SerializeField]
        private int       _minPurchasedCellZ                    = 12;
        public int        MinPurchasedCellZ                     {get{ return _minPurchasedCellZ;}}

        /// <summary>
        /// Upper bounds default to 30 on both axes, the same as the default grid size in
        /// PerformanceShopSettings.
        /// </summary>
        [SerializeField]
        private int       _maxPurchasedCellX                    = 30;
        public int        MaxPurchasedCellX                     {get{ return _maxPurchasedCellX;}}

        [SerializeField]
        private int       _maxPurchasedCellZ                    = 30;
        public int        MaxPurchasedCellZ                     {get{ return _maxPurchasedCellZ;}}

        [SerializeField]
        private UniqueId  _cellsFloorUID                        = UniqueId.Invalid;
        public UniqueId   CellsFloorUID                         {get{ return _cellsFloorUID;}}
        
        [SerializeField]
        private UniqueId  _themeUID                             = UniqueId.Invalid;
        public UniqueId   ThemeUID                              {get{ return _themeUID;}}

        [SerializeField]
        [ListFoldoutModule]
        private List<DefaultLayoutBuildingSettings> _buildings  = new List<DefaultLayoutBuildingSettings>();
        public List<DefaultLayoutBuildingSettings>  Buildings   {get{ return _buildings;}}

        [SerializeField]
        [ListFoldoutModule]
        private List<DefaultLayoutEngineerSettings> _engineers  = new List<DefaultLayoutEngineerSettings>();
        public List<DefaultLayoutEngineerSettings>  Engineers   {get{ return _engineers;}}

        public override bool Equals(object obj)
        {
            if(obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            PerformanceShopDefaultLayoutSettings o = obj as PerformanceShopDefaultLayoutSettings;

            if( !_minPurchasedCellX.Equals(o._minPurchasedCellX)
            ||  !_minPurchasedCellZ.Equals(o._minPurchasedCellZ)
            ||  !_maxPurchasedCellX.Equals(o._maxPurchasedCellX)
            ||  !_maxPurchasedCellZ.Equals(o._maxPurchasedCellZ)
            ||  !_cellsFloorUID.Equals(o._cellsFloorUID)
            ||  !_themeUID.Equals(o._themeUID))
            {
                return false;
            }

            // The counts are checked first so that the index loop never reads past the end of the
            // shorter list.
            if(_buildings.Count != o._buildings.Count)
            {
                return false;
            }

            for(int i = 0; i < _buildings.Count ; i++)
            {
                // Uses DefaultLayoutBuildingSettings.Equals, which leaves out the vehicle id.
                if(!_buildings[i].Equals(o._buildings[i]))
                {
                    return false;
                }
            }

            if(_engineers.Count != o._engineers.Count)
            {
                return false;
            }

            for(int i = 0; i < _engineers.Count ; i++)
            {
                // Uses DefaultLayoutEngineerSettings.Equals, which compares only the description
                // id.
                if(!_engineers[i].Equals(o._engineers[i]))
                {
                    return false;
                }
            }

            return true;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}

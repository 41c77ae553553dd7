/*
 * Save state of the performance shop: its cell grid, the building records placed in it, an id used
 * for spawned buildings, a theme id, and two flag sets for permissions and progression. TryNew
 * builds a fresh building layout from the default settings and seeds the permission flags.
 * SetPermissionFlags and SetProgressionFlags change bits and raise their event only when the
 * stored value actually changes. SerializeVersionned round-trips the grid, buildings, next id,
 * theme and both flag enums in a fixed order.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Game.Save;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game.PerformanceShop;
using Drasario.GCU3.Save;
using Drasario.Serialization;

namespace Drasario.GCU3.Game.Save
{
    public class GCU3PerformanceShopSaveData : IVersionnedSaveData<GCU3PerformanceShopSaveVersions>
    {
        #region Fields
        
        private GCU3GridSaveData                _grid = new GCU3GridSaveData();
        private List<GCU3BuildingSaveData>      _buildings = new List<GCU3BuildingSaveData>();
        
        /// <summary>
        /// This ID is used to instantiate buildings that are not instantiated in the scene by default.
        /// </summary>
        private UniqueId                        _nextBuildingUId = UniqueId.Invalid;
        
        /// <summary>
        /// We could store the theme ID here, BUT, we want to be able to change the current theme without having to reset the entire layout (how to do we find back the buildings that we already purchased for instance ?)
        /// </summary>
        private UniqueId                        _themeUId = UniqueId.Invalid;
        
        /// <summary>
        /// Supplied by the constructor and not serialized, so it comes from whoever constructs the
        /// object, not from saved data.
        /// </summary>
        private PerformanceShopGridSettings     _defaultGridSettings;

        #endregion
        #region Event
        
        /// <summary>
        /// Removing before adding keeps at most one subscription per delegate; the progression
        /// event below works the same way.
        /// </summary>
        public event Action<PermissionFlags>    OnPermissionFlagsValueChanged
        {
            add
            {
                _onPermissionFlagsValueChangedEvent -= value;
                _onPermissionFlagsValueChangedEvent += value;
            }
            remove
            {
                _onPermissionFlagsValueChangedEvent -= value;
            }
        }
        private Action<PermissionFlags>         _onPermissionFlagsValueChangedEvent;
        
        public event Action<ProgressionFlags>    OnProgressionFlagsValueChanged
        {
            add
            {
                _onProgressionFlagsValueChangedEvent -= value;
                _onProgressionFlagsValueChangedEvent += value;
            }
            remove
            {
                _onProgressionFlagsValueChangedEvent -= value;
            }
        }
        private Action<ProgressionFlags>         _onProgressionFlagsValueChangedEvent;

        #endregion
        #region Properties
        
        public GCU3GridSaveData                 Grid => _grid;
        public List<GCU3BuildingSaveData>       Buildings => _buildings;

        public UniqueId NextBuildingUId
        {
            get => _nextBuildingUId;
            set => _nextBuildingUId = value;
        }

        public UniqueId                         ThemeUId => _themeUId;
        
        // Store flags related to the Performance shop (to avoiding having to check th state of the GUP / the progression of missions
        // in the shop)
        public PermissionFlags                  PerformanceShopPermissionsFlags => _performanceShopPermissionsFlags;
        public ProgressionFlags PerformanceShopProgressionFlags => _performanceShopProgressionFlags;

        public PerformanceShopGridSettings      DefaultGridSettings => _defaultGridSettings;
        
        #endregion
        #region Fields
        private PermissionFlags                 _performanceShopPermissionsFlags;
        private ProgressionFlags                _performanceShopProgressionFlags;
        #endregion
        #region Constructor

        public GCU3PerformanceShopSaveData(PerformanceShopGridSettings defaultGridSettings)
        {
            _defaultGridSettings = defaultGridSettings;
        }

        #endregion
        #region Instance API

        /// <summary>
        /// Clears only the grid and the building list; the next building id, theme id and both flag
        /// sets keep their values.
        /// </summary>
        public override void 
                            Reset()
        {
            _grid.Reset();
            _buildings?.Clear();
        }
        
        protected override void 
                            SerializeVersionned(ISerializer serializer, GCU3PerformanceShopSaveVersions serializedVersion)
        {
            // Reading and writing share this sequence, so adding or reordering a field changes the
            // layout of every save.
            serializer.SerializeObject(ref _grid, "grid");
            serializer.SerializeObjects(ref _buildings, "buildings");
            serializer.SerializeObject(ref _nextBuildingUId, "nextBuildingUId");
            serializer.SerializeObject(ref _themeUId, "themeUId");

            // Both flag sets are stored through SerializeIntEnum, that is, as their integer value.
            SerializationHelpers.SerializeIntEnum(serializer, ref _performanceShopPermissionsFlags, "performanceShopPermissionsFlags");
            
            SerializationHelpers.SerializeIntEnum(serializer, ref _performanceShopProgressionFlags, "performanceShopProgressionFlags");
        }

        /// <summary>
        /// Clearing first keeps repeated calls from stacking layouts. Each default entry always
        /// adds one record; if its blueprint is not in the catalog, that record keeps the blueprint
        /// id with default position, rank and category. The grid and progression flags are not
        /// touched, and the method always returns true.
        /// </summary>
        public bool TryNew(PerformanceShopGridSettings defaultSettings, PermissionFlags defaultPermissionFlags)
        {
            _buildings.Clear();
            foreach (DefaultLayoutBuildingSettings data in defaultSettings.PerformanceShopSettings.DefaultLayoutSettings.Buildings)
            {
                GCU3BuildingSaveData newBuildingSaveData = new GCU3BuildingSaveData();
                newBuildingSaveData.TryNew(data);
                _buildings.Add(newBuildingSaveData);
            }

            _performanceShopPermissionsFlags = defaultPermissionFlags;
            return true;
        }

        /// <summary>
        /// Example with bits: if flags are 0101 and the call passes 0100 with enable false, the
        /// result is 0001 and the event fires. Repeating the same call leaves 0001, so nothing is
        /// raised.
        /// </summary>
        public void                         SetPermissionFlags(PermissionFlags flags, bool enable)
        {
            var prevValue = _performanceShopPermissionsFlags;
            if (enable)
            {
                _performanceShopPermissionsFlags |= flags;
            }
            else
            {
                _performanceShopPermissionsFlags &= ~flags;
            }

            if (prevValue != _performanceShopPermissionsFlags)
            {
                _onPermissionFlagsValueChangedEvent?.Invoke(_performanceShopPermissionsFlags);
            }
        }


        /// <summary>
        /// Same rules as permissions: bits are set or cleared, and the event carries the full new
        /// value only when it differs from the previous one.
        /// </summary>
        public void                         SetProgressionFlags(ProgressionFlags flags, bool enable)
        {
            var prevValue = _performanceShopProgressionFlags;
            
            if (enable)
            {
                _performanceShopProgressionFlags |= flags;
            }
            else
            {
                _performanceShopProgressionFlags &= ~flags;
            }

            if (prevValue != _performanceShopProgressionFlags)
            {
                _onProgressionFlagsValueChangedEvent?.Invoke(_performanceShopProgressionFlags);
            }
        }
        
        /// <summary>
        /// Builds a new list on each call, in the same order as the buildings list; it is empty
        /// when no record has the category.
        /// </summary>
        public IReadOnlyList<GCU3BuildingSaveData> 
                            GetOwnedBuldingOfGivenCategory(BuildingCategory buildingCategory)
        {
            var filteredList = new List<GCU3BuildingSaveData>();
            
            foreach (var save in _buildings)
            {
                if (save.BuildingCategory == buildingCategory)
                {
                    filteredList.Add(save);
                }
            }

            return filteredList;
        }

        #endregion
    }
}

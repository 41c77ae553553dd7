using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using static Drasario.Game.GameTags;
using Drasario.Game.Save;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game.PerformanceShop;
using Drasario.GCU3.Save;
using Drasario.Serialization;

namespace Drasario.GCU3.Game.Save
{
    /// <summary>
    /// Game data describing a building instance.
    /// Remember:
    /// Blueprint = model that is in the catalog, cannot be modified at runtime. Defined the center of the building plus the different levels.
    /// BuildingSaveData = information for a given instance of a building AND building level (the building can be unlocked but you still need to buy levels that happens at runtime).
    /// </summary>
    public class GCU3BuildingSaveData : IVersionnedSaveData<GCU3BuildingSaveVersions>
    {
        #region Fields

        /// <summary>
        /// The Building blueprint of which this instance is.
        /// </summary>
        private UniqueId                        _blueprintUID = UniqueId.Invalid;

        /// <summary>
        /// The X position of the main cell
        /// </summary>
        private int                             _mainCellX = 0;

        /// <summary>
        /// The Z position of the main cell
        /// </summary>
        private int                             _mainCellZ = 0;

        /// <summary>
        /// Orientation of the building (can rotate x2 )
        /// </summary>
        private BuildingOrientation             _orientation = BuildingOrientation.Normal;

        /// <summary>
        /// The building category, allowing us to attach it to different slot types.
        /// </summary>
        private BuildingCategory                _buildingCategory = BuildingCategory.CarPark;

        /// <summary>
        /// The phase the building is in.
        /// Permits us to go through specific states during the adding/editing process (adding/placing, editing and locked).
        /// </summary>
        private BuildingPhase                   _phase = BuildingPhase.Idle;

        /// <summary>
        /// The rank of the building.
        /// </summary>
        private int                             _rank = -1;

        /// <summary>
        /// Tell the context (ex: Gamemode name, Colt shake minigame etc.) that was launched to get rewards to be granted once the mission associated with it is over.
        /// </summary>
        private string                          _pendingRecreativeRewardsContext = string.Empty;


        /// <summary>
        /// Defines the usage of a placed building. Represents the number of times the recreative building has been played or the number of times a recreative vehicle has been rented. Can map to unit differently, but used on back-end side to count these.
        /// </summary>
        private int                             _usageCount = 0;

        /// <summary>
        /// Tell what upgrade ranks a given building currently possess.
        /// </summary>
        private HashSet<UniqueId>               _unlockedRanksUID = new HashSet<UniqueId>();
        
        /// <summary>
        /// The dockable vehicle.
        /// Docking by position is a pain (of a half)
        /// - what is the logic for cleaning the dock ?
        /// - data consistency
        /// Therefore the building now stores its costumers that are dockable.
        /// Also for resetting the vehicle when playing a game its now possible.
        /// </summary>
        private UniqueId                        _dockedVehicleModelUID = UniqueId.Invalid;

        #endregion

        #region Event

        public event Action                     RanksUnlocked
        {
            add
            {
                // Removing before adding keeps each handler subscribed at most once, so
                // subscribing the same delegate twice still invokes it a single time.
                _ranksUnlockedEvent -= value;
                _ranksUnlockedEvent += value;
            }
            remove
            {
                _ranksUnlockedEvent -= value;
            }
        }
        /// <summary>
        /// Raised by SetRankUnlocked when a new rank is added.
        /// </summary>
        private Action                          _ranksUnlockedEvent;

        #endregion

        #region Properties
        public UniqueId                         BlueprintUID
        {
            get => _blueprintUID;
            set => _blueprintUID = value;
        }
        public int                              MainCellX
        {
            get => _mainCellX;
            set => _mainCellX = value;
        }
        public int                              MainCellZ
        {
            get => _mainCellZ;
            set => _mainCellZ = value;
        }
        public BuildingOrientation              Orientation
        {
            get => _orientation;
            set => _orientation = value;
        }
        public BuildingPhase                    Phase
        {
            get => _phase;
            set => _phase = value;
        }
        public int                              Rank
        {
            get => _rank;
            set => _rank = value;
        }
        public string PendingRecreativeRewardsContext 
        {
            get => _pendingRecreativeRewardsContext;
            set => _pendingRecreativeRewardsContext = value;
        }
        public int                              UsageCount
        {
            get => _usageCount;
            set => _usageCount = value;
        }
        public IReadOnlyCollection<UniqueId>    UnlockedRanksUID
        {
            get => _unlockedRanksUID;
        }

        public BuildingCategory                 BuildingCategory
        {
            get => _buildingCategory;
            set => _buildingCategory = value;
        }

        public UniqueId                         DockedVehicleModelUID
        {
            get => _dockedVehicleModelUID;
            // Non-dockable categories are refused with a warning and the old value is kept, so set
            // BuildingCategory before assigning a vehicle.
            set
            {
                // Other categories do not use vehicles so they should not dock it !
                if (!BuildingHelper.IsBuildingDockable(_buildingCategory))
                {
                    IDrasarioLogger.LogWarning<Drasario.Game.GameTags.Save>(GetType().Name, "Vehicle can't be docked to building of this category", null);
                    return;
                }
                
                // We store the model UID that is castable, not the instance. (at runtime the instance can be deleted)
                _dockedVehicleModelUID = value;
            }
        }
        
        #endregion

        #region Constructor

        /// <summary>
        /// Parameterless constructor used when the serializer creates instances before reading into
        /// them.
        /// </summary>
        public GCU3BuildingSaveData()
        {
            
        }

        // Create a building of a certain rank
        public GCU3BuildingSaveData(UniqueId blueprintUid, int rank)
        {
            // On an unknown blueprint or an out-of-range rank the object keeps its defaults:
            // invalid blueprint, rank -1, CarPark category.
            if (!DatabaseManager.Instance.GetCatalog<BuildingCatalog>().TryGetBlueprintOfId(blueprintUid, out BuildingBlueprint blueprint))
            {
                IDrasarioLogger.LogError<Drasario.Game.GameTags.Save>(GetType().Name, $"Couldn't retrieve Blueprint of id : {blueprintUid}");
                return;
            }

            // Ranks are indexes into RanksArray, so with 3 ranks only 0 to 2 are accepted.
            // Negative ranks are not rejected here.
            if (rank >= blueprint.RanksArray.Length)
            {
                IDrasarioLogger.LogError<Drasario.Game.GameTags.Save>(GetType().Name, $"Trying to create a {nameof(GCU3BuildingSaveData)} of Blueprint of id {blueprintUid} with a rank to high : {rank}");
                return;
            }
            
            _blueprintUID = blueprintUid;
            _rank = rank;
            _buildingCategory = blueprint.Category;
        }        

        #endregion

        #region Instance API

        // Called when NOT loading a save game :
        // - store the default vehicle and default building as a new building
        // - store the acquired vehicle (via debug menu) and the default layout settings
        internal void TryNew(DefaultLayoutBuildingSettings defaultLayoutBuilding)
        {
            // The blueprint id is stored before the lookup, so a failed lookup leaves a known id
            // with the other fields at their defaults.
            _blueprintUID = defaultLayoutBuilding.BluePrintUID;

            if (!DatabaseManager.Instance.GetCatalog<BuildingCatalog>().TryGetBlueprintOfId(_blueprintUID, out BuildingBlueprint blueprint))
            {
                IDrasarioLogger.LogError<Drasario.Game.GameTags.Save>(GetType().Name, $"Couldn't retrieve Blueprint of id : {_blueprintUID}", null);
                return;
            }

            _buildingCategory = blueprint.Category;
            _mainCellX = defaultLayoutBuilding.MainCellX;
            _mainCellZ = defaultLayoutBuilding.MainCellZ;
            _rank = defaultLayoutBuilding.Rank;
            _orientation = defaultLayoutBuilding.Orientation;
            // Assigned to the field directly, which skips the dockable-category check in the
            // DockedVehicleModelUID setter.
            _dockedVehicleModelUID = defaultLayoutBuilding.VehicleModelUID;
        }

        public override void 
                    Reset()
        {
            _blueprintUID = UniqueId.Invalid;
            _mainCellX = 0;
            _mainCellZ = 0;
            _orientation = BuildingOrientation.Normal; 
            _phase = BuildingPhase.Idle;
            // Reset sets rank to 0, while a newly constructed instance starts at -1. The docked
            // vehicle is not cleared here.
            _rank = 0;
            _pendingRecreativeRewardsContext = string.Empty;
            _usageCount = 0;
            _unlockedRanksUID?.Clear();
            _buildingCategory = BuildingCategory.CarPark;
        }

        /// <summary>
        /// In charge of the serialization and the deserialization of the object.
        /// </summary>
        protected override void
                            SerializeVersionned(ISerializer serializer, GCU3BuildingSaveVersions serializedVersion)
        {
            // Field order and keys define the saved format, so reads and writes must keep this
            // sequence.
            serializer.SerializeObject(ref _blueprintUID, "Building UID");
            serializer.Serialize(ref _mainCellX, "Main Cell X");
            serializer.Serialize(ref _mainCellZ, "Main Cell Z");
            
            SerializationHelpers.SerializeIntEnum(serializer, ref _orientation, "Orientation");
            SerializationHelpers.SerializeIntEnum(serializer, ref _phase, "Building Phase");
            SerializationHelpers.SerializeIntEnum(serializer, ref _buildingCategory, "BuildingCategory");

            serializer.SerializeObject(ref _dockedVehicleModelUID, "Vehicle Model UID");
            serializer.Serialize(ref _rank, "Rank");
            serializer.Serialize(ref _pendingRecreativeRewardsContext, "Pending Rewards");

            serializer.Serialize(ref _usageCount, "Usage Count");

            // Unlocked Ranks UID
            {
                // Clearing before reading means loaded ranks replace the current set instead of
                // merging with it.
                if (serializer.IsReading())
                {
                    _unlockedRanksUID.Clear();
                }
                
                // The HashSet goes through a List copy because the serializer works on lists. When
                // reading, the copy is overwritten with the loaded values.
                List<UniqueId> serializationUnlockedRanks = new List<UniqueId>(_unlockedRanksUID);
                serializer.SerializeObjects(ref serializationUnlockedRanks, "Unlocked Ranks UID");
                
                if (serializer.IsReading())
                {
                    // UnionWith drops duplicate ids that may be present in the saved list.
                    _unlockedRanksUID.UnionWith(serializationUnlockedRanks);
                }
            }
            
            if (serializer.IsReading())
            {
                // Older saves stored associated engineers after the fields above, so this extra
                // read must stay last to line up with that layout.
                if (serializedVersion < GCU3BuildingSaveVersions.v1_RemoveEngineersFromBuildingSaveData)
                {
                    // Before we had a save by building level & a save by building type (to manage what manufacturer we owned).
                    // Now we merged the save of the engineers into the building + add new associated engineers
                    List<UniqueId> associatedEngineers = new List<UniqueId>();
                    serializer.SerializeObjects(ref associatedEngineers, "associatedEngineers");
                    
                    // Assign the loaded engineer in the save to the building
                    TrueSingleton<GCU3SaveStrategy>
                            .Instance
                            .GetModule<GCU3PlayerSaveModule>()
                            .PlayerSaveData
                            .OwnedEngineers
                            .SetBuildingEngineer(_blueprintUID, associatedEngineers);
                }
            }
        }
        #endregion

        /// <summary>
        /// Adding an id that is already present is a no-op.
        /// </summary>
        public void SetRankUnlocked(UniqueId rankId)
        {
            if (HasUnlockedRank(rankId))
            {
                return;
            }

            _unlockedRanksUID.Add(rankId);
            _ranksUnlockedEvent?.Invoke();
        }

        public bool HasUnlockedRank(UniqueId rankId)
        {
            return _unlockedRanksUID.Contains(rankId);
        }
    }

}

using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Core.Localization;
using Drasario.Core.Tools;
using Drasario.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Drasario.Core.Catalogs;

namespace Drasario.GCU3.Catalogs
{
    /// <summary>
    /// A blueprint to define basic info about a building. Contrary to a per level building, this
    /// describes a building that have several variants per level.
    /// </summary>
    public class BuildingBlueprintRanked : BuildingBlueprint
    {
        [DtdSerializeField] 
        private string _name = string.Empty;
        [DtdSerializeField] 
        private LocalizedString _localizedName = new LocalizedString();
        [DtdSerializeField] 
        private LocalizedString _tooltip = new LocalizedString();
        [DtdSerializeField] 
        private AddressableReference _buildingReference = AddressableReference.Default;
        [DtdSerializeField] 
        private int _sizeX = 1;
        [DtdSerializeField] 
        private int _sizeZ = 1;
        [DtdSerializeField] 
        private int _buildingInstancesLimit = 0;
        [DtdSerializeField] 
        private BuildingRestrictionType _buildingRestrictionType;
        [DtdSerializeField]
        private ConditionValidator _constructabilityConditions = new ConditionValidator();
        [DtdSerializeField]
        private ConditionValidator _visibilityConditions = new ConditionValidator();
        [DtdSerializeField]
        private List<BuildingBlueprintRank> _ranks = new List<BuildingBlueprintRank>();
        [DtdSerializeField]
        private BuildingCategory _category;
        [DtdSerializeField]
        private FurnitureBlueprintExtension _furnitureExtension;
        [DtdSerializeField] 
        private PassivesBlueprintExtension _passivesExtension;
        [DtdSerializeField]
        [OptionalModule(true)] 
        private ToolTipsBlueprintExtension _toolTipsExtension;

        /// <summary> Name of the building showed in editor. </summary>
        public override string Name => _name;

        /// <summary> Localized name of the building showed in game. </summary>
        public override LocalizedString LocalizedName => _localizedName;
        
        /// <summary> Tooltip of the building in the shacktool </summary>
        public override LocalizedString Tooltip => _tooltip;

        /// <summary> Reference of the prefab containing the building. </summary>
        public override AddressableReference BuildingReference => _buildingReference;

        /// <summary> Size of the building on the grid (size in AABB of the prefab should respect this grid size). </summary>
        public override int SizeX => _sizeX;

        /// <summary> Size of the building on the grid (size in AABB of the prefab should respect this grid size). </summary>
        public override int SizeZ => _sizeZ;
        
        /// <summary> Number of instances of this building allow in the scene. It will automatically remove last built buildings if the limit is reached (to be handle outside of this package). This build limit needs to be 1 or above if not set to 0 (disabled). </summary>
        public override int BuildingInstancesLimit => _buildingInstancesLimit;
        
        /// <summary> Restriction to build on/in/above build zone </summary>
        public override BuildingRestrictionType RestrictionType => _buildingRestrictionType;
        
        /// <returns> the class containing the conditions of constructability and a reverse boolean if needed </returns>
        public override ConditionValidator ConstructabilityConditions => _constructabilityConditions;
        
        /// <returns> the class containing the visibility conditions and a reverse boolean if needed </returns>
        public override ConditionValidator VisibilityConditions => _visibilityConditions;
        
        /// <summary>Collection of building ranks.</summary>
        public List<BuildingBlueprintRank> Ranks => _ranks;
        
        /// <summary>Collection of building ranks.</summary>
        public override BuildingBlueprintRank[] RanksArray => _ranks.ToArray();
        
        /// <summary> Building Group category. </summary>
        public override BuildingCategory Category => _category;
        
        /// <summary> Furniture extension data. </summary>
        public FurnitureBlueprintExtension FurnitureExtension => _furnitureExtension;
        
        /// <summary> Passives extension data. </summary>
        public PassivesBlueprintExtension PassivesExtension => _passivesExtension;
        
        /// <summary> Tool tips extension data. </summary>
        public ToolTipsBlueprintExtension ToolTipsExtension => _toolTipsExtension;

        /// <inheritdoc />
        public override bool ContainsBuildingBlueprintRank(UniqueId rankUID)
        {
            return _ranks.Exists(rank => rank.UniqueId == rankUID);
        }

        /// <inheritdoc />
        public override BuildingBlueprintRank FindBuildingBlueprintRank(UniqueId rankUID)
        {
            return _ranks.Find(rank => rank.UniqueId == rankUID);
        }

        /// <summary> Add a rank to the list of rank and replace an eventually current version of it </summary>
        public override void AddBuildingBlueprintRanks(BuildingBlueprintRank[] ranks)
        {
            for (int i = 0; i < ranks.Length; i++)
            {
                AddBuildingBlueprintRank(ranks[i]);
            }
        }

        /// <summary> Add a rank to the list of rank and replace an eventually current version of it </summary>
        public override void AddBuildingBlueprintRank(BuildingBlueprintRank rank)
        {
            // A rank with the same UniqueId is taken out first, so adding it again replaces it
            // instead of leaving a duplicate.
            BuildingBlueprintRank targetRank = Ranks.Find(currentRank => currentRank.UniqueId == rank.UniqueId);
            if (targetRank != null)
            {
                Ranks.Remove(targetRank);
            }
            // insert the rank at the right place
            var insertIndex = 0;
            // Finds the first rank whose RankIndex is at or above the new one, so the list stays
            // sorted by RankIndex and a new rank goes before any existing rank with the same
            // index. Example: indexes 0, 1, 3 and a new index 2 give insertIndex 2.
            for (; insertIndex < Ranks.Count; insertIndex++)
            {
                if (Ranks[insertIndex].RankIndex >= rank.RankIndex)
                {
                    break;
                }
            }
            // The rank is stamped with this blueprint's name each time it is added, including when
            // it replaces an older copy.
            rank.SetParentName(_name);
            // On an empty list the loop does not run and the rank goes in at index 0.
            Ranks.Insert(insertIndex, rank);
        }

        /// <inheritdoc />
        public override bool RemoveBlueprintRank(UniqueId rankUID)
        {
            BuildingBlueprintRank removedRank = Ranks.Find(rank => rank.UniqueId == rankUID);
            if (removedRank == null)
            {
                return false;
            }

            // The lookup by id only resolves the instance; the index shifting happens in the
            // overload that takes a rank.
            return RemoveBlueprintRank(removedRank);
        }

        /// <inheritdoc />
        public override bool RemoveBlueprintRank(BuildingBlueprintRank rank)
        {
            BuildingBlueprintRank removedRank = rank;
            // Membership is tested with Contains, so a different object that has the same UniqueId
            // is not removed.
            if (!Ranks.Contains(removedRank))
            {
                return false;
            }

            Ranks.Remove(removedRank);
            // Ranks above the removed one move down by one so the indexes stay contiguous.
            // Example: removing index 1 from 0, 1, 2 turns the old 2 into 1.
            foreach (BuildingBlueprintRank blueprintRank in Ranks)
            {
                if (blueprintRank.RankIndex > rank.RankIndex)
                {
                    blueprintRank.RankIndex--;
                }
            }

            return true;
        }


        /// <inheritdoc />
        public override void _CatalogLoaded(BuildingCatalog buildingCatalog)
        {
            // Passes the catalog and this blueprint to every rank, in list order.
            for (int i = 0; i < _ranks.Count; i++)
            {
                _ranks[i]._CatalogLoaded(buildingCatalog, this);
            }
        }

        /// <inheritdoc />
        public override void OnPostDeserialize() { }
        
        /// <inheritdoc />
        public override int GetRanksCount()
        {
            return Ranks.Count;
        }
        
        /// <inheritdoc />
        public override BuildingBlueprintRank GetBlueprintRank(int rankIndex)
        {
            // Only the upper bound is tested, so a negative index reaches the list indexer rather
            // than returning null.
            if (rankIndex < Ranks.Count)
            {
                return Ranks[rankIndex];
            }

            return null;
        }

        public override string GetLocalizedName()
        {
            string localizedNameStr = string.Empty;
            // Returns an empty string when there is no localized name or its text is empty.
            if (LocalizedName != null)
            {
                if (LocalizedName.Text != string.Empty)
                {
                    localizedNameStr = LocalizedName.Text;
                }
            }

            return localizedNameStr;
        }

        public override string GetLocalizedTooltip()
        {
            return Tooltip.Text;
        }


        public override bool Equals(System.Object obj)
        {
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }
            BuildingBlueprintRanked value = obj as BuildingBlueprintRanked;

            // Scalar fields and localized texts must all match before the conditions and ranks are
            // compared.
            if (!BuildingReference.Equals(value.BuildingReference) ||
                !UniqueId.Equals(value.UniqueId) ||
                !Name.Equals(value.Name) ||
                !SizeX.Equals(value.SizeX) ||
                !SizeZ.Equals(value.SizeZ) ||
                !BuildingInstancesLimit.Equals(value.BuildingInstancesLimit) ||
                !RestrictionType.Equals(value.RestrictionType) ||
                !Category.Equals(value.Category) ||
                !LocalizedName.Equals(value.LocalizedName) ||
                !Tooltip.Equals(value.Tooltip))
            {
                return false;
            }

            // Two null validators count as equal; if only one side is null the objects differ.
            if (_constructabilityConditions != null || value._constructabilityConditions != null)
            {
                if (_constructabilityConditions == null || !_constructabilityConditions.Equals(value._constructabilityConditions))
                {
                    return false;
                }
            }
            
            if (_visibilityConditions != null || value._visibilityConditions != null)
            {
                if (_visibilityConditions == null || !_visibilityConditions.Equals(value._visibilityConditions))
                {
                    return false;
                }
            }

            // Ranks are matched by UniqueId rather than by position, so the same ranks in a
            // different order still compare equal once the counts match.
            if (Ranks.Count != value.Ranks.Count)
            {
                return false;
            }

            int currentRanksCount = Ranks.Count;
            for (int i = 0; i < currentRanksCount; i++)
            {
                int foundIndex = value.Ranks.FindIndex(currentRank => currentRank.UniqueId == Ranks[i].UniqueId);

                if (foundIndex < 0 || foundIndex > value.Ranks.Count)
                {
                    return false;
                }

                if (!value.Ranks[foundIndex].Equals(Ranks[i]))
                {
                    return false;
                }
            }
            
            return true;
        }

        /// <summary>
        /// Uses the base hash, which does not come from the fields compared in Equals.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
        
        public override string ToString()
        {
            return _name;
        }
    }
}

using System.Collections.Generic;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Core.Localization;
using Drasario.Core.Tools;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.GCU3.Catalogs
{
    /// <summary>
    /// A group of building blueprints that share one category, one localized category name and
    /// group-level conditions.
    /// </summary>
    public sealed class BuildingGroupDescription : IDescription
    {
        [DtdSerializeField]
        private string _editorName = "New Group";
        [DtdSerializeField]
        private List<BuildingBlueprint> _buildingBlueprints;
        [DtdSerializeField]
        private BuildingCategory _category = BuildingCategory.CarPark;
        [DtdSerializeField]
        private LocalizedString _categoryLocalizedName = new LocalizedString();
        [DtdSerializeField]
        private ConditionValidator _constructabilityConditions = new ConditionValidator();
        [DtdSerializeField]
        private ConditionValidator _visibilityConditions = new ConditionValidator();

        public IReadOnlyList<BuildingBlueprint> BuildingBlueprints => _buildingBlueprints;
        public BuildingCategory Category => _category;
        public LocalizedString CategoryLocalizedName => _categoryLocalizedName;
        
        /// <returns>the class containing the conditions of constructability and a reverse boolean if needed</returns>
        public ConditionValidator ConstructabilityConditions => _constructabilityConditions;
        
        /// <returns>the class containing the visibility conditions and a reverse boolean if needed</returns>
        public ConditionValidator VisibilityConditions => _visibilityConditions;

        /// Obtenir la version d'un batiment au rang attender, sans l'instantier,
        /// ceci est pratique pour afficher par exemple les prix attendu + les requirements
        public bool TryGetBlueprintRank(UniqueId blueprintUID, UniqueId blueprintRankUID, out BuildingBlueprintRank buildingBlueprintRank)
        {
            buildingBlueprintRank = null;
            
            // Only the first blueprint with a matching id is searched; if the rank is not found
            // there, the method returns false without checking other blueprints.
            foreach (BuildingBlueprint blueprint in BuildingBlueprints)
            {
                if (blueprint.UniqueId == blueprintUID)
                {
                    foreach (BuildingBlueprintRank blueprintRank in blueprint.RanksArray)
                    {
                        if (blueprintRank.UniqueId == blueprintRankUID)
                        {
                            buildingBlueprintRank = blueprintRank;
                            return true;
                        }
                    }

                    return false;
                }
            }

            return false;
        }

        public bool TryGetBlueprintRank(UniqueId blueprintUID, int rank, out BuildingBlueprintRank buildingBlueprintRank)
        {
            buildingBlueprintRank = null;
            
            foreach (BuildingBlueprint blueprint in BuildingBlueprints)
            {
                if (blueprint.UniqueId == blueprintUID)
                {
                    // The rank is read by position in the rank array; an index outside it
                    // returns false.
                    if (rank < 0 || rank >= blueprint.RanksArray.Length)
                    {
                        return false;
                    }

                    buildingBlueprintRank = blueprint.RanksArray[rank];
                    return true;
                }
            }

            return false;
        }
    }
}

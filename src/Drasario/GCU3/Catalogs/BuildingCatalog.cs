/*
 * Lookups over the catalog's group descriptions in Data.Descriptions: a group by building
 * category, a blueprint by id, and a rank by id. Each scans in list order, returns the first
 * match, and on a miss sets the out value to null and returns false. The rank lookup also calls
 * _CatalogLoaded on the owning blueprint before fetching the rank. For a BuildingBlueprintRanked,
 * that call first hands this catalog and the blueprint to every one of its ranks.
 */
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Core.Tools;

namespace Drasario.GCU3.Catalogs
{
    public class BuildingCatalog : IConfigurationBuildableCatalog<BuildingCatalog, BuildingCatalogData, BuildingGroupDescription, BuildingConfigurationDescription>
    {
        /// <summary> Method to obtain the building group description from building category, false if not found. </summary>
        public bool TryGetDescriptionOfCategory(BuildingCategory buildingCategory, out BuildingGroupDescription desc)
        {
            foreach (BuildingGroupDescription groupDescription in Data.Descriptions)
            {
                // Only the first group with a matching category is returned; later groups sharing
                // that category are never reached.
                if (groupDescription.Category == buildingCategory)
                {
                    desc = groupDescription;
                    return true;
                }
            }

            desc = null;
            return false;
        }
        
        /// <summary> Find a BuildingBlueprint by its UId. </summary>
        public bool TryGetBlueprintOfId(UniqueId targetBlueprintUId, out BuildingBlueprint blueprint)
        {
            foreach (BuildingGroupDescription buildingGroupDescription in Data.Descriptions)
            {
                // Enumerating a null list would throw, so groups without blueprints are passed
                // over.
                if (buildingGroupDescription.BuildingBlueprints == null)
                {
                    continue;
                }
                
                foreach (BuildingBlueprint building in buildingGroupDescription.BuildingBlueprints)
                {
                    // The first match across all groups wins, so an id repeated in two groups
                    // resolves to the earlier group.
                    if (building.UniqueId == targetBlueprintUId)
                    {
                        blueprint = building;
                        return true;
                    }
                }
            }

            blueprint = null;
            return false;
        }
        
        /// <summary> Find a BlueprintRank by its UId. </summary>
        public bool TryGetBlueprintRankOfId(UniqueId targetBlueprintRankUId, out BuildingBlueprintRank rank)
        {
            foreach (BuildingGroupDescription buildingGroupDescription in Data.Descriptions)
            {
                // Groups with no blueprint list are skipped, as in TryGetBlueprintOfId.
                if (buildingGroupDescription.BuildingBlueprints == null)
                {
                    continue;
                }
                
                foreach (BuildingBlueprint building in buildingGroupDescription.BuildingBlueprints)
                {
                    if (building.ContainsBuildingBlueprintRank(targetBlueprintRankUId))
                    {
                        // Runs on every successful lookup, not once per blueprint.
                        building._CatalogLoaded(this);
                        rank = building.FindBuildingBlueprintRank(targetBlueprintRankUId);
                        return true;
                    }
                }
            }
            
            rank = null;
            return false;
        }
    }
}

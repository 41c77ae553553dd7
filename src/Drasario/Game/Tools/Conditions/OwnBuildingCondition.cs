/*
 * Holds when a building of the configured blueprint exists either among the buildings placed in
 * the editable Performance Shop save or among the player's owned buildings. Both lists are merged
 * into one temporary list, which is scanned for the first matching blueprint id.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Tools;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game.PerformanceShop;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Save;
using Drasario.Serialization;

namespace Drasario.Game.Tools.Conditions
{
    /// <summary>
    /// Condition for Owning a specific Building
    /// </summary>
    [MenuPath("Performance Shop/Own Building")]
    public class OwnBuildingCondition : ICondition
    {
        [DtdSerializeField, UniqueIdLinker(typeof(BuildingBlueprint))]
        private UniqueId _buildingBlueprintUniqueId = UniqueId.Invalid;
        
        public override bool Evaluate()
        {
            var perfShopSave = GCU3SaveStrategy.Instance.GetModule<GCU3EditablePerformanceShopSaveModule>();
            var playerSave = GCU3SaveStrategy.Instance.GetModule<GCU3PlayerSaveModule>().PlayerSaveData.OwnedBuildings;
            
            // A fresh list is built on each call, so the save lists themselves are not modified;
            // placed buildings come first, then owned ones.
            List<GCU3BuildingSaveData> allBuildings = new List<GCU3BuildingSaveData>();
            allBuildings.AddRange(perfShopSave.PerfShopSaveData.Buildings);
            allBuildings.AddRange(playerSave.OwnedBuildings);
            
            foreach (var building in allBuildings)
            {
                // Null entries are skipped, and a match in either source is enough, so a building
                // present in both counts once.
                if (building == null || building.BlueprintUID != _buildingBlueprintUniqueId)
                {
                    continue;
                }

                return true;
            }
            
            return false;
        }
    }
}

/*
 * Scans the buildings stored in the editable Performance Shop save and holds when any of them was
 * built from the configured blueprint.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Tools;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Save;
using Drasario.Serialization;

namespace Drasario.Game.Tools.Conditions
{
    /// <summary>
    /// Condition for having placed a specific building in the perfShop
    /// </summary>
    [MenuPath("Performance Shop/Building placed")]
    public class BuildingPlacedCondition : ICondition
    {
        /// <summary>
        /// Compared with each saved building's BlueprintUID; stays UniqueId.Invalid until set in
        /// data.
        /// </summary>
        [DtdSerializeField, UniqueIdLinker(typeof(BuildingBlueprint))]
        private UniqueId _buildingBlueprintUniqueId = UniqueId.Invalid;

        public override bool Evaluate()
        {
            var perfShopSave = GCU3SaveStrategy.Instance.GetModule<GCU3EditablePerformanceShopSaveModule>().PerfShopSaveData;
            foreach (var building in perfShopSave.Buildings)
            {
                // Null saves are skipped, and the first matching blueprint ends the scan, so
                // duplicates make no difference.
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

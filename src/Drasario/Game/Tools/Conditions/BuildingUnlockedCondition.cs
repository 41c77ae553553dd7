/*
 * Delegates to PerformanceShopHelper to report whether the configured building blueprint can be
 * constructed, which this condition treats as unlocked.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Tools;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game.PerformanceShop;
using Drasario.Serialization;

namespace Drasario.Game.Tools.Conditions
{
    /// <summary>
    /// Condition for the unlocking of a specific Building
    /// </summary>
    [MenuPath("Performance Shop/Building Unlocked")]
    public class BuildingUnlockedCondition : ICondition
    {
        [DtdSerializeField, UniqueIdLinker(typeof(BuildingBlueprint))]
        private UniqueId _buildingBlueprintUniqueId = UniqueId.Invalid;
        
        public override bool Evaluate()
        {
            // Nothing is cached, so the result is recomputed by the helper on every call.
            return PerformanceShopHelper.IsBuildingBlueprintConstructible(_buildingBlueprintUniqueId);
        }
    }
}

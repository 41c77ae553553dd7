/*
 * Defines a menu-context trigger for PerformanceShopWorkshopMenuContext that also requires the
 * workshop to show a configured building blueprint. ConstructRuntime builds a
 * WorkshopMenuRuntimeContextTrigger bound to this definition.
 */
using UnityEngine;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.UI;
using Drasario.Game.OnBoarding;
using Drasario.Serialization;
using Drasario.GCU3.UI.PerformanceShop;
using Drasario.GCU3.Catalogs;

namespace Drasario.GCU3.Game.OnBoarding
{
    [MenuPath("Performance Shop/Workshop Menu")]
    public class WorkshopMenuContextTrigger : IMenuContextContextTrigger<PerformanceShopWorkshopMenuContext>
    {
        [DtdSerializeField][UniqueIdLinker(typeof(BuildingBlueprint))]
        private UniqueId _buildingBlueprintUniqueId = UniqueId.Invalid;
        
        public override IRuntimeContextTrigger ConstructRuntime()
        {
            return new WorkshopMenuRuntimeContextTrigger(this);
        }

        public override bool EvaluateTriggerCondition()
        {
            if (!base.EvaluateTriggerCondition()) return false;
            if (!MenuContextManager.HasInstance) return false;
            PerformanceShopWorkshopMenuContext workshopMenuContext = MenuContextManager.Instance.GetLastContext() as PerformanceShopWorkshopMenuContext;
            if (workshopMenuContext == null) return false;
            // Example: configured blueprint W; the base check passes and the last context is a
            // workshop context with ProfileBlueprintUniqueId W, so the result is true. A workshop
            // for another blueprint, or any other last context, gives false.
            return workshopMenuContext.ProfileBlueprintUniqueId == _buildingBlueprintUniqueId;
        }
    }
}

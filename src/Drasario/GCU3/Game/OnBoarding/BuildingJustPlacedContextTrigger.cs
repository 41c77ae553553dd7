/*
 * Defines a trigger for the end of a placement of a configured building blueprint in the
 * performance shop. It keeps the blueprint id to match, builds a
 * BuildingJustPlacedRuntimeContextTrigger bound to itself, and accepts a context only while the
 * current mode is a PerformanceShopGameMode.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Game;
using Drasario.Core.UI;
using Drasario.Game.OnBoarding;
using Drasario.GCU3;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game.PerformanceShop;
using Drasario.Serialization;

namespace Drasario.GCU3.Game.OnBoarding
{
    [MenuPath("Performance Shop/Building just placed")]
    public class BuildingJustPlacedContextTrigger : IGameModeContextTrigger
    {

        public override bool IsInstantaneousOnly => true;
        
        [DtdSerializeField][UniqueIdLinker(typeof(BuildingBlueprint))]
        private UniqueId _buildingBlueprintUniqueId = UniqueId.Invalid;
        public UniqueId BuildingBlueprintUniqueId
        {
            get { return _buildingBlueprintUniqueId; }
        }
        
        public override IRuntimeContextTrigger ConstructRuntime()
        {
            return new BuildingJustPlacedRuntimeContextTrigger(this);
        }
        
        public override bool IsCorrectGameModeContext(IGameMode gameMode)
        {
            if (gameMode == null) return false;
            // Only the null check uses the argument; the type test reads GameModeManager's current
            // mode, so Instance must exist when this runs.
            return GameModeManager.Instance.CurrentGameMode as PerformanceShopGameMode != null;
        }
    }
}

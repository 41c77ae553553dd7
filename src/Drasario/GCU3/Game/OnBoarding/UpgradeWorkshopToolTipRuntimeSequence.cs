/*
 * Pushes the upgrade-workshop tooltip text into the workshop menu and the car dealer menu of the
 * current game mode's performance shop container. The tooltip runtime base calls ApplyToolTip
 * during Start.
 */
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.GCU3.GameModes.PerformanceShop;

namespace Drasario.GCU3.Game.OnBoarding
{
    public class UpgradeWorkshopToolTipRuntimeSequence : ISpecificToolTipRuntimeSequence
    {
        #region constructor

        public UpgradeWorkshopToolTipRuntimeSequence(UpgradeWorkshopToolTipSequence sequence)
            : base(sequence)
        {
            ;
        }

        #endregion

        #region protected methods

        protected override void ApplyToolTip()
        {
            IGameMode currentGameMode = GameModeManager.Instance.CurrentGameMode;
            if (currentGameMode == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>("No GameMode");
                return;
            }

            // Unlike a missing game mode, a missing performance shop module logs nothing: the
            // tooltip is simply not set, and the base still finishes the sequence.
            if (currentGameMode.TryGetFirstModuleOfType(out PerformanceShopMenuContainerModule performanceShopMenuContainerModule) == true)
            {
                var performanceShopMenuContainer = performanceShopMenuContainerModule.PrefabInstance;
                performanceShopMenuContainer.WorkshopMenu.SetUpgradeWorkshopToolTip(Sequence.ToolTipLocalizedString.Identifier);
                performanceShopMenuContainer.CarDealerBuildingMenu.SetUpgradeWorkshopToolTip(Sequence.ToolTipLocalizedString.Identifier);
            }
        }

        #endregion
    }
}

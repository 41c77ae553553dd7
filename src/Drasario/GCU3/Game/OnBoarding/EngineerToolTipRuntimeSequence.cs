/*
 * Pushes the engineer-button tooltip text into whichever menus the current game mode provides. The
 * tooltip runtime base calls ApplyToolTip during Start. It looks up the race selection container
 * module and the performance shop container module separately, so either, both or neither may
 * receive the tooltip identifier.
 */
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.GCU3.GameModes.Common;
using Drasario.GCU3.GameModes.PerformanceShop;

namespace Drasario.GCU3.Game.OnBoarding
{
    public class EngineerToolTipRuntimeSequence : ISpecificToolTipRuntimeSequence
    {
        #region constructor

        public EngineerToolTipRuntimeSequence(EngineerToolTipSequence sequence)
            : base(sequence)
        {
            ;
        }

        #endregion

        #region protected methods

        protected override void ApplyToolTip()
        {
            IGameMode currentGameMode = GameModeManager.Instance.CurrentGameMode;
            // Without a current game mode, an error is logged and no tooltip is set, but the base
            // still finishes the sequence after this returns.
            if (currentGameMode == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>("No GameMode");
                return;
            }

            if (currentGameMode.TryGetFirstModuleOfType(out RaceSelectionMenusContainerModule raceSelectionMenusContainerModule) == true)
            {
                raceSelectionMenusContainerModule.PrefabInstance.RaceSelectionMenu.SetEngineerToolTip(Sequence.ToolTipLocalizedString.Identifier);
            }

            // This is a separate check, not an else branch, so a mode with both modules gets the
            // tooltip in all three menus.
            if (currentGameMode.TryGetFirstModuleOfType(out PerformanceShopMenuContainerModule performanceShopMenuContainerModule) == true)
            {
                var performanceShopMenuContainer = performanceShopMenuContainerModule.PrefabInstance;
                performanceShopMenuContainer.WorkshopMenu.SetEngineerToolTip(Sequence.ToolTipLocalizedString.Identifier);
                performanceShopMenuContainer.CarDealerBuildingMenu.SetEngineerToolTip(Sequence.ToolTipLocalizedString.Identifier);
            }
        }

        #endregion
    }
}

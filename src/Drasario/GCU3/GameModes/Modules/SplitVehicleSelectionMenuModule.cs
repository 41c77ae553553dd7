/*
 * A UI module for SplitVehicleSelectionMenu that hands the base the menu prefab reference from its
 * parameters, along with the game mode and preload flag.
 */
using Drasario.Core.Game;
using Drasario.GCU3.UI;

namespace Drasario.GCU3.GameModes.Modules
{
    public sealed class SplitVehicleSelectionMenuModule : IGameModeUIModule<SplitVehicleSelectionMenu>
    {
        public SplitVehicleSelectionMenuModule(IGameMode gameMode, SplitVehicleSelectionMenuModuleParameters parameters, bool preload)
            : base(gameMode, parameters.SplitVehicleSelectionMenuPrefabRef, preload)
        {
        }
    }
}

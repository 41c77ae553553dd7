/*
 * Adds nothing to VehiclePreviewModule: it passes the same arguments to the base, so it behaves
 * the same under a distinct type.
 */
using Drasario.Core.Game;

namespace Drasario.GCU3.GameModes.Modules
{
    public sealed class SplitVehiclePreviewModule : VehiclePreviewModule
    {
        public SplitVehiclePreviewModule(IGameMode gameMode, VehiclePreviewModuleParameters parameters, bool preload)
            : base(gameMode, parameters, preload)
        {
        }
    }
}

/*
 * Concrete vehicle-mode UI module that adds no behavior to its base.
 */
using Drasario.Core.Game;

namespace Drasario.Racing.Game
{
    public class VehicleGameModeUIModule : IVehicleGameModeUIModule
    {
        public VehicleGameModeUIModule(IGameMode gameMode) : base(gameMode)
        {
        }
    }
}

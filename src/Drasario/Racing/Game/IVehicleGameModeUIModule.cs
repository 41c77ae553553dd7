/*
 * Game-mode module base for vehicle-mode UI; it adds nothing to the base module.
 */
using Drasario.Core.Game;

namespace Drasario.Racing.Game
{
    public abstract class IVehicleGameModeUIModule : IGameModeModule
    {
        public IVehicleGameModeUIModule(IGameMode gameMode) : base(gameMode)
        {
        }
    }
}

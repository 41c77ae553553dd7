/*
 * Abstract base for race-mode modules that manage inputs; it adds nothing beyond passing the game
 * mode to its base.
 */
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Racer;

namespace Drasario.Racing.Game
{
    public abstract class IRaceModeInputsManagementModule : IRaceModeModule
    {
        public IRaceModeInputsManagementModule(IGameMode gameMode) : base(gameMode)
        {
        }
    }
}

/*
 * Game-mode module base that subclasses complete by defining how music is switched on and off.
 */
using Drasario.Core.Game;

namespace Drasario.Racing.Game
{
    public abstract class IVehicleGameModeMusicModule : IGameModeModule
    {
        public IVehicleGameModeMusicModule(IGameMode gameMode) : base(gameMode)
        {
        }

        public abstract void EnableMusic();
        public abstract void DisableMusic();
    }
}

/*
 * Abstract race-mode module base for real-time multiplayer; it adds only a constructor.
 */
using Drasario.Core.Game;

namespace Drasario.Racing.Game
{
    public abstract class IRealTimeMultiplayerRaceModeModule : IRaceModeModule
    {
        public IRealTimeMultiplayerRaceModeModule(IGameMode gameMode) : base(gameMode)
        {
        }
    }
}

/*
 * Race-mode module for the real-time multiplayer case. Its start and stop overrides only forward
 * to the base, and its pre-start also reads RaceModeData after casting GameMode to RaceMode.
 */
using Drasario.Common;
using Drasario.Core.Game;

namespace Drasario.Racing.Game
{
    /// <summary>
    /// Deals with  Race Mode on Real Time MP use case
    /// </summary>
    public class RealTimeMultiplayerRaceModeModule : IRealTimeMultiplayerRaceModeModule
    {
        #region Constructors
        public RealTimeMultiplayerRaceModeModule(IGameMode gameMode) : base(gameMode)
        {
        }
        #endregion

        public override void OnGameModePreStart(ref QueuedAsyncOperations gameModeRequiredOperations)
        {
            base.OnGameModePreStart(ref gameModeRequiredOperations);

            var raceModeData = (GameMode as RaceMode).RaceModeData;
        }

        public override void OnGameModeStart()
        {
            base.OnGameModeStart();
        }

        public override void OnGameModeStop()
        {
            base.OnGameModeStop();
        }
    }
}

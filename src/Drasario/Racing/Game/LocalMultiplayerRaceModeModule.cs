/*
 * Concrete local multiplayer module: continuing, race finish and view validation hooks are empty,
 * and stopping only calls the base.
 */
using Cinemachine;
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.Racing.Racer;
using UnityEngine;

namespace Drasario.Racing.Game
{
    public class LocalMultiplayerRaceModeModule : ILocalMultiplayerRaceModeModule
    {
        public LocalMultiplayerRaceModeModule(IGameMode gameMode) : base(gameMode)
        {
        }
        
        public override void OnGameModeStop()
        {
            base.OnGameModeStop();
        }

        public override void OnLocalMultiplayerContinue() { }

        public override void OnRaceFinished(bool playerGaveUp) { }

        public override void ValidateMultiplayerViews() { }
    }
}

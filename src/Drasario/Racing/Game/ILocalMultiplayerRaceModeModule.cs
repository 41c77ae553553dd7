using Drasario.Core.Game;
using UnityEngine;

namespace Drasario.Racing.Game
{
    /// <summary>
    /// Base for split-screen style races: continue, finish and final setup of each viewport.
    /// </summary>
    public abstract class ILocalMultiplayerRaceModeModule : IGameModeModule
    {
        public ILocalMultiplayerRaceModeModule(IGameMode gameMode) : base(gameMode)
        {
        }

        public abstract void OnLocalMultiplayerContinue();

        public abstract void OnRaceFinished(bool playerGaveUp);
        
        // used to force finalize the multiplayer vision for each viewport
        public abstract void ValidateMultiplayerViews();
    }
}

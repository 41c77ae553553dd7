/*
 * A base for game-mode modules that need typed access to the race mode they belong to.
 */
using Drasario.Common;
using Drasario.Core.Game;


namespace Drasario.Racing.Game
{
    public abstract class IRaceModeModule : IGameModeModule
    {
        private RaceMode _raceMode;
        
        public RaceMode RaceMode {
            get { return _raceMode; }
        }

        public IRaceModeModule(IGameMode gameMode) : base(gameMode)
        {
            // Because this uses as, RaceMode is null when the game mode is not a RaceMode.
            _raceMode = gameMode as RaceMode;
        }
        public override void Delete()
        {
            _raceMode = null;
            base.Delete();
        }
    }
}

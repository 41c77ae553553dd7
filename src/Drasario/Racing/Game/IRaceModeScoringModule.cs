/*
 * Abstract base for race scoring modules; its Delete override only calls the base implementation.
 */
using Drasario.Core.Game;

namespace Drasario.Racing.Game
{
    public abstract class IRaceModeScoringModule : IGameModeModule
    {
        public IRaceModeScoringModule(IGameMode gameMode) : base(gameMode)
        {
        }
        
        public override void Delete()
        {
            base.Delete();
        }
    }

}

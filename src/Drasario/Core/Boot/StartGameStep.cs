/*
 * Blocking boot step that awaits the game manager's StartGame, so later steps wait until it
 * completes.
 */
using System.Threading.Tasks;
using Drasario.Core.Game;

namespace Drasario.Core.Boot
{
    public class StartGameStep : IBootStep
    {
        public StartGameStep()
            : base("Start game")
        { }

        protected override async Task InternalProcess()
        {
            await IGameManager.Instance.StartGame();
        }
    }
}

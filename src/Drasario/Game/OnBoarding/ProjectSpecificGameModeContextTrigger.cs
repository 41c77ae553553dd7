/*
 * Game-mode trigger configured with a serialized mode type. It matches when the running mode's
 * runtime data reports that type, and it builds a plain game-mode runtime watcher.
 */
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.Serialization;

namespace Drasario.Game.OnBoarding
{
    [UseVisualElementsAttribute]
    public class ProjectSpecificGameModeContextTrigger : IGameModeContextTrigger
    {
        [DtdSerializeField]
        private ProjectSpecificGameMode _targetGameModeType = ProjectSpecificGameMode.None;

        public override IRuntimeContextTrigger ConstructRuntime()
        {
            return new ProjectSpecificGameModeRuntimeContextTrigger(this);
        }

        public override bool IsCorrectGameModeContext(IGameMode gameMode)
        {
            // A null mode would throw here.
            return gameMode.RuntimeData.ModeType == _targetGameModeType;
        }
    }
}

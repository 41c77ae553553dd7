/*
 * Runtime watcher for the project-specific trigger, using the base game-mode behaviour with its
 * empty default hooks.
 */
namespace Drasario.Game.OnBoarding
{
    public class ProjectSpecificGameModeRuntimeContextTrigger : IGameModeRuntimeContextTrigger
    {
        public ProjectSpecificGameModeRuntimeContextTrigger(ProjectSpecificGameModeContextTrigger contextTrigger)
            : base(contextTrigger)
        {
        }
    }
}

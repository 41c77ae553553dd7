/*
 * Callbacks an object receives when the game pauses and when it resumes.
 */
namespace Drasario.Common
{
    public interface IPausable
    {
        void OnGamePaused();
        void OnGameResumed();
    }
}

/*
 * Singleton that stores the current Platform, recomputing it on OnEnable and on each Refresh call.
 * The game-side detection returns PC unconditionally.
 */
namespace Drasario.Core.Platforms
{
    public class PlatformManager : TrueSingleton<PlatformManager>
    {
        public Platform CurrentPlatform => _currentPlatform;

        private Platform _currentPlatform;

        public Platform FindCurrentPlatform()
        {
            return FindCurrentPlatform_Game();
        }

        public void Refresh()
        {
            _currentPlatform = FindCurrentPlatform();
        }

        protected override void OnEnable()
        {
            Refresh();
        }

        private Platform FindCurrentPlatform_Game()
        {
            return Platform.PC;
        }
    }
}

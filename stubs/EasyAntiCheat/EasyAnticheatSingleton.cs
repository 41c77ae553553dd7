// Stand-in for the Easy Anti-Cheat client as the game reaches it (Drasario.GCU3.Anticheat.EasyAnticheatSingleton):
// not the anti-cheat; the client cannot run here, so it reports no cheat unless a test's own call sets one.
namespace Drasario.GCU3.Anticheat
{
    public class EasyAnticheatSingleton
    {
        public static EasyAnticheatSingleton Instance { get; } = new EasyAnticheatSingleton();

        private bool _cheatDetected;

        public bool HasDetectedCheat() => _cheatDetected;

        /// <summary>For a test: marks a cheat as detected, or clears it.</summary>
        public void SetCheatDetected(bool detected) => _cheatDetected = detected;
    }
}

// Stand-in for the Easy Anti-Cheat client (EasyAnticheatSingleton): not the anti-cheat; no client runs here, so
// nothing is detected unless a caller reports a detection through SetCheatDetected.
namespace Drasario.StoreCommon
{
    public sealed class EasyAnticheatSingleton
    {
        public static EasyAnticheatSingleton Instance { get; } = new EasyAnticheatSingleton();

        private bool _hasDetectedCheat;

        public bool HasDetectedCheat() => _hasDetectedCheat;

        /// <summary>Records (or clears) a detection, as the client would on a violation.</summary>
        public void SetCheatDetected(bool detected) => _hasDetectedCheat = detected;
    }
}

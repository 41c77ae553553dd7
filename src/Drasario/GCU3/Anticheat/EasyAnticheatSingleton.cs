using EasyAntiCheat.Client;

namespace Drasario.GCU3.Anticheat
{
    /// <summary>
    /// The game's side of the anti-cheat client: a cheat is detected once the client has received an
    /// integrity violation (scores are then not uploaded).
    /// </summary>
    public sealed class EasyAnticheatSingleton : TrueSingleton<EasyAnticheatSingleton>
    {
        public bool HasDetectedCheat() => AntiCheatClient.IntegrityViolations.Count > 0;
    }
}

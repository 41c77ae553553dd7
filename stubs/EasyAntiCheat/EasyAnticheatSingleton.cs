// Stand-in for the Easy Anti-Cheat client as the game reaches it (Drasario.GCU3.Anticheat.EasyAnticheatSingleton):
// not the anti-cheat; the client cannot run here, so it reports no cheat.
namespace Drasario.GCU3.Anticheat
{
    public class EasyAnticheatSingleton
    {
        public static EasyAnticheatSingleton Instance { get; } = new EasyAnticheatSingleton();

        public bool HasDetectedCheat() => false;
    }
}

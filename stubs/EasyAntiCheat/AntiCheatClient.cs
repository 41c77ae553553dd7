// Stand-in for the Easy Anti-Cheat client (the anti-cheat service's client in the game's process): not the
// anti-cheat; the client cannot run here, so it receives no integrity violation.
using System.Collections.Generic;

namespace EasyAntiCheat.Client
{
    public static class AntiCheatClient
    {
        private static readonly List<string> _integrityViolations = new List<string>();

        /// <summary>The messages of the integrity violations the client has received, in order.</summary>
        public static IReadOnlyList<string> IntegrityViolations => _integrityViolations;
    }
}

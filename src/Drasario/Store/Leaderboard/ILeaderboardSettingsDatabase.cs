/*
 * Looks up leaderboard settings by type, reporting absence through the bool result instead of
 * throwing.
 */
using System;

namespace Drasario.Store.Leaderboard
{
    public interface ILeaderboardSettingsDatabase
    {
        bool TryGetSettingsOfType(Type type, out ILeaderboardSettings leaderboardSettings);
    }
}

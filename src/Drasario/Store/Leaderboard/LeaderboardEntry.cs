namespace Drasario.Store.Leaderboard
{
    /// <summary>
    /// Represents a new sequence of entries of leaderboard entries.
    /// </summary>
    public struct Leaderboard
    {
        /// <summary>
        /// Local index in the leaderboard array if the current user does have one, null otherwise.
        /// </summary>
        public readonly uint? LocalEntryIndex;

        /// <summary>
        /// Reference of the involved leaderboard.
        /// </summary>
        public readonly string LeaderboardReference;

        /// <summary>
        /// Leaderboard entry values
        /// </summary>
        public readonly LeaderboardEntry[] Entries;

        /// <summary>
        /// Leaderboard entry ctor
        /// </summary>
        /// <param name="leaderboardReference">Reference of the involved leaderboard.</param>
        /// <param name="entries">Leaderboard entry values</param>
        /// <param name="localEntryIndex">Local index in the leaderboard array if the current user does have one, null otherwise.</param>
        public Leaderboard(
            string leaderboardReference,
            LeaderboardEntry[] entries,
            uint? localEntryIndex = null)
        {
            // Entries is stored as given, not copied, so changes made through the caller's array
            // show through this leaderboard.
            LeaderboardReference = leaderboardReference;
            // When set, this must be a valid index into Entries, not a rank; with rank 0 first,
            // index 2 may hold rank 41 in a page that starts at 39.
            LocalEntryIndex = localEntryIndex;
            // A default-constructed struct leaves Entries null, so readers should not assume an
            // array is present.
            Entries = entries;
        }
    }

    /// <summary>
    /// Represents a leaderboard entry
    /// </summary>
    public struct LeaderboardEntry
    {
        /// <summary>
        /// Leaderboard entry user, can be custom depending on platform.
        /// </summary>
        public readonly User User;

        /// <summary>
        /// Leaderboard ordered rank position starting at 0, can be null if not available.
        /// </summary>
        public readonly uint? Rank;

        /// <summary>
        /// Leaderboard value
        /// </summary>
        public readonly uint Value;

        /// <summary>
        /// Leaderboard BasicContext
        /// </summary>
        public readonly ulong? BasicContext;

        /// <summary>
        /// Leaderboard entry ctor
        /// </summary>
        /// <param name="user">Leaderboard entry user as <see cref="User"/>, can be custom depending on platform.</param>
        /// <param name="rank">Leaderboard ordered rank position starting at 0, can be null if not available.</param>
        /// <param name="value">Leaderboard entry value as <c>uint</c>.</param>
        /// <param name="basicContext"><see cref="ulong"/> used store flags specific to each platforms.<br/>
        /// <br/>
        /// Supported platforms :
        /// <br/>
        /// - UWP 
        /// </param>
        public LeaderboardEntry(
            User user,
            uint? rank,
            uint value,
            ulong? basicContext = null)
        {
            // A null rank means the platform gave no position; it is not the same as rank 0, which
            // is the top entry.
            Rank = rank;
            User = user;
            Value = value;
            // Null means no context was provided, which differs from a context whose flags are all
            // zero.
            BasicContext = basicContext;
        }
    }
}

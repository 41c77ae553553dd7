using Drasario.Common;
using Drasario.StoreCommon;
using System;
using System.Threading.Tasks;

namespace Drasario.Store.Leaderboard
{
    /// <summary>
    /// Abstract class that provides functionality for all platform-specific leaderboard store implementations.
    /// </summary>
    public abstract class ILeaderboardStoreService : IStoreService, IProjectProxy, IDisposable
    {
        #region Public Abstract Properties

        /// <summary>
        /// Returns true if the inheriting implementation supports basic context data on leaderboard entries
        /// </summary>
        public abstract bool SupportBasicContext { get; }

        #endregion

        #region internal  Properties

        /// <summary>
        /// Lets callers find which settings type this service expects without knowing the generic
        /// argument; the generic subclass supplies it.
        /// </summary>
        internal abstract Type SettingsType { get; }

        #endregion

        #region Public Abstract Methods

        /// <summary>
        /// Initializes the IStore service.
        /// </summary>
        public abstract Task Initialize(ILeaderboardSettings settings);

        /// <summary>
        /// Retrieve an entry from the leaderboard
        /// </summary>
        public abstract Task<RetrieveLeaderboardResult> RetrieveLeaderboardAsync(string leaderboardRef, uint start, uint count);

        /// <summary>
        /// Retrieve a set of entries around a given player
        /// </summary>
        public abstract Task<RetrieveLeaderboardResult> RetrieveLeaderboardAroundAsync(string leaderboardRef, uint beforeCount, uint afterCount);

        /// <summary>
        /// Retrieve a set of entries around a given player
        /// </summary>
        public Task<RetrieveLeaderboardResult> RetrieveLeaderboardAroundAsync(string leaderboardRef, uint around)
        {
            // Symmetric window: around = 5 asks for 5 entries before and 5 after the player, so at
            // most 11 entries counting the player.
            return RetrieveLeaderboardAroundAsync(leaderboardRef, around, around);
        }

        /// <summary>
        /// Retrieve a list of friend entries from the leaderboard
        /// </summary>
        public abstract Task<RetrieveLeaderboardResult> RetrieveFriendLeaderboardAsync(string leaderboardRef, uint maxFriendCount);

        /// <summary>
        /// Send a score value to the leaderboard. You can provide additional meta data using a bit mask for platforms supporting it.
        /// </summary>
        public abstract Task<IRequestOperationStatus> SendEntryAsync(string leaderboardRef, uint value, ulong? basicContext = null);

        /// <summary>
        /// Dispose of potential resources to this service.
        /// </summary>
        public abstract void Dispose();
        #endregion

    }


    /// <summary>
    /// Derive from this rather than the non-generic base so SettingsType always matches the
    /// settings type the implementation is written for.
    /// </summary>
    public abstract class ILeaderboardStoreService<t_settings> : ILeaderboardStoreService
        where t_settings : ILeaderboardSettings
    {
        /// <summary>
        /// Resolved from the type parameter, so it is the declared settings type even when a
        /// derived settings instance is passed to Initialize.
        /// </summary>
        internal override Type SettingsType => typeof(t_settings);
    }
}

namespace Drasario.Store.Leaderboard
{
    /// <summary>
    /// Initialize a leaderboard service.
    /// </summary>
    public interface ILeaderboardServiceInitializer
    {
        /// <summary>
        /// Returns false when the service could not be created or set up.
        /// </summary>
        bool TryInitialize(out ILeaderboardStoreService storeService);
    }
}

namespace Drasario.StoreAchievement.Steam
{
    using System.Threading.Tasks;
    using Drasario.Common;
    using Drasario.StoreCommon;
    using Drasario.StoreCommon.Steam;
    using Steamworks;

    /// <summary>
    /// Achievement service of the Steam store: unlocks the Steam achievement mapped to the game's
    /// achievement GUID. Without a running Steam nothing is unlocked.
    /// </summary>
    public sealed class SteamAchievementStoreService : IAchievementStoreService<ISteamStoreAchievementsParameter>
    {
        private ISteamStoreAchievementsParameter _parameters;

        public override Task Initialize(IDefaultStoreAchievementsParameter parameters)
        {
            if (!(parameters is ISteamStoreAchievementsParameter steamParameters))
                throw new StoreNotInitializedException("The parameters are not an ISteamStoreAchievementsParameter");

            _parameters = steamParameters;
            return Task.CompletedTask;
        }

        public override Task<bool> UnlockAchievement(DrasarioGUID achievementId)
        {
            if (!SteamSystem.Initialized)
            {
                IDrasarioLogger.LogWarning<StoreTag>(GetType().Name, $"The Steam API isn't initialized: achievement {achievementId} can't be unlocked.");
                return Task.FromResult(false);
            }

            if (!_parameters.TryGetAchievementID(achievementId, out string steamAchievementId))
            {
                IDrasarioLogger.LogError<StoreTag>(GetType().Name, $"No Steam achievement is mapped to {achievementId}.");
                return Task.FromResult(false);
            }

            // The achievement is kept by Steam only once the stats are stored.
            bool unlocked = SteamUserStats.SetAchievement(steamAchievementId) && SteamUserStats.StoreStats();
            return Task.FromResult(unlocked);
        }

        public override void Dispose()
        {
            _parameters = null;
        }
    }
}

using Drasario.Common;

namespace Drasario.StoreAchievement
{
    /// <summary>
    /// Maps the game's achievement and statistic GUIDs to a store's own identifiers.
    /// </summary>
    public interface IStoreAchievementsParameter<t_achievementId, t_statisticId>
    {
        bool TryGetAchievementID(DrasarioGUID achievementId, out t_achievementId storeAchievementId);
        bool TryGetStatisticID(DrasarioGUID achievementId, out t_statisticId storeStatisticId);
    }

    /// <summary>
    /// Marker for a store's achievement parameters kept in DefaultStoreAchievementsParameters.
    /// </summary>
    public interface IDefaultStoreAchievementsParameter
    {
    }
}

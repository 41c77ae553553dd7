/*
 * Fixes both type arguments of the generic store achievements parameter to strings.
 */
namespace Drasario.StoreAchievement.Steam
{
    using Drasario.StoreAchievement;

    public interface ISteamStoreAchievementsParameter :
        IStoreAchievementsParameter<string, string>
    {}
}

/*
 * String keys that name per-racer leaderboard fields: id, player and hero flags, ranking, name,
 * time, rank, vehicle model, finish state and vehicle. Because they are const, their values are
 * compiled into every caller, so changing one means rebuilding those callers.
 */
namespace Drasario.GCU3.Race.UI
{
    public static class GCU3LeaderboardProperties
    {
        public const string RACER_ID_KEY = "racerId";
        public const string IS_PLAYER_KEY = "isPlayer";
        public const string IS_HERO_KEY = "isHero";
        public const string RANKING_KEY = "ranking";
        public const string RACER_NAME_KEY = "racerName";
        public const string RACER_TIME_KEY = "racerTime";
        public const string RACER_RANK_KEY = "racerRank";
        public const string RACER_VEHICLE_MODEL_KEY = "racerVehicleModel";
        public const string RACER_HAS_FINISH_RACE = "racerHasFinishRace";
        public const string RACER_VEHICLE_IP = "racerVehicleIp";
    }
}

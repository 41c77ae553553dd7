// The root scene's achievement manager (the game's AchievementManager), as the scene file would hold it: each of its
// serialized parameters with an achievement id of its own (a GUID, as the editor gives each asset one) and what its
// class reads, its thresholds left at the values the parameter classes give: the currency and luxury car achievements'
// currency (the credits), the full GCX parts' eligible part types (the weight reduction; no brake part type), the
// gardener's buildings (the furniture, of which the building catalog holds none), the neon's part type (none), and
// the chapter that each chapter achievement names (the story's chapters 1 and 2; the others none). The Steam
// achievements parameter's maps: each achievement id to its Steam achievement name; no statistic. At the end of a run,
// the player prints the agents' own counters that the achievements save holds (GCU3AchievementsSaveModule).
using Drasario.Common;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Save;
using static Drasario.Player.SceneFile;

namespace Drasario.Player
{
    public static class Achievements
    {
        private const string Namespace = "Drasario.GCU3.Achievements.";

        /// <summary>Each parameter: the manager's field, its class (null: the base AchievementParameter), its Steam
        /// achievement name and the other fields its class reads.</summary>
        private static readonly (string field, string type, string steamName, (string, object)[] fields)[] Parameters =
        {
            ("_peakVelocityAchievementParameters", "PeakVelocityAchievementParameters", "PEAK_VELOCITY", null),
            ("_keepHighSpeedAchievementParameters", "KeepHighSpeedAchievementParameters", "KEEP_HIGH_SPEED", null),
            ("_highwayMasterAchievementParameters", "HighwayMasterAchievementParameters", "HIGHWAY_MASTER", null),
            ("_gentleRunAchievementParameters", "GentleRunAchievementParameters", "GENTLE_RUN", null),
            ("_assignEngineersAchievementParameters", "AssignEngineersAchievementParameters", "ASSIGN_ENGINEERS", null),
            ("_currencyAchievementParameters", "CurrencyAchievementParameters", "CURRENCY", new (string, object)[] { ("_currencyId", Career.Prices.Credits) }),
            ("_fullGCXPartsAchievementParameters", "FullGCXPartsAchievementParameters", "FULL_GCX_PARTS",
                new (string, object)[] { ("_eligibleGCXPartTypeId", new object[] { VehicleData.WeightReduction }) }),
            ("_winRaceWithoutCollisionAchievementParameter", null, "WIN_RACE_WITHOUT_COLLISION", null),
            ("_enthusiastClubAchievementParameters", "EnthusiastClubAchievementParameters", "ENTHUSIAST_CLUB", null),
            ("_gardenerAchievementParameters", "BuildingPlacedAchievementParameters", "GARDENER", new (string, object)[] { ("_availableBuildings", new object[0]) }),
            ("_underTruckAchievementParameter", null, "UNDER_TRUCK", null),
            ("_unlimitedModeAchievementParameters", "UnlimitedModeAchievementParameters", "UNLIMITED_MODE", null),
            ("_highLapCountRaceAchievementParameters", "HighLapCountRaceAchievementParameters", "HIGH_LAP_COUNT", null),
            ("_perfectDuelistAchievementParameter", null, "PERFECT_DUELIST", null),
            ("_neonAchievementParameters", "NeonAchievementParameters", "NEON", null),
            ("_luxuryCarAchievementParameters", "LuxuryCarAchievementParameters", "LUXURY_CAR", new (string, object)[] { ("_currencyTypeId", Career.Prices.Credits) }),
            ("_loyalCarAchievementParameters", "LoyalCarAchievementParameters", "LOYAL_CAR", null),
            ("_finishChapter1AchievementParameter", "CompleteChapterAchievementParameters", "CHAPTER_1", new (string, object)[] { ("_chapterId", StoryData.Chapter) }),
            ("_finishChapter2AchievementParameter", "CompleteChapterAchievementParameters", "CHAPTER_2", new (string, object)[] { ("_chapterId", StoryData.NextChapter) }),
            ("_finishChapter3AchievementParameter", "CompleteChapterAchievementParameters", "CHAPTER_3", null),
            ("_finishChapter4AchievementParameter", "CompleteChapterAchievementParameters", "CHAPTER_4", null),
            ("_finishChapter5AchievementParameter", "CompleteChapterAchievementParameters", "CHAPTER_5", null),
            ("_finishChapter6AchievementParameter", "CompleteChapterAchievementParameters", "CHAPTER_6", null),
            ("_finishChapter7AchievementParameter", "CompleteChapterAchievementParameters", "CHAPTER_7", null),
            ("_finishChapter8AchievementParameter", "CompleteChapterAchievementParameters", "CHAPTER_8", null),
            ("_creditsWatchedAchievementParameter", null, "CREDITS_WATCHED", null),
        };

        /// <summary>The achievement id of the manager's parameter in that field.</summary>
        public static DrasarioGUID Id(string field) => DrasarioGUID.Create(Guid("Achievements/" + field));

        /// <summary>The achievement manager on its object of the root scene.</summary>
        public static void Manager()
        {
            var fields = new (string, object)[Parameters.Length];
            for (int i = 0; i < Parameters.Length; i++)
            {
                var p = Parameters[i];
                object parameter = New(Namespace + (p.type ?? "AchievementParameter"), p.fields ?? new (string, object)[0]);
                fields[i] = (p.field, Set(parameter, ("_achievementId", Id(p.field))));
            }
            Add(Obj("AchievementManager"), Namespace + "AchievementManager", fields);
        }

        /// <summary>The achievements save's counters, as the agents read them.</summary>
        public static string SaveLine()
        {
            if (!TrueSingleton<GCU3SaveStrategy>.HasInstance) return null;
            GCU3AchievementsSaveModule module = GCU3SaveStrategy.Instance.GetModule<GCU3AchievementsSaveModule>();
            return module == null ? null : $"achievements save: vehicles grazed on the highway {module.GetTotalAmountGrazedVehiclesOnHighway()}, "
                + $"time over the high speed {module.GetDurationOverHighVelocity():0.0} s";
        }

        /// <summary>The Steam achievements parameter, with its maps.</summary>
        public static object SteamParameter()
        {
            var pairs = new object[Parameters.Length];
            for (int i = 0; i < Parameters.Length; i++) pairs[i] = F(("AchievementId", Id(Parameters[i].field)), ("SteamId", Parameters[i].steamName));
            return New("Drasario.StoreAchievement.Steam.DefaultSteamStoreAchievementsParameter", ("_steamAchievementIdsMap", pairs), ("_steamStatisticsIdsMap", new object[0]));
        }
    }
}

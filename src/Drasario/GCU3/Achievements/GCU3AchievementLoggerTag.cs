/*
 * Logger tag types passed as the type argument of IDrasarioLogger.LogError; the outer tag serves
 * the general achievement messages logged by AchievementManager and IRaceAchievementAgent.
 */
using Drasario.Common;

namespace Drasario.GCU3.Achievements
{
    public sealed class GCU3AchievementLoggerTag : ILoggerTag
    {
        /// <summary>
        /// These nested tags are sealed and have no members, so each one serves only as a distinct
        /// type, one per named achievement.
        /// </summary>
        public sealed class CompleteChapterAchievementTag : ILoggerTag { }
        public sealed class HighLapCountAchievementTag : ILoggerTag { }
        public sealed class BuildingPlacedAchievementTag : ILoggerTag { }
        public sealed class CurrencyAchievementTag : ILoggerTag { }
        public sealed class FullGCXPartsAchievementTag : ILoggerTag { }
        public sealed class EnthusiastClubAchievementTag : ILoggerTag { }
        public sealed class WithRaceWithoutCollisionAchievementTag : ILoggerTag { }
        public sealed class GentleRunAchievementTag : ILoggerTag { }
        public sealed class LoyalCarAchievementTag : ILoggerTag { }
        public sealed class AssignEngineersAchievementTag : ILoggerTag { }
        public sealed class UnderTruckAchievementTag : ILoggerTag { }
        public sealed class KeepHighSpeedAchievementTag : ILoggerTag { }
        public sealed class HighwayMasterAchievementTag : ILoggerTag { }
        public sealed class PerfectDuelistAchievementTag : ILoggerTag { }
        public sealed class LuxuryCarAchievementTag : ILoggerTag { }
    }
}

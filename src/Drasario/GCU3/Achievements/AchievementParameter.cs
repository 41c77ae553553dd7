/*
 * A serializable holder for a single store achievement ID, set in the Inspector and exposed
 * read-only within this assembly.
 */
using Drasario.Common;
using Drasario.StoreAchievement;

namespace Drasario.GCU3.Achievements
{
    [System.Serializable]
    internal class AchievementParameter
    {
        [UnityEngine.SerializeField, StoreAchievementId]
        private DrasarioGUID _achievementId = default;

        internal DrasarioGUID AchievementId => _achievementId;
    }
}

/*
 * Provider used on non-Apple devices. Descriptions come from the catalog, and no player
 * achievements exist, so every achievement starts at 0; progress is only logged.
 */
using System.Linq;
using System.Threading.Tasks;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Common.Objectives;
using UnityEngine.SocialPlatforms;

namespace Drasario.Common.Social
{
    public class DefaultSocialPlatformProvider : ISocialPlatformProvider
    {
        public void Dispose() { }

        /// <summary>
        /// There is no await inside, so each task is already complete when returned; a catalog of
        /// another type yields an empty array.
        /// </summary>
        public async Task<IAchievementDescription[]> LoadAchievementDescriptions(ICatalog catalog)
        {
            var gameCenterCatalog = catalog as GameCenterAchievementCatalog;
            if (gameCenterCatalog != null)
            {
                return gameCenterCatalog.Data.Descriptions.ToArray();
            }

            return new IAchievementDescription[0];
        }

        public async Task<IAchievement[]> LoadAchievements()
        {
            return new IAchievement[0];
        }

        public async Task ReportProgress(string achievementKey, double progressionPercentage)
        {
            IDrasarioLogger.Log<CoreTags>(GetType().Name, "Progress reported for : " + achievementKey + " Progress is : " + progressionPercentage);
        }
    }
}

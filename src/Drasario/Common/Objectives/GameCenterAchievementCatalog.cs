/*
 * Catalog of achievement descriptions loaded through the configuration database, with lookup by
 * achievement key.
 */
using Drasario.Core.FileSystem;

namespace Drasario.Common.Objectives
{
    public class GameCenterAchievementCatalog : IConfigurationBuildableCatalog<GameCenterAchievementCatalog, GameCenterAchievementCatalogData, GameCenterAchievementDescription, GameCenterAchievementConfiguration>
    {
        /// <summary>
        /// Scans in stored order and the first description whose id matches wins; on no match the
        /// out value is null and false is returned.
        /// </summary>
        public bool TryRetrieveDescriptionFromKey(string achievementKey, out GameCenterAchievementDescription achievementDescription)
        {
            achievementDescription = null;
            foreach (var desc in Data.Descriptions)
            {
                if (desc.id == achievementKey)
                {
                    achievementDescription = desc;
                    return true;
                }
            }
            return false;
        }
    }
}

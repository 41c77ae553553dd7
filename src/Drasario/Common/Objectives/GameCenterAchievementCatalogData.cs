/*
 * Data container for the achievement catalog; GetCatalogType ties this data back to
 * GameCenterAchievementCatalog.
 */
using System;
using Drasario.Core.FileSystem;

namespace Drasario.Common.Objectives
{
    public class GameCenterAchievementCatalogData : IConfigurationDatabaseData<GameCenterAchievementDescription, GameCenterAchievementConfiguration>
    {
        public override Type GetCatalogType()
        {
            return typeof(GameCenterAchievementCatalog);
        }
    }
}

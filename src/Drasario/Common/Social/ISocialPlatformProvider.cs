/*
 * Disposable asynchronous contract for reporting achievement progress and for loading achievements
 * and their descriptions; the descriptions are loaded with an ICatalog.
 */
using Drasario.Core.FileSystem;
using System;
using System.Threading.Tasks;
using UnityEngine.SocialPlatforms;

namespace Drasario.Common.Social
{
    public interface ISocialPlatformProvider : IDisposable
    {
        Task ReportProgress(string achievementKey, double progressionPercentage);

        Task<IAchievement[]> LoadAchievements();

        Task<IAchievementDescription[]> LoadAchievementDescriptions(ICatalog catalog);
    }
}

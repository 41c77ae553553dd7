using System;
using System.Threading.Tasks;
using Drasario.Core;
using Drasario.Core.FileSystem;
using UnityEngine.SocialPlatforms;

namespace Drasario.Common.Social
{
    /// <summary>
    /// Wraps the callback-based UnityEngine.Social achievement calls in tasks so callers can await
    /// them. Each call keeps its own completion source, so a second call of the same kind replaces
    /// the first one's source.
    /// </summary>
    public class AppleSocialPlatformProvider : ISocialPlatformProvider
    {
        TaskCompletionSource<IAchievementDescription[]> _descriptionCompletionSource;
        TaskCompletionSource<IAchievement[]> _achievementCompletionSource;
        TaskCompletionSource<bool> _reportProgressCompletionSource;

        public void Dispose()
        {
            // Completing pending loads with null lets any awaiting caller resume instead of
            // hanging after disposal.
            if (_descriptionCompletionSource != null)
            {
                _descriptionCompletionSource.TrySetResult(null);
                _descriptionCompletionSource = null;
            }

            if (_achievementCompletionSource != null)
            {
                _achievementCompletionSource.TrySetResult(null);
                _achievementCompletionSource = null;
            }

            // A pending report is dropped without being completed, so a caller still awaiting it
            // never resumes.
            _reportProgressCompletionSource = null;
        }

        public async Task<IAchievementDescription[]> LoadAchievementDescriptions(ICatalog catalog)
        {
            _descriptionCompletionSource = new TaskCompletionSource<IAchievementDescription[]>();

            UnityEngine.Social.LoadAchievementDescriptions((result) =>
            {
                _descriptionCompletionSource.TrySetResult(result);
            });

            // Resumes only once the platform callback fires; if it never does, this task never
            // completes.
            var desc = await _descriptionCompletionSource.Task;
            // An empty array is turned into null so callers can use one null check for "nothing
            // retrieved".
            return desc.Length == 0 ? null : desc;
        }

        public async Task<IAchievement[]> LoadAchievements()
        {
            _achievementCompletionSource = new TaskCompletionSource<IAchievement[]>();

            UnityEngine.Social.LoadAchievements((result) =>
            {
                _achievementCompletionSource.TrySetResult(result);
            });

            var loadedAchievements = await _achievementCompletionSource.Task;
            // Cleared so a later Dispose does not complete an already finished source again.
            _achievementCompletionSource = null;

            return loadedAchievements;
        }

        public async Task ReportProgress(string achievementKey, double progressionPercentage)
        {
            _reportProgressCompletionSource = new TaskCompletionSource<bool>();

            UnityEngine.Social.ReportProgress(achievementKey, progressionPercentage, (progressResult) =>
            {
                _reportProgressCompletionSource.TrySetResult(progressResult);
            });

            // The callback's bool is the platform's success flag; a failure is only logged, never
            // thrown.
            var progressionResult = await _reportProgressCompletionSource.Task;
            if (progressionResult)
            {
                IDrasarioLogger.Log<CoreTags>(GetType().Name, "Successfully reported achievement progress");
            }
            else
            {
                IDrasarioLogger.Log<CoreTags>(GetType().Name, "Failed to report achievement");
            }
            _reportProgressCompletionSource = null;
        }
    }
}

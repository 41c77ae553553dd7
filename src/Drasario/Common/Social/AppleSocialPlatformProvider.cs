/*
 * Backs the manager module on Apple devices by routing achievement loads and progress reports
 * through UnityEngine.Social. Descriptions and player achievements come back as arrays, and an
 * empty description list is turned into null. Progress reports log whether the platform accepted
 * them and never pass a result back to the caller. Dispose completes pending loads with null so
 * anything awaiting them resumes.
 */
using System;
using System.Threading.Tasks;
using Drasario.Core;
using Drasario.Core.FileSystem;
using UnityEngine.SocialPlatforms;

namespace Drasario.Common.Social
{
    /// <summary>
    /// Wraps the callback-based UnityEngine.Social achievement calls in tasks so callers can await
    /// them. Each call completes its own completion source; the field keeps the latest one for
    /// Dispose.
    /// </summary>
    public class AppleSocialPlatformProvider : ISocialPlatformProvider
    {
        TaskCompletionSource<IAchievementDescription[]> _descriptionCompletionSource;
        TaskCompletionSource<IAchievement[]> _achievementCompletionSource;
        TaskCompletionSource<bool> _reportProgressCompletionSource;

        /// <summary>
        /// TrySetResult has no effect on a source that has already completed, so calling it for a
        /// finished load changes nothing. The report source is only dropped, not completed.
        /// </summary>
        public void Dispose()
        {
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

            _reportProgressCompletionSource = null;
        }

        public async Task<IAchievementDescription[]> LoadAchievementDescriptions(ICatalog catalog)
        {
            var descriptionCompletionSource = new TaskCompletionSource<IAchievementDescription[]>();
            // Unlike in LoadAchievements, this field is not cleared after completion, so Dispose
            // may later see a finished source.
            _descriptionCompletionSource = descriptionCompletionSource;

            UnityEngine.Social.LoadAchievementDescriptions((result) =>
            {
                descriptionCompletionSource.TrySetResult(result);
            });

            var desc = await descriptionCompletionSource.Task;
            // An empty result becomes null, which the manager treats as a failed load.
            return desc.Length == 0 ? null : desc;
        }

        public async Task<IAchievement[]> LoadAchievements()
        {
            var achievementCompletionSource = new TaskCompletionSource<IAchievement[]>();
            _achievementCompletionSource = achievementCompletionSource;

            UnityEngine.Social.LoadAchievements((result) =>
            {
                achievementCompletionSource.TrySetResult(result);
            });

            var loadedAchievements = await achievementCompletionSource.Task;
            _achievementCompletionSource = null;

            return loadedAchievements;
        }

        public async Task ReportProgress(string achievementKey, double progressionPercentage)
        {
            var reportProgressCompletionSource = new TaskCompletionSource<bool>();
            _reportProgressCompletionSource = reportProgressCompletionSource;

            // The percentage is passed through unchanged, so values above 100 reach the platform
            // as given.
            UnityEngine.Social.ReportProgress(achievementKey, progressionPercentage, (progressResult) =>
            {
                reportProgressCompletionSource.TrySetResult(progressResult);
            });

            var progressionResult = await reportProgressCompletionSource.Task;
            // Success and failure are only logged; the returned task completes normally either
            // way.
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

/*
 * Tracks one platform achievement's progress as a percentage and sends each change to the social
 * platform provider. Progress can arrive as a float, an int or a single unique id. Each is
 * converted to a percentage of the description's ObjectiveCount, added to the running total, and
 * then reported. Once a report has finished and the total is at or above 100, AchievementCompleted
 * is raised with the achievement key. The progress queries convert the stored percentage back into
 * units of ObjectiveCount, and OnDelete drops the provider and all completion handlers.
 */
using System;
using Drasario.Common.Social;
using Drasario.Core;
using Drasario.Game.Objectives.Runtime;
using UnityEngine.SocialPlatforms;

namespace Drasario.Common.Objectives
{
    public class GameCenterAchievement : IObjective<GameCenterAchievementDescription>
    {
        private string _achievementKey = string.Empty;
        private double _objectiveCount;
        private double _currentProgressionPercentage;
        private ISocialPlatformProvider _currentPlatformProvider;

        private Action<string> _onAchievementCompletedEvent;
        /// <summary>
        /// Removing before adding means a handler subscribed twice is still held only once.
        /// </summary>
        public event Action<string> AchievementCompleted
        {
            add
            {
                _onAchievementCompletedEvent -= value;
                _onAchievementCompletedEvent += value;
            }
            remove
            {
                _onAchievementCompletedEvent -= value;
            }
        }

        /// <summary>
        /// The starting percentage is supplied by the caller, either the platform's
        /// percentCompleted or 0, and later progress is added on top of it.
        /// </summary>
        public GameCenterAchievement(GameCenterAchievementDescription description, double currentProgressionPercentage, ISocialPlatformProvider currentPlatformProvider) : base(description)
        {
            _achievementKey = description.id;
            _objectiveCount = description.ObjectiveCount;
            _currentProgressionPercentage = currentProgressionPercentage;
            _currentPlatformProvider = currentPlatformProvider;
        }

        protected override void OnDelete()
        {
            _currentPlatformProvider = null;
            _onAchievementCompletedEvent = null;
        }

        protected override void OnDisable()
        {
        }

        protected override void OnEnable()
        {
        }

        protected override void OnInitialize()
        {
        }

        public override void AddProgressionFloat(IBaseRuntimeObjectiveRequirement requirement, float progression)
        {
            var progressionPercentage = CalculateProgressionPercentage(progression);
            _currentProgressionPercentage += progressionPercentage;
            ReportProgression();
        }

        public override void AddProgressionInt(IBaseRuntimeObjectiveRequirement requirement, int progression)
        {
            var progressionPercentage = CalculateProgressionPercentage(progression);
            _currentProgressionPercentage += progressionPercentage;
            ReportProgression();
        }

        public override void AddProgressionUniqueId(IBaseRuntimeObjectiveRequirement requirement, UniqueId progression)
        {
            // Each unique id counts as one unit, whatever its value.
            var progressionPercentage = CalculateProgressionPercentage(1);
            _currentProgressionPercentage += progressionPercentage;
            ReportProgression();
        }

        public override bool TryRetrieveProgression(UniqueId requirementId, out double currentProgression)
        {
            // Gives the same value for any requirementId: with ObjectiveCount 20 and 25 percent
            // stored, this returns 25 / 100 * 20 = 5.
            currentProgression = (_currentProgressionPercentage / 100.0f) * _objectiveCount;
            return true;
        }

        public override bool TryRetrieveRequirementTarget(UniqueId requirementId, out long target)
        {
            target = (long)_objectiveCount;
            return true;
        }

        /// <summary>
        /// Because this is async void, callers of the AddProgression methods return before the
        /// report finishes. The completion check runs only after the provider's task completes, and
        /// it runs again on every later report while the total stays at or above 100.
        /// </summary>
        private async void ReportProgression()
        {
            await _currentPlatformProvider.ReportProgress(_achievementKey, _currentProgressionPercentage);

            if(_currentProgressionPercentage >= 100)
                _onAchievementCompletedEvent?.Invoke(_achievementKey);
        }

        private double CalculateProgressionPercentage(double progressionRaw)
        {
            // Converts raw units to percent: 5 units of an ObjectiveCount of 20 gives 5 / 20 * 100
            // = 25.
            return (progressionRaw / _objectiveCount) * 100.0f;
        }
    }
}

/*
 * Holds one achievement's parameters and the store service found at construction, and gives
 * derived agents one unlock path. A subclass watches game events and calls UnlockAchievement. That
 * method logs, asks the store service to unlock the parameter's achievement id asynchronously, and
 * only on success calls the OnAchievementUnlocked hook, where subclasses stop listening. Dispose
 * drops both references.
 */
namespace Drasario.GCU3.Achievements
{
    using System;
    using Drasario.Common;
    using Drasario.StoreAchievement;
    using Drasario.StoreCommon;

    /// <summary>
    /// Base class to create an achievement agent. Its role is to observe changes and determines if the achievement should be unlocked.
    /// </summary>
    internal abstract class IAchievementAgent : IDisposable
    {
        #region Private Fields

        private AchievementParameter _achievementParameter;
        private IAchievementStoreService _achievementStoreService;

        #endregion

        #region Properties

        protected IAchievementStoreService AchievementStoreService { get { return _achievementStoreService; } }

        #endregion

        #region Constructors

        internal IAchievementAgent(AchievementParameter achievementParameter)
        {
            _achievementParameter = achievementParameter;
            // The result of TryGetService is discarded. When no service is registered the field
            // stays null, and UnlockAchievement then logs an error instead of unlocking.
            _ = StoreSingleton.Instance.TryGetService(out _achievementStoreService);
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Being async void, this returns to the caller at the first await. OnAchievementUnlocked
        /// runs later, only after the store reports success.
        /// </summary>
        protected async void UnlockAchievement()
        {
            IDrasarioLogger.Log<GCU3AchievementLoggerTag>(GetType().Name, $"Unlocking {GetType().Name} ({_achievementParameter.AchievementId})");

            if (_achievementStoreService == null)
            {
                IDrasarioLogger.LogError<GCU3AchievementLoggerTag>(GetType().Name, $"Couldn't unlock this achievement {_achievementParameter.AchievementId}: there is no {nameof(IAchievementStoreService)}.");
                return;
            }

            // A false answer from the store ends here, so OnAchievementUnlocked is skipped and
            // subclasses keep their subscriptions.
            if (!await _achievementStoreService.UnlockAchievement(_achievementParameter.AchievementId))
            {
                IDrasarioLogger.LogError<GCU3AchievementLoggerTag>(GetType().Name, $"Failed to unlock achievement {this}.");
                return;
            }

            OnAchievementUnlocked();
        }

        /// <summary>
        /// Hook for subclasses to detach their event handlers once the unlock is confirmed.
        /// Overrides call the base first and then unregister.
        /// </summary>
        protected virtual void OnAchievementUnlocked()
        {
        }

        #endregion

        #region IDisposable

        public virtual void Dispose()
        {
            _achievementParameter = null;
            _achievementStoreService = null;
        }

        #endregion

        #region Object

        /// <summary>
        /// Reads _achievementParameter, which Dispose sets to null.
        /// </summary>
        public override string ToString() => $"Achievement Agent {GetType().Name} for {_achievementParameter.AchievementId}";

        #endregion
    }
}

/*
 * Unlocks an achievement when the free-play engine distance save data reports a distance for any
 * vehicle model that reaches the required kilometres. The constructor subscribes to the save
 * data's EngineDistanceUpdated event, and the subscription is removed on unlock or on Dispose.
 * Each event is checked on its own, so the reported distance alone must meet the target.
 */
using Drasario.Common;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Save;

namespace Drasario.GCU3.Achievements
{
    internal sealed class LoyalCarAchievement : IAchievementAgent
    {
        private LoyalCarAchievementParameters _loyalCarAchievementParameters;
        /// <summary>
        /// Kept so the same save data instance that was subscribed to can be unsubscribed later.
        /// </summary>
        private GCU3FreePlayEngineDistanceSaveData _freePlayEngineDistanceSaveData;
        
        internal LoyalCarAchievement(LoyalCarAchievementParameters loyalCarAchievementParameters) : base(loyalCarAchievementParameters)
        {
            _loyalCarAchievementParameters = loyalCarAchievementParameters;
            ListenSavedDistanceEvent();
        }

        /// <summary>
        /// Unsubscribing comes before the reference is cleared; the reverse order would leave the
        /// handler attached.
        /// </summary>
        public override void Dispose()
        {
            UnregisterSavedDistanceEvent();
            _loyalCarAchievementParameters = null;
            _freePlayEngineDistanceSaveData = null;
            base.Dispose();
        }
        
        protected override void OnAchievementUnlocked()
        {
            base.OnAchievementUnlocked();
            UnregisterSavedDistanceEvent();
        }

        private void ListenSavedDistanceEvent()
        {
            GCU3FreePlayEngineDistanceSaveModule gcu3FreePlayEngineDistanceSaveModule = GCU3SaveStrategy.Instance.GetModule<GCU3FreePlayEngineDistanceSaveModule>();
            _freePlayEngineDistanceSaveData = gcu3FreePlayEngineDistanceSaveModule.FreePlayEngineDistanceSaveData;
            _freePlayEngineDistanceSaveData.EngineDistanceUpdated += OnSavedEngineDistanceUpdated;
        }

        /// <summary>
        /// The null check covers a reference that has already been cleared.
        /// </summary>
        private void UnregisterSavedDistanceEvent()
        {
            if (_freePlayEngineDistanceSaveData != null)
            {
                _freePlayEngineDistanceSaveData.EngineDistanceUpdated -= OnSavedEngineDistanceUpdated;
            }
        }

        /// <summary>
        /// Example: the default 1000 km becomes 1,000,000 m; a reported 999,999.5 m does not
        /// unlock, and 1,000,000 m does.
        /// </summary>
        private void OnSavedEngineDistanceUpdated(Core.UniqueId modelUniqueId, float distanceInMeter)
        {
            float requiredDistanceInMeters = _loyalCarAchievementParameters.RequiredDistanceInKm * 1000.0f;
            IDrasarioLogger.LogDebug<GCU3AchievementLoggerTag.LoyalCarAchievementTag>(GetType().Name, 
                $"New distance of {distanceInMeter} saved for vehicle model with id {modelUniqueId}.\n"
                + $"Required distance to unlock the achievement : {requiredDistanceInMeters}");

            if (distanceInMeter >= requiredDistanceInMeters)
            {
                UnlockAchievement();
            }
        }
    }
}

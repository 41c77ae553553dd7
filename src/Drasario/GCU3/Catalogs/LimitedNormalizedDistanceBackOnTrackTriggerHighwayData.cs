using Drasario.GCU3.Dynamics;
using Drasario.Serialization;
using Unity.Entities;


namespace Drasario.GCU3.Catalogs
{
    /// <summary>
    /// A BackOnTrackHighway trigger that can only be triggered when user's offense happens between a minimum and maximum normalized distance to the player.
    /// </summary>
    public sealed class LimitedNormalizedDistanceBackOnTrackTriggerHighwayData : IBackOnTrackTriggerHighwayData
    {
        /// <summary>
        /// Minimum normalized distance that will trigger the back on track.
        /// </summary>
        public float MinimumNormalizedDistanceToTrigger => _minimumNormalizedDistanceToTrigger;

        /// <summary>
        /// Maximum normalized distance that will trigger the back on track.
        /// </summary>
        public float MaximumNormalizedDistanceToTrigger => _maximumNormalizedDistanceToTrigger;

        /// <summary>
        /// Offences below 5% of normalized distance do not trigger; keep minimum below maximum or
        /// the window is empty.
        /// </summary>
        [DtdSerializeField]
        private float _minimumNormalizedDistanceToTrigger = 0.05f;
        
        /// <summary>
        /// Offences above 95% do not trigger; together with the minimum, the default window is 0.05
        /// to 0.95.
        /// </summary>
        [DtdSerializeField]
        private float _maximumNormalizedDistanceToTrigger = 0.95f;

        /// <inheritdoc/>
        public void AddComponentData(EntityManager entityManager, Entity entity, Entity opponentEntity)
        {
            // The opponent entity is ignored; this trigger needs only its normalized range.
            var limitedNormalizedDistanceBackOnTrackTriggerHighway = new LimitedNormalizedDistanceBackOnTrackTriggerHighwayComponentData(this);
            entityManager.AddComponentData(entity, limitedNormalizedDistanceBackOnTrackTriggerHighway);
        }

        /// <inheritdoc/>
        public void ResetComponentData(EntityManager entityManager, Entity entity)
        {
            // Requires the component to be present, so AddComponentData must run first.
            var componentData = entityManager.GetComponentData<LimitedNormalizedDistanceBackOnTrackTriggerHighwayComponentData>(entity);
            // Resets through the returned copy without writing it back, so this relies on the
            // native field referring to shared state.
            componentData.NativeLimitedNormalizedDistanceBackOnTrackTriggerHighway.Reset();
        }

        /// <inheritdoc/>
        public void RemoveComponentData(EntityManager entityManager, Entity entity)
        {
            // Removes only this trigger's component; call after AddComponentData for the same
            // entity.
            entityManager.RemoveComponent<LimitedNormalizedDistanceBackOnTrackTriggerHighwayComponentData>(entity);
        }
    }
}

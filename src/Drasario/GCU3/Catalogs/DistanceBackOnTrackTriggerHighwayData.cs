using Drasario.GCU3.Dynamics;
using Drasario.Serialization;
using Unity.Entities;


namespace Drasario.GCU3.Catalogs
{
    /// <summary>
    /// A BackOnTrackTrigger based on distance between player.
    /// </summary>
    public sealed class DistanceBackOnTrackTriggerHighwayData : IBackOnTrackTriggerHighwayData
    {
        /// <summary>
        /// Maximum authorized time in air.
        /// </summary>
        public float MaxAirDuration => _maxAirDuration;
        
        /// <summary>
        /// Maximum authorized distance between the player and offender.
        /// </summary>
        public float MaxDistanceBetweenPlayers => _maxDistanceBetweenPlayers;
        
        /// <summary>
        /// Velocity of the player during back on track,
        /// </summary>
        public float BackOnTrackLongitudinalVelocityInKmph => _backOnTrackLongitudinalVelocityInKmph;

        /// <summary>
        /// Shares the default of 3 with the other air limits in this file set.
        /// </summary>
        [DtdSerializeField]
        private float _maxAirDuration = 3.0f;
        
        /// <summary>
        /// Default 106, in the same unit the component uses for player positions.
        /// </summary>
        [DtdSerializeField]
        private float _maxDistanceBetweenPlayers = 106.0f;
        
        /// <summary>
        /// Speed given to the player when put back on track, in km/h; default 130.
        /// </summary>
        [DtdSerializeField]
        private float _backOnTrackLongitudinalVelocityInKmph = 130.0f;
        
        /// <summary>
        /// Add the components to the entity.
        /// </summary>
        public void AddComponentData(EntityManager entityManager, Entity entity, Entity opponentEntity)
        {
            // Keeps the opponent entity so the component can measure distance to that player.
            var distanceBackOnTrackTriggerHighwayComponentData = new DistanceBackOnTrackTriggerHighwayComponentData(this, opponentEntity);
            entityManager.AddComponentData(entity, distanceBackOnTrackTriggerHighwayComponentData);
        }

        /// <summary>
        /// Reset the components of the entity.
        /// </summary>
        public void ResetComponentData(EntityManager entityManager, Entity entity)
        {
            // Requires the component to be present, so AddComponentData must run first.
            var componentData = entityManager.GetComponentData<DistanceBackOnTrackTriggerHighwayComponentData>(entity);
            // Resets state through the copy returned by GetComponentData without writing it back,
            // so this relies on NativeBackOnTrackTriggerHighway referring to shared state.
            componentData.NativeBackOnTrackTriggerHighway.Reset();
        }

        /// <summary>
        /// Remove components from the entity.
        /// </summary>
        public void RemoveComponentData(EntityManager entityManager, Entity entity)
        {
            entityManager.RemoveComponent<DistanceBackOnTrackTriggerHighwayComponentData>(entity);
        }
    }
}

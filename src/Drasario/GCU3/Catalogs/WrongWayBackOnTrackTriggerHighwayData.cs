using Drasario.GCU3.Dynamics;
using Drasario.Serialization;
using Unity.Entities;


namespace Drasario.GCU3.Catalogs
{
    /// <summary>
    /// A BackOnTrackTrigger based on wrong turn.
    /// </summary>
    public sealed class WrongWayBackOnTrackTriggerHighwayData : IBackOnTrackTriggerHighwayData
    {
        /// <summary>
        /// Maximum authorized time in air.
        /// </summary>
        public float MaxAirDuration => _maxAirDuration;
        
        /// <summary>
        /// Angle with the closest navigation node that will be considered as a bad turn.
        /// </summary>
        public float MinAngleInDegWithRacingLineToBeWrongTurn => _minAngleInDegWithRacingLineToBeWrongTurn;
        
        /// <summary>
        /// Maximum duration during which the player is wrong turn.
        /// </summary>
        public float MaxWrongTurnDuration => _maxWrongTurnDuration;
        
        /// <summary>
        /// Maximum speed below which the player is hindering the race.
        /// </summary>
        public float MaxVelocityInKmphToBeTooSlow => _maxVelocityInKmphToBeTooSlow;
        
        /// <summary>
        /// Maximum duration during which the player moves slowly.
        /// </summary>
        public float MaxTooSlowDuration => _maxTooSlowDuration;
        
        /// <summary>
        /// Velocity of the player during back on track,
        /// </summary>
        public float BackOnTrackLongitudinalVelocityInKmph => _backOnTrackLongitudinalVelocityInKmph;

        /// <summary>
        /// Air limit, default 3, independent of the wrong-way and slow timers.
        /// </summary>
        [DtdSerializeField]
        private float _maxAirDuration = 3.0f;
        
        /// <summary>
        /// A heading 60 degrees or more off the racing line counts as going the wrong way.
        /// </summary>
        [DtdSerializeField]
        private float _minAngleInDegWithRacingLineToBeWrongTurn = 60.0f;
        
        /// <summary>
        /// Wrong-way time allowed before triggering; default 3.
        /// </summary>
        [DtdSerializeField]
        private float _maxWrongTurnDuration = 3.0f;

        /// <summary>
        /// Below 30 km/h the player counts as too slow.
        /// </summary>
        [DtdSerializeField]
        private float _maxVelocityInKmphToBeTooSlow = 30.0f;
        
        /// <summary>
        /// Time allowed under the slow threshold before triggering; default 3.
        /// </summary>
        [DtdSerializeField]
        private float _maxTooSlowDuration = 3.0f;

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
            // The opponent entity is ignored; this trigger checks only the player's own heading
            // and speed.
            var wrongWayBackOnTrackTriggerHighwayComponentData = new WrongWayBackOnTrackTriggerHighwayComponentData(this);
            entityManager.AddComponentData(entity, wrongWayBackOnTrackTriggerHighwayComponentData);
        }

        /// <summary>
        /// Reset the components of the entity.
        /// </summary>
        public void ResetComponentData(EntityManager entityManager, Entity entity)
        {
            // Requires the component to be present, so AddComponentData must run first.
            var componentData = entityManager.GetComponentData<WrongWayBackOnTrackTriggerHighwayComponentData>(entity);
            // Resets through the returned copy without writing it back, so this relies on the
            // native field referring to shared state.
            componentData.NativeBackOnTrackTriggerHighway.Reset();
        }

        /// <summary>
        /// Remove components from the entity.
        /// </summary>
        public void RemoveComponentData(EntityManager entityManager, Entity entity)
        {
            // Removes only this trigger's component; call after AddComponentData for the same
            // entity.
            entityManager.RemoveComponent<WrongWayBackOnTrackTriggerHighwayComponentData>(entity);
        }
    }
}

/*
 * Asset holding collision particle thresholds, the playback speed range and the transition
 * duration, exposed read-only; VehicleFx copies them in OverrideSettings when RaceFxManager
 * returns one, and the defaults here equal VehicleFx's own.
 */
using UnityEngine;

namespace Drasario.Racing.Actor.VehicleActor
{
    public class VehicleFxSettings : ScriptableObject
    {
        #region Properties
        public float CollisionMinNormalVelocity => _collisionMinNormalVelocity;
        public float CollisionMinTangentialVelocity => _collisionMinTangentialVelocity;
        public float CollisionMaxTangentialVelocity => _collisionMaxTangentialVelocity;
        public float CollisionParticlesMinPlaybackSpeed => _collisionParticlesMinPlaybackSpeed;
        public float CollisionParticlesMaxPlaybackSpeed => _collisionParticlesMaxPlaybackSpeed;

        public float TransitionDuration => _transitionDuration;
        #endregion Properties

        #region Fields

        /// <summary>
        /// A contact slower than this in normal and than the tangential minimum stops the collision
        /// particles.
        /// </summary>
        [SerializeField, Tooltip("in Kmph")]
        private float _collisionMinNormalVelocity = 15f;//in Km/h

        [SerializeField, Tooltip("in Kmph")]
        private float _collisionMinTangentialVelocity = 15f;//in Km/h

        /// <summary>
        /// Tangential speeds above this all map to the maximum end of the playback speed range.
        /// </summary>
        [SerializeField, Tooltip("in Kmph")]
        private float _collisionMaxTangentialVelocity = 30f;//in Km/h

        /// <summary>
        /// Multiplier bounds written to the particle system's simulation speed.
        /// </summary>
        [SerializeField]
        private float _collisionParticlesMinPlaybackSpeed = 0.7f;

        [SerializeField]
        private float _collisionParticlesMaxPlaybackSpeed = 1.3f;

        /// <summary>
        /// Handed to the wheel dirtiness object when VehicleFx creates it.
        /// </summary>
        [SerializeField]
        private float _transitionDuration = 1.0f;

        #endregion Fields
    }

}

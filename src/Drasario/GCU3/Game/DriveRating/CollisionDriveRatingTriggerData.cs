/*
 * Serialized filters for the collision trigger: the collision type that counts, which surfaces
 * count, the minimum normal and tangential speeds, and the cooldown between counted hits.
 */
using Drasario.Core;
using Drasario.Physics.Dynamics;
using UnityEngine;

namespace Drasario.GCU3.Game.DriveRating
{
    public sealed class CollisionDriveRatingTriggerData : IDriveRatingTriggerData
    {
        #region FIELDS

        [SerializeField, Header("Collision")]
        private CollisionType _collisionType;
        [SerializeField]
        private float _collisionCooldown = 1.06f;
        [SerializeField]
        private Speed _minNormalVelocity;
        [SerializeField]
        private Speed _minTangentialVelocity;

        [SerializeField]
        private bool _collideWithVehicles = true;
        [SerializeField]
        private bool _collideWithGround = false;
        [SerializeField]
        private bool _collideWithWalls = true;

        #endregion

        #region PROPERTIES
        public CollisionType CollisionType => _collisionType;
        /// <summary>
        /// Speed values are converted with ToKmh so they compare directly with the km/h velocities
        /// carried by the collision event.
        /// </summary>
        public float MinNormalVelocity => _minNormalVelocity.ToKmh();
        public float MinTangentialVelocity => _minTangentialVelocity.ToKmh();

        public float CollisionCooldown => _collisionCooldown;

        public bool CollideWithVehicles => _collideWithVehicles;
        public bool CollideWithGround => _collideWithGround;
        public bool CollideWithWalls => _collideWithWalls;
        #endregion
    }
}

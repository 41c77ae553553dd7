/*
 * Marks the trigger's conditions as met when the vehicle's car dynamics report a collision that
 * passes the filters in the trigger's data. The collision handler, run from the dynamics event,
 * checks a cooldown, the collision type, what was hit and two velocity minimums, then sets a
 * one-shot flag and restarts the cooldown. Each update counts the cooldown down, and
 * AreConditionsMet reports and clears the flag.
 */
using Drasario.Core.Localization;
using Drasario.DOTS;
using Drasario.GCU3.Factory;
using Drasario.Physics.Dynamics;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Vehicle;
using UnityEngine;

namespace Drasario.GCU3.Game.DriveRating
{
    [RegisterDriveRatingTrigger(typeof(CollisionDriveRatingTriggerSettings), typeof(CollisionDriveRatingTrigger))]
    public sealed class CollisionDriveRatingTrigger : IDriveRatingTrigger<CollisionDriveRatingTriggerSettings, CollisionDriveRatingTriggerData>
    {
        #region FIELDS

        private CarDynamics _dynamics;
        private bool _hasCollidedThisFrame;
        /// <summary>
        /// Countdown in deltaTime units; while above 0, further collisions are ignored.
        /// </summary>
        private float _cooldown;

        #endregion

        #region CONSTRUCTORS

        public CollisionDriveRatingTrigger(
            CollisionDriveRatingTriggerSettings settings,
            CollisionDriveRatingTriggerData data,
            IVehicleActor actor,
            DriveRatingActorModule owner)
            : base(settings, data, actor, owner)
        { }

        #endregion

        #region API

        public override void Dispose()
        {
            if (_dynamics != null)
            {
                _dynamics.CollisionEventHandler -= HandleCollisionEventHandler;
                _dynamics = null;
            }

            base.Dispose();
        }

        public override void Initialize()
        {
            base.Initialize();

            if (Actor.DynamicsModule != null)
            {
                // Only CarDynamics raises the collision event used here; with any other dynamics
                // type nothing subscribes and the flag is never set.
                _dynamics = Actor.DynamicsModule.Dynamics as CarDynamics;
                if (_dynamics != null)
                {
                    _dynamics.CollisionEventHandler += HandleCollisionEventHandler;
                }
            }
        }

        #endregion

        #region PRIVATE

        protected override bool AreConditionsMet()
        {
            if (_hasCollidedThisFrame)
            {
                _hasCollidedThisFrame = false;
                return true;
            }

            return false;
        }

        public override bool TryUpdateTrigger(float deltaTime, out float points, int modifier = 0)
        {
            if (_cooldown > 0)
            {
                // Example: a cooldown of 1.06 with 0.5-second frames reads 0.56, then 0.06, then
                // clamps to 0 instead of going negative.
                _cooldown -= deltaTime;
                _cooldown = Mathf.Max(_cooldown, 0);
            }

            return base.TryUpdateTrigger(deltaTime, out points, modifier);
        }

        private void HandleCollisionEventHandler(CollisionEventArgs collisionEventArgs)
        {
            if (_cooldown > 0)
            {
                return;
            }

            // Collision type filter
            if (collisionEventArgs.CollisionType != Data.CollisionType)
            {
                return;
            }

            // Collider filter
            bool isValid = false;
            // Vehicle contact is also recognized through the other entity, when the dynamics
            // singleton maps it to a registered dynamics.
            bool collidedWithVehicle = collisionEventArgs.IsCollidingDynamics || Drasario.Vehicle.DynamicsSingleton.Instance.GetDynamicsByEntity(collisionEventArgs.OtherEntity) != null;
            // Categories are OR-ed: a hit qualifies if any enabled category matches, so a wall hit
            // passes with walls enabled even when vehicles are disabled.
            isValid |= collidedWithVehicle && Data.CollideWithVehicles;
            isValid |= collisionEventArgs.IsCollidingGround && Data.CollideWithGround;
            isValid |= collisionEventArgs.IsCollidingWall && Data.CollideWithWalls;

            if (!isValid)
            {
                return;
            }

            // Velocity Restriction
            isValid &= collisionEventArgs.NormalVelocityInKmph >= Data.MinNormalVelocity;
            isValid &= collisionEventArgs.TangentialVelocityInKmph >= Data.MinTangentialVelocity;

            // Both velocity minimums must hold, in km/h: a hit at 30 normal and 5 tangential fails
            // a 10 km/h tangential minimum.
            if (!isValid)
            {
                return;
            }

            // One flag per update no matter how many qualifying hits arrive, and the cooldown then
            // blocks later hits for CollisionCooldown.
            _hasCollidedThisFrame = true;
            _cooldown = Data.CollisionCooldown;
        }

        #endregion
    }
}

/*
 * Runs a per-vehicle back-on-track state machine. A caller sets IsBackOnTrackRequired along with
 * the target position, rotation and longitudinal speed, and each Update advances the timed
 * NativeContext through ContextUpdateHelper. While the context is Activated, the vehicle is
 * teleported, its dynamics are seeded with the requested speed, a racing-line route change is
 * forced and the configured collision tags are rejected. During Deactivation only the collision
 * rejection continues. Init loads the timings and tag mask, and Reset returns the context to
 * Disabled.
 */
using Drasario.Physics.DOTS;
using Drasario.RacingLine.DOTS;
using Drasario.Vehicle;
using Drasario.Vehicle.DOTS;
using Drasario.Common;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Transforms;

namespace Drasario.GCU3.Dynamics
{
    public struct NativeBackOnTrackExecutionContext
    {
        public NativeContext NativeContext;
        /// <summary>
        /// Collision tag bits, read once in Init from the singleton asset and OR-ed into the reject
        /// filter while the context is Activated or in Deactivation.
        /// </summary>
        public uint DisableCollisionsOnActiveMask;

        /// <summary>
        /// One-shot request that each Update clears whenever dynamics can update, so it must be set
        /// again before every frame meant to start a reset. It only has an effect while the state
        /// is Disabled.
        /// </summary>
        public bool IsBackOnTrackRequired;
        public float BackOnTrackLongitudinalVelocity;
        public float3 BackOnTrackPosition;
        public quaternion BackOnTrackRotation;

        internal void Init(BackOnTrackExecutionContextData backOnTrackExecutionContextData)
        {
            NativeContext = new NativeContext(backOnTrackExecutionContextData.ActivationTime, backOnTrackExecutionContextData.DeactivationTime);
            DisableCollisionsOnActiveMask = SingletonScriptableObject<BackOnTrackCollisionFilterSingleton>.Instance.DeactivateCollisionOnBackOnTrackTags.Value;
        }

        public void Reset()
        {
            ContextUpdateHelper.TrySetState(ref NativeContext, ContextState.Disabled);
            IsBackOnTrackRequired = false;
        }

        internal void Update(ref NativeCarDynamics nativeCarDynamics, ref NativeVehicleDynamics nativeVehicleDynamics,
            ref CollisionsRejectionFilterComponentData collisionsRejectionFilterComponentData, ref LocalToWorld localToWorld, ref LocalTransform localTransform, ref PhysicsVelocity physicsVelocity, ref RacingLineRouteStatus racingLineRouteStatus, float deltaTime, PhysicsWorld physicsWorld)
        {
            // When dynamics cannot update, neither the timer nor any transition advances, and a
            // pending request stays set for a later frame.
            if (nativeVehicleDynamics.CanUpdateCarDynamics())
            {
                ContextUpdateHelper.UpdateState(ref NativeContext, deltaTime);
                // The switch reads the state before this call's transitions, so a state set below
                // is handled by the switch of a later Update at the earliest.
                switch (NativeContext.State)
                {
                    case ContextState.Activated:

                        SetVehicleOnBackOnTrack(ref nativeVehicleDynamics, ref localToWorld, ref localTransform, ref physicsVelocity);
                        SetVehicleDynamics(ref nativeCarDynamics, ref nativeVehicleDynamics, deltaTime, physicsWorld);
                        DisableCollisions(ref collisionsRejectionFilterComponentData);
                        racingLineRouteStatus.ForceRouteChange = true;
                        break;
                    case ContextState.Deactivation:
                        DisableCollisions(ref collisionsRejectionFilterComponentData);
                        break;
                    case ContextState.Disabled:
                        break;
                }

                // Requests made while a reset is already running are dropped because activation
                // starts only from Disabled. A positive activation time passes through the
                // Activation state first.
                if (IsActivatable())
                {
                    if (NativeContext.ActivationTime > 0.0f)
                    {
                        ContextUpdateHelper.TrySetState(ref NativeContext, ContextState.Activation);
                    }
                    else
                    {
                        ContextUpdateHelper.TrySetState(ref NativeContext, ContextState.Activated);
                    }
                }
                else if (IsDeactivatable())
                {
                    // With a zero deactivation time the context drops straight to DEACTIVATED.
                    if (NativeContext.DeactivationTime > 0.0f)
                    {
                        ContextUpdateHelper.TrySetState(ref NativeContext, ContextState.Deactivation);
                    }
                    else
                    {
                        ContextUpdateHelper.TrySetState(ref NativeContext, ContextState.Disabled);
                    }
                }

                IsBackOnTrackRequired = false;
            }
        }

        private bool IsActivatable()
        {
            return IsBackOnTrackRequired && NativeContext.State == ContextState.Disabled;
        }

        /// <summary>
        /// Checked in the same Update that ran the Activated case, so the teleport runs once per
        /// reset before the context moves toward Disabled.
        /// </summary>
        private bool IsDeactivatable()
        {
            return NativeContext.State == ContextState.Activated;
        }

        private void SetVehicleOnBackOnTrack(ref NativeVehicleDynamics nativeVehicleDynamics, ref LocalToWorld localToWorld, ref LocalTransform localTransform, ref PhysicsVelocity physicsVelocity)
        {
            nativeVehicleDynamics.Position = BackOnTrackPosition;
            nativeVehicleDynamics.Rotation = BackOnTrackRotation;
            // The speed is applied along the rotation's forward (+Z) axis, so a speed of 10 with
            // identity rotation gives (0, 0, 10). Spin is cleared so the car does not keep
            // turning.
            nativeVehicleDynamics.Velocity = BackOnTrackLongitudinalVelocity * math.forward(BackOnTrackRotation);
            nativeVehicleDynamics.AngularVelocity = float3.zero;

            // The ECS transform and physics velocity are overwritten from the dynamics state,
            // keeping the existing scale, so every representation agrees after the teleport.
            localToWorld.Value = nativeVehicleDynamics.LocalToWorld;
            localTransform = new LocalTransform()
            {
                Position = BackOnTrackPosition,
                Rotation = BackOnTrackRotation,
                Scale = localTransform.Scale
            };

            physicsVelocity.Linear = nativeVehicleDynamics.Velocity;
            physicsVelocity.Angular = nativeVehicleDynamics.AngularVelocity;
        }

        private void SetVehicleDynamics(ref NativeCarDynamics nativeCarDynamics, ref NativeVehicleDynamics nativeVehicleDynamics, float deltaTime, PhysicsWorld physicsWorld)
        {
            nativeCarDynamics.InitializeLongitudinalVelocity(ref nativeVehicleDynamics, BackOnTrackLongitudinalVelocity, deltaTime, physicsWorld);
        }

        private void DisableCollisions(ref CollisionsRejectionFilterComponentData collisionsRejectionFilterComponentData)
        {
            // The OR adds these tags without clearing any already requested, and it is reapplied
            // on every Update in Activated or Deactivation.
            collisionsRejectionFilterComponentData.CollisionFilterToRejectNext |= DisableCollisionsOnActiveMask;
        }
    }
}

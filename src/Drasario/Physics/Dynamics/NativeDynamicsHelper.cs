/*
 * Stateless helpers for NativeDynamics rigid-body math. They turn an impulse at an anchor into
 * linear and angular velocity changes, using the inverse mass and a diagonal inverse inertia
 * applied in the frame of localToWorld. They also accumulate impulses, sample point velocities,
 * integrate the pose over a time step and set up ground clearance. TrySetControlFromLocalTransform
 * switches an entity between simulated and transform-driven modes: it saves and neutralizes
 * PhysicsMass, PhysicsGravityFactor and PhysicsGraphicalSmoothing, then later restores them from
 * ControlFromLocalTransformComponentData. Methods taking ref NativeDynamics change the caller's
 * struct in place.
 */
using System.Runtime.CompilerServices;
using Drasario.Common;
using Drasario.DOTS;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Physics.GraphicsIntegration;

namespace Drasario.Physics.Dynamics
{
    public static class NativeDynamicsHelper
    {
        /// <summary>
        /// Uses the same point and direction for applying the impulse and for measuring the
        /// response, which gives the velocity change along a direction per unit impulse at that
        /// point.
        /// </summary>
        public static float GetImpulseToVelocityCoefficient(float4x4 localToWorld, float3 anchor, float3 vector,
            float invMass, float3 invInertiaTensor)
        {
            return GetImpulseToVelocityCoefficient(localToWorld, anchor, vector, anchor, vector, invMass,
                invInertiaTensor);
        }

        /// <summary>
        /// Projects the velocity change at velocityOffsetAnchor onto velocityOffsetVector. For
        /// example, with an identity matrix, zero anchors, vector (1,0,0) and invMass 0.5, the
        /// torque is zero, the offset is (0.5,0,0) and the result is 0.5.
        /// </summary>
        public static float GetImpulseToVelocityCoefficient(float4x4 localToWorld, float3 impulseAnchor,
            float3 impulseVector, float3 velocityOffsetAnchor, float3 velocityOffsetVector, float invMass,
            float3 invInertiaTensor)
        {
            float3 velocityOffset = default;
            float3 angularVelocityOffset = default;

            GetVelocityOffset(localToWorld, impulseAnchor, impulseVector, velocityOffsetAnchor, invMass,
                invInertiaTensor, ref velocityOffset,
                ref angularVelocityOffset);

            float coefficient = math.dot(velocityOffset, velocityOffsetVector);

            return coefficient;
        }

        /// <summary>
        /// The impulse anchor feeds the torque, and the velocity anchor is where the response is
        /// sampled. Both anchors go into cross products as they are, with no rotation by
        /// localToWorld.
        /// </summary>
        public static void GetVelocityOffset(float4x4 localToWorld, float3 impulseAnchorIn, float3 impulseIn,
            float3 velocityOffsetAnchorIn, float invMass, float3 invInertiaTensor,
            ref float3 velocityOffsetOut, ref float3 angularVelocityOffsetOut)
        {
            float3 angularImpulse = math.cross(impulseAnchorIn, impulseIn);
            angularVelocityOffsetOut = GetAngularVelocityOffset(localToWorld, angularImpulse, invInertiaTensor);
            velocityOffsetOut = GetVelocityOffsetAtPosition(invMass, impulseIn, velocityOffsetAnchorIn,
                angularVelocityOffsetOut);
        }

        /// <summary>
        /// Rotates the angular impulse into the local frame, scales each axis by the diagonal
        /// inverse inertia and rotates the result back. For example, a local impulse of (1,0,0)
        /// with invInertiaTensor (2,1,1) becomes (2,0,0) before rotating back.
        /// </summary>
        public static float3 GetAngularVelocityOffset(float4x4 localToWorld, float3 angularImpulse,
            float3 invInertiaTensor)
        {
            float3 localAngularImpulse = GetLocalVector(localToWorld, angularImpulse);

            localAngularImpulse.x *= invInertiaTensor.x;
            localAngularImpulse.y *= invInertiaTensor.y;
            localAngularImpulse.z *= invInertiaTensor.z;

            float3 angularVelocityOffset = GetVector(localToWorld, localAngularImpulse);

            return angularVelocityOffset;
        }

        /// <summary>
        /// Linear change plus the rotational change at the anchor, which is ω×r.
        /// </summary>
        public static float3 GetVelocityOffsetAtPosition(float invMass, float3 impulse, float3 velocityOffsetAnchor,
            float3 angularVelocityOffset)
        {
            return GetVelocityOffset(invMass, impulse) + math.cross(angularVelocityOffset, velocityOffsetAnchor);
        }

        public static float3 GetVelocityOffset(float invMass, float3 impulse)
        {
            return invMass * impulse;
        }

        public static float3 GetLocalVector(float4x4 localToWorld, float3 worldVector)
        {
            // fastinverse assumes localToWorld is a rigid transform with no scale or shear;
            // otherwise the local vector is wrong.
            return math.rotate(math.fastinverse(localToWorld), worldVector);
        }

        public static float3 GetVector(float4x4 localToWorld, float3 localVector)
        {
            // Only the rotation part is applied, so translation does not affect direction vectors.
            return math.rotate(localToWorld, localVector);
        }

        /// <summary>
        /// Adds the impulse that would produce this velocity change for the blob's mass. For
        /// example, a mass of 2 and a velocity of (1,0,0) add (2,0,0).
        /// </summary>
        public static void AddImpulseFromVelocity(ref NativeDynamics nativeDynamics,
            BlobAssetReference<DynamicsDataBlob> dynamicsDataBlobReference, float3 velocity)
        {
            nativeDynamics.Impulse += dynamicsDataBlobReference.Value.Mass * velocity;
        }

        public static void AddImpulseAtAnchor(ref NativeDynamics nativeDynamics, float3 impulse, float3 anchor,
            out float3 angularImpulse)
        {
            //ApplyImpulse
            nativeDynamics.Impulse += impulse;
            // The torque is returned as well as accumulated, so callers can reuse it without
            // recomputing the cross product.
            angularImpulse = math.cross(anchor, impulse);
            nativeDynamics.AngularImpulse += angularImpulse;
        }

        public static float3 GetVelocityAtAnchor(float3 velocity, float3 angularVelocity, float3 anchor)
        {
            return velocity + math.cross(angularVelocity, anchor);
        }

        public static float3 GetVelocityAtLocalAnchor(float4x4 localToWorld, float3 velocity, float3 angularVelocity,
            float3 localAnchor)
        {
            // Unlike GetVelocityAtAnchor, the anchor here is first rotated from local to world
            // orientation.
            return GetVelocityAtAnchor(velocity, angularVelocity, GetVector(localToWorld, localAnchor));
        }

        public static void InitGround(ref NativeDynamics nativeDynamics, Plane ground)
        {
            nativeDynamics.Ground = ground;
            // Clearance is the signed distance of the current position to the plane, and it
            // becomes the reference value.
            nativeDynamics.GroundClearanceDefault = ground.SignedDistanceToPoint(nativeDynamics.Position);
            // Starts the live clearance equal to the default, so the difference between them is
            // zero right after initialization.
            nativeDynamics.GroundClearance = nativeDynamics.GroundClearanceDefault;
        }

        public static void PostSetMotion(ref NativeDynamics nativeDynamics,
            in BlobAssetReference<DynamicsDataBlob> dynamicsDataBlobReference)
        {
            nativeDynamics.UpdateMovingFlags(dynamicsDataBlobReference);
        }

        /// <summary>
        /// deltaTime must be non-zero. With zero, 1f/deltaTime is infinite, and every component
        /// becomes infinite or NaN.
        /// </summary>
        public static float3 ComputeVelocity(float3 previousPosition, float3 currentPosition, float deltaTime)
        {
            float3 velocity = (1f / deltaTime) * (currentPosition - previousPosition);
            return velocity;
        }

        /// <summary>
        /// Explicit Euler step: the position advances by velocity times deltaTime, the rotation by
        /// angular velocity over deltaTime, and both are stored through SetLocalToWorld. For
        /// example, velocity (2,0,0) over 0.5 moves the body by (1,0,0).
        /// </summary>
        public static void ApplyMotion(ref NativeDynamics nativeDynamics, float deltaTime)
        {
            float3 position = nativeDynamics.Position + nativeDynamics.Velocity * deltaTime;
            quaternion rotation =
                MathUtils.Rotate(nativeDynamics.Rotation, nativeDynamics.AngularVelocity, deltaTime);

            float4x4 localToWorld = new float4x4(rotation, position);
            nativeDynamics.SetLocalToWorld(localToWorld);
        }

        /// <summary>
        /// Requires ControlFromLocalTransformComponentData to be present as an enableable
        /// component. It returns false and changes nothing if the requested mode is already active.
        /// </summary>
        public static bool TrySetControlFromLocalTransform(ref NativeDynamics nativeDynamics,
            EntityManager entityManager, bool localTransformControlsDynamics)
        {
            if (localTransformControlsDynamics)
            {
                if (entityManager.IsComponentEnabled<ControlFromLocalTransformComponentData>(
                        nativeDynamics.EntityECS))
                {
                    IDrasarioLogger.LogError<PhysicsRuntimeTags.DynamicsLoggerTag>(
                        "Could not add ControlFromLocalTransformComponentData to entity " +
                        nativeDynamics.EntityECS);
                    return false;
                }
                
                nativeDynamics.DontApplyGraphicalSmoothing = true;
                nativeDynamics.DontApplyGravity = true;

                PhysicsMass physicsMass =
                    entityManager.GetComponentData<PhysicsMass>(nativeDynamics.EntityECS);

                var controlFromLocalTransformComponentData = new ControlFromLocalTransformComponentData();
                // Init receives the mass before it is zeroed below; the disabling branch later
                // writes back SavedPhysicsMass.
                controlFromLocalTransformComponentData.Init(physicsMass);

                // Zero inverse mass and inertia make the physics body treat the entity as
                // infinitely heavy, so impulses no longer move it.
                physicsMass.InverseMass = 0;
                physicsMass.InverseInertia = float3.zero;
                entityManager.SetComponentData(nativeDynamics.EntityECS, physicsMass);

                // Records whether the gravity factor existed, so that restoring can either write
                // the saved value back or remove the component this branch adds.
                controlFromLocalTransformComponentData.HasSavedPhysicsGravityFactor =
                    entityManager.HasComponent<PhysicsGravityFactor>(nativeDynamics.EntityECS);
                if (controlFromLocalTransformComponentData.HasSavedPhysicsGravityFactor)
                {
                    controlFromLocalTransformComponentData.SavedPhysicsGravityFactor =
                        entityManager.GetComponentData<PhysicsGravityFactor>(nativeDynamics.EntityECS);
                    entityManager.SetComponentData(nativeDynamics.EntityECS,
                        new PhysicsGravityFactor() { Value = 0 });
                }
                else
                {
                    entityManager.AddComponentData(nativeDynamics.EntityECS,
                        new PhysicsGravityFactor() { Value = 0 });
                }

                // Smoothing is removed rather than zeroed; the flag tells the restore branch to
                // add it back.
                controlFromLocalTransformComponentData.HasSavedPhysicsGraphicalSmoothing =
                    entityManager.HasComponent<PhysicsGraphicalSmoothing>(nativeDynamics.EntityECS);
                if (controlFromLocalTransformComponentData.HasSavedPhysicsGraphicalSmoothing)
                {
                    entityManager.RemoveComponent<PhysicsGraphicalSmoothing>(nativeDynamics.EntityECS);
                }

                // The data is written before the component is enabled, so the enabled state never
                // comes with unsaved values.
                entityManager.SetComponentData(nativeDynamics.EntityECS,
                    controlFromLocalTransformComponentData);
                entityManager.SetComponentEnabled<ControlFromLocalTransformComponentData>(
                    nativeDynamics.EntityECS, true);

                return true;
            }
            else
            {
                if (!entityManager.IsComponentEnabled<ControlFromLocalTransformComponentData>(
                        nativeDynamics.EntityECS))
                {
                    IDrasarioLogger.LogError<PhysicsRuntimeTags.DynamicsLoggerTag>(
                        "Could not remove LocalTransformControlsTag from entity " +
                        nativeDynamics.EntityECS);
                    return false;
                }
                
                // Read before any structural change below; the saved values are used to undo
                // exactly what the enabling branch changed.
                var controlFromLocalTransformComponentData = entityManager.GetComponentData<ControlFromLocalTransformComponentData>(nativeDynamics.EntityECS);

                nativeDynamics.DontApplyGraphicalSmoothing = false;
                nativeDynamics.DontApplyGravity = false;

                entityManager.SetComponentData(nativeDynamics.EntityECS,
                    controlFromLocalTransformComponentData.SavedPhysicsMass);

                if (controlFromLocalTransformComponentData.HasSavedPhysicsGravityFactor)
                {
                    entityManager.SetComponentData(nativeDynamics.EntityECS,
                        controlFromLocalTransformComponentData.SavedPhysicsGravityFactor);
                }
                else
                {
                    entityManager.RemoveComponent<PhysicsGravityFactor>(nativeDynamics.EntityECS);
                }

                if (controlFromLocalTransformComponentData.HasSavedPhysicsGraphicalSmoothing)
                {
                    // The smoothing component is added back with default values.
                    entityManager.AddComponent<PhysicsGraphicalSmoothing>(nativeDynamics.EntityECS);
                }

                entityManager.SetComponentEnabled<ControlFromLocalTransformComponentData>(
                    nativeDynamics.EntityECS, false);

                return true;
            }
        }

        /// <summary>
        /// True only once more than one frame has passed since the last clear. For example,
        /// FrameCount 5 with FrameCountAtClear 3 gives 2, which is true, while FrameCountAtClear 4
        /// gives false.
        /// </summary>
        public static bool CanUpdateDifferentialCalculations(in NativeDynamics nativeDynamics)
        {
            return nativeDynamics.FrameCount - nativeDynamics.FrameCountAtClear > 1;
        }
    }
}

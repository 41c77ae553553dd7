/*
 * Captures a read-only snapshot of one body's dynamics state, either copied from its ECS
 * components or from loose values, so it can be exported without holding the live components.
 * Either constructor fills every field once, and the collider bounds are computed at that moment.
 * The two helpers then express world-space vectors in the body's local frame using the stored
 * WorldToLocal matrix.
 */
using Unity.Mathematics;
using Unity.Entities;
using Unity.Physics;
using System.Numerics;
using Drasario.Common;
using Unity.Transforms;
using Drasario.Physics.Dynamics;

namespace Drasario.Physics.Dynamics
{
    /// <summary>
    /// Read-only snapshot of dynamics state for export
    /// </summary>
    public readonly struct DynamicsExportInfos
    {
        /// <summary>
        /// Only its rotation part is used by GetLocalVector; math.rotate on a float4x4 ignores the
        /// translation column.
        /// </summary>
        public readonly float4x4 WorldToLocal;
        public readonly float3 Position;
        public readonly quaternion Rotation;
        public readonly float3 LinearVelocity;
        public readonly float3 AngularVelocity;
        public readonly BitArray Flags;
        public readonly int FrameCount;
        public readonly float ElapsedTime;
        /// <summary>
        /// Stored already derived; this struct never recomputes it from the other fields.
        /// </summary>
        public readonly float MaxVelocityScaled;
        public readonly float3 GroundNormal;
        public readonly float3 Gravity;
        public readonly float SlipAngle;
        public readonly Aabb ColliderAabb;
        public readonly float3 LinearAcceleration;
        public readonly float3 LinearAccelerationSmoothed;
        public readonly float DistanceTraveled;

        /// <summary>
        /// Pose, velocities, flags and timing come from NativeDynamics, while the acceleration and
        /// distance values come from NativeDynamicsInfos; all inputs are passed by readonly
        /// reference.
        /// </summary>
        public DynamicsExportInfos(in DynamicsComponentData dynamicsComponentData, in PhysicsCollider physicsCollider, in DynamicsDataBlobContainer dynamicsDataBlobContainer, in DynamicsInfosComponentData dynamicsInfosComponentData)
        {
            WorldToLocal = dynamicsComponentData.NativeDynamics.WorldToLocal;
            Position = dynamicsComponentData.NativeDynamics.Position;
            Rotation = dynamicsComponentData.NativeDynamics.Rotation;
            LinearVelocity = dynamicsComponentData.NativeDynamics.Velocity;
            AngularVelocity = dynamicsComponentData.NativeDynamics.AngularVelocity;
            Flags = new BitArray { Data = dynamicsComponentData.NativeDynamics.FlagsData };
            FrameCount = dynamicsComponentData.NativeDynamics.FrameCount;
            ElapsedTime = dynamicsComponentData.NativeDynamics.ElapsedTime;
            // Derived from the blob's MaxHorizontalSpeed at construction time, so later blob or
            // state changes are not reflected in the snapshot.
            MaxVelocityScaled = dynamicsComponentData.NativeDynamics.ComputeMaxHorizontalSpeedScaled(dynamicsDataBlobContainer.BlobReference.Value.MaxHorizontalSpeed);
            GroundNormal = dynamicsComponentData.NativeDynamics.Ground.Normal;
            Gravity = dynamicsComponentData.NativeDynamics.Gravity;
            SlipAngle = dynamicsComponentData.NativeDynamics.SlipAngle;
            // CalculateAabb with no transform yields bounds in the collider's own space, not at
            // Position in the world.
            ColliderAabb = physicsCollider.Value.Value.CalculateAabb();
            LinearAcceleration = dynamicsInfosComponentData.NativeDynamicsInfos.LinearAcceleration;
            LinearAccelerationSmoothed = dynamicsInfosComponentData.NativeDynamicsInfos.LinearAccelerationSmoothed;
            DistanceTraveled = dynamicsInfosComponentData.NativeDynamicsInfos.DistanceTraveled;
        }

        /// <summary>
        /// Builds the same snapshot from separate values; only the collider is still needed, to
        /// compute the bounds, and maxVelocityScaled must be supplied precomputed.
        /// </summary>
        public DynamicsExportInfos(in PhysicsCollider physicsCollider, float4x4 worldToLocal, float3 position, quaternion rotation, float3 velocity, float3 angularVelocity, int flagsData, int frameCount, float elapsedTime, float maxVelocityScaled, float3 groundNormal, float3 gravity, float slipAngle, float3 linearAcceleration, float3 linearAccelerationSmoothed, float distanceTraveled)
        {
            WorldToLocal = worldToLocal;
            Position = position;
            Rotation = rotation;
            LinearVelocity = velocity;
            AngularVelocity = angularVelocity;
            Flags = new BitArray(flagsData);
            FrameCount = frameCount;
            ElapsedTime = elapsedTime;
            MaxVelocityScaled = maxVelocityScaled;
            GroundNormal = groundNormal;
            Gravity = gravity;
            SlipAngle = slipAngle;
            ColliderAabb = physicsCollider.Value.Value.CalculateAabb();
            LinearAcceleration = linearAcceleration;
            LinearAccelerationSmoothed = linearAccelerationSmoothed;
            DistanceTraveled = distanceTraveled;
        }

        /// <summary>
        /// Converts a world vector to a local one in case rotation has been applied
        /// </summary>
        public float3 GetLocalVector(float3 vector) => math.rotate(WorldToLocal, vector);

        public float GetAxisLocalVector(Axis localAxis, float3 vector)
        {
            // The enum's integer value picks the float3 component, so it has to be 0, 1 or 2 for
            // x, y or z.
            return GetLocalVector(vector)[(int)localAxis];
        }
    }
}

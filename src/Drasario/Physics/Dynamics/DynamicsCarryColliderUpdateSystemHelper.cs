/*
 * Computes where a carried child sits and how fast it moves, from a local offset relative to a
 * parent and the parent's world pose and velocities. It uses only Unity.Mathematics types and
 * static math so the calls can run inside Burst jobs.
 */
using Unity.Mathematics;
using static Unity.Mathematics.math;

namespace Drasario.Physics.Dynamics
{
    /// <summary>
    /// Some static helpers to allow our <see cref="DynamicsCarryColliderUpdateSystem"/> to have Burst compatibility (simply because Burst does not support Vector3 objects)
    /// </summary>
    public static class DynamicsCarryColliderUpdateSystemHelper
    {


        /// <summary>
        /// The local offset is rotated into world space once and reused as both the position offset
        /// and the lever arm for the angular term.
        /// </summary>
        public static void UpdatePositionAndVelocity(float3 localPositionOffset, float3 localVelocityOffset,
                                                        float3 parentPosition, quaternion parentRotation, float3 parentVelocity, float3 parentAngularVelocity,
                                                        out float3 position, out float3 velocityAtOrigin)
        {
            float3 rotatedLocalPositionOffset = mul(parentRotation, localPositionOffset);
            position = parentPosition + rotatedLocalPositionOffset;
            // The velocity is the parent's linear velocity, plus omega cross r for the rotated
            // offset, plus the rotated local velocity. For example, a parent at rest with identity
            // rotation, angular velocity (0,1,0) and offset (1,0,0) gives (0,0,-1).
            velocityAtOrigin = parentVelocity + cross(parentAngularVelocity, rotatedLocalPositionOffset) + mul(parentRotation, localVelocityOffset);
        }


        /// <summary>
        /// This is the position half of UpdatePositionAndVelocity, for callers that do not need the
        /// velocity.
        /// </summary>
        public static float3 UpdatePosition(float3 localPositionOffset,
                                         float3 parentPosition, quaternion parentRotation)
        {
            return parentPosition + mul(parentRotation, localPositionOffset);
        }

    }
}

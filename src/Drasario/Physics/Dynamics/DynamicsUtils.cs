/*
 * Computes the angular velocity that would turn a body from sourceRotation toward the frame given
 * by targetUp and targetForward within one time step, with its magnitude capped.
 */
using UnityEngine;
using Unity.Mathematics;
using static Unity.Mathematics.math;

namespace Drasario.Physics.Dynamics
{
    public static class DynamicsUtils
    {
        public static float3 ComputeAngularVelocity(quaternion sourceRotation, float3 targetUp, float3 targetForward, float angularVelocityMax, float timeStep)
        {
            var sourceUp      = math.mul(sourceRotation, math.up());
            var sourceRight   = math.mul(sourceRotation, math.right());

            float3 right   = math.cross(targetUp, targetForward);
            // The target forward is rebuilt perpendicular to targetUp, so the basis is orthogonal
            // even if the inputs are not.
            float3 forward = math.cross(right, targetUp);

            float projectionOnPlaneX  = 0.0f;
            // Clamping keeps asin inside its domain when rounding pushes the dot product slightly
            // past ±1; aligned axes give 0.
            float angularVelocityRoll = math.asin(math.clamp(math.dot(forward, sourceUp), -1f, 1f));
            float angularVelocityX    = (projectionOnPlaneX - angularVelocityRoll) / timeStep;

            float projectionOnPlaneY   = 0.0f;
            float angularVelocityPitch = -math.asin(math.clamp(math.dot(right, sourceUp), -1f, 1f));
            float angularVelocityY     = (projectionOnPlaneY - angularVelocityPitch) / timeStep;

            float projectionOnPlaneZ = 0.0f;
            float angularVelocityZ   = -math.asin(math.clamp(math.dot(forward, sourceRight), -1f, 1f));
            float angularVelocityYaw = (projectionOnPlaneZ - angularVelocityZ) / timeStep;

            // Note the order: the yaw rate goes in y and the pitch rate in z.
            float3 localAngularVelocity = new float3(angularVelocityX, angularVelocityYaw, angularVelocityY);

            float angularVelocity        = math.length(localAngularVelocity);
            float angularVelocityClamped = math.min(angularVelocityMax, angularVelocity);
            // Scales the vector down to angularVelocityMax: a length of 4 with a maximum of 2 is
            // halved. A zero vector is returned unchanged, avoiding a divide by zero.
            if (angularVelocity > 0.0f)
            {
                localAngularVelocity = localAngularVelocity * (angularVelocityClamped / angularVelocity);
            }
            return localAngularVelocity;
        }
    }

}

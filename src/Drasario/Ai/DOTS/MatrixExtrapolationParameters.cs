/*
 * Inputs for extrapolating a transform: position and rotation, each with its velocity and
 * acceleration.
 */
using Unity.Mathematics;

namespace Drasario.Ai.DOTS
{
    public struct MatrixExtrapolationParameters
    {
        public float3 position;
        public float3 linearVelocity;
        public float3 linearAcceleration;

        public quaternion rotation;
        public float3 angularVelocity;
        public float3 angularAcceleration;
    }
}

/*
 * ECS component of plain client-side values: engine velocity, steering angle, latency, timers and
 * interpolation and extrapolation ids.
 */
using Unity.Entities;

namespace Drasario.Vehicle.DOTS
{
    public struct DynamicsClientPlayerComponentData : IComponentData
    {
        public float EngineVelocity;
        public float SteeringControlAngle;
        public float DurationWithoutCollision;
        public float Latency;
        public float TimeSinceReceivedMessage;
        public int InterpolationId;
        public int ExtrapolationId;
        public float FixedTimeAhead;

        internal void Init()
        {
            // Only DurationWithoutCollision is seeded, to float.MaxValue; every other field keeps
            // its default of zero.
            DurationWithoutCollision = float.MaxValue;
        }
    }
}

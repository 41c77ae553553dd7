/*
 * Input bundle for one opponent's map contribution. The global part holds the owner's longitudinal
 * speed and steering target distance. The target part holds the opponent's behaviour id, bound and
 * transform, its linear and angular velocity and acceleration, and its opponent, racing-line and
 * avoidance data.
 */
using Unity.Mathematics;

namespace Drasario.Ai.DOTS
{
    public struct AiOpponentMapParameters
    {
        // Global
        public float ownerLongitudinalVelocity;
        public float ownerSteeringTargetDistance;

        // Target specific
        public AiBehaviourId opponentBehaviourId;
        public AiBound opponentBound;
        public AiLocalToWorld opponentLocalToWorld;
        public float3 opponentLinearVelocity;
        public float3 opponentLinearAcceleration;
        public float3 opponentAngularVelocity;
        public float3 opponentAngularAcceleration;
        public AiOpponentData opponentData;
        public AiOpponentRacingLineData opponentRacingLineData;
        public AiOpponentAvoidanceData opponentAvoidanceData;
        public AiOpponentAvoidanceRacingLineData opponentAvoidanceRacingLineData;
    }
}

/*
 * Plain input bundle, not a component, used to compute avoidance data. It gathers the owner's and
 * target's longitudinal velocity, acceleration, lateral deviation and bounds, plus opponent and
 * racing-line data and the owner's safety distance and clamped velocity.
 */
namespace Drasario.Ai.DOTS
{
    public struct AiOpponentAvoidanceDataComputeParameters
    {
        public float ownerLongitudinalVelocity;
        public float targetLongitudinalVelocity;
        public float ownerLongitudinalAcceleration;
        public float targetLongitudinalAcceleration;
        public float ownerLateralDeviation;
        public float targetLateralDeviation;

        public AiBound ownerBound;
        public AiBound targetBound;
        public AiOpponentData opponentData;
        public AiOpponentRacingLineData opponentRacingLineData;
        public SafetyDistance ownerSafetyDistance;
        public ClampedVelocityData ownerClampedVelocityData;
    }
}

/*
 * Settings blob for the assistance state. It holds the common state settings and throttle, braking
 * and steering assistance multipliers. It also holds steering multiplier ranges keyed on curvature
 * radius, time to collision, nose-to-tail distance and opponent steering fade-out.
 */
namespace Drasario.Ai.DOTS
{
    public struct AssistanceStateSettingsBlob
    {
        public CommonStateSettingsData commonStateSettingsData;

        public float ThrottleAssistanceRatioMultiplier;
        public float BrakingAssistanceRatioMultiplier;
        public float SteeringAssistanceRatioMultiplier;

        public AssistanceMultiplierRange CurvatureRadiusSteeringMultiplierRange;
        public AssistanceMultiplierRange TimeToCollisionSteeringMultiplierRange;
        public AssistanceMultiplierRange NoseToTailSteeringMultiplierRange;
        public AssistanceMultiplierRange OpponentSteeringAssistanceFadeOutMultiplierRange;
    }
}

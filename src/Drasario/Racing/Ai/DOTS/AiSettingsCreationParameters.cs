/*
 * Integer ids that select the settings entries used to create a racing AI, one per settings kind,
 * plus heatmap influencer values. The struct only carries ints; resolving them is left to the code
 * that uses it.
 */
namespace Drasario.Racing.Ai.DOTS
{
    public struct AiSettingsCreationParameters
    {
        public int ExtrapolationSettingsId;
        public int SteeringPidSettingsId;
        public int SteeringTargetSettingsId;
        public int SteeringAngleComputationSettingsId;
        public int ControlsSettingsId;
        public int GripSafetySettingsId;
        public int AvoidanceSettingsId;
        public int OvertakingSettingsId;
        public int SteeringTargetDistanceFromCurvatureRadiusCurveId;
        public int HeatmapSettingsId;
        public int RoutePlanificationSettingsId;

        public int HeatmapInfluencerId;
        public int HeatmapInfluencerImpactBasedDistance;
    }
}

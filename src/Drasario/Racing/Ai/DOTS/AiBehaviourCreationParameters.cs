/*
 * Plain data used to create an AI behaviour: a player flag, an opponent-avoidance flag, integer
 * ids that each select a settings record, and two blob references to native motion data.
 */
using Drasario.Vehicle.DOTS;
using Unity.Entities;

namespace Drasario.Racing.Ai.DOTS
{
    public struct AiBehaviourCreationParameters
    {
        public bool IsPlayer;
        public bool IsAvoidingOpponents;
        public int RacingLineToPathParametersId;
        public int ExtrapolationSettingsId;
        public int SteeringPidSettingsId;
        public int RoutePlanificationSettingsId;
        public int DrivingSettingsId;
        public int SteeringTargetSettingsId;
        public int SteeringAngleComputationSettingsId;
        public int ControlsSettingsId;
        public int GripSafetySettingsId;
        public int AvoidanceSettingsId;
        public int OvertakingSettingsId;
        public int SteeringTargetDistanceFromCurvatureRadiusCurveId;
        public int HeatmapSettingsId;
        /// <summary>
        /// A BlobAssetReference is a handle to read-only blob memory, so copying this struct shares
        /// both motion data blobs rather than duplicating them.
        /// </summary>
        public BlobAssetReference<NativeMotionDataBlob> GlobalLevelmotionDataBlobReference;
        public BlobAssetReference<NativeMotionDataBlob> BrakingLevelMotionDataBlobReference;
    }
}

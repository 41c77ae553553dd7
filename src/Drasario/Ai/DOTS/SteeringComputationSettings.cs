/*
 * Holds thresholds and ratios for computing a steering angle, including how a PID output turns
 * into an angle. It bakes them field by field into a SteeringAngleComputationSettingsBlob, and no
 * value is checked or transformed on the way. Registration and unregistration pass this instance
 * with the blob type to BlobifiableHelpers, and GetBlobifiableInfo pairs that type with _uniqueId.
 */
using Drasario.DOTS;
using Drasario.Serialization;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

namespace Drasario.Ai.DOTS
{
    public class SteeringComputationSettings : IAISettings, IBlobAssetDatabaseRegistrar, IBlobifiable, IBlobifiableWithInfo<SteeringAngleComputationSettingsBlob>
    {
        [Tooltip("ID of the RoutePlanificationSettings")]
        [DtdSerializeField]
        [SerializeField]
        private int _uniqueId = 900;

        [Tooltip("The maximum abs steering angle for a curve to be considered as a straight line.")]
        [DtdSerializeField]
        [SerializeField]
        private float _maxAngleForStraightLine = 0.03f;

        [Tooltip("The maximum abs steering sign coef for a curve to be considered as a straight line.")]
        [DtdSerializeField]
        [SerializeField]
        private float _maxSignCoefForStraightLine = 0.02f;

        [Tooltip("The range of the reduction ratio of the angle if the curve is identified as a pseudo straight line.")]
        [DtdSerializeField]
        [SerializeField]
        private Vector2 _pseudoStraightLineAngleReductionRatioRange = new Vector2(0.2f, 1f);

        [Tooltip("If the abs steering angle is inferior to this value, the steering angle should be set to 0.")]
        [DtdSerializeField]
        [SerializeField]
        private float _straightLineSteeringAngleThreshold = 0.001f;

        [Tooltip("If the PID output is smaller than this value, it will not influence the steering angle.")]
        [DtdSerializeField]
        [SerializeField]
        private float _minAbsPidOutputToUse = 0.01f;

        [Tooltip("The ratio used to compute an angle (rad) from the PID output.")]
        [DtdSerializeField]
        [SerializeField]
        private float _steeringPidOutputToAngleRatio = 0.01f;

        [Tooltip("True if the pid should be used to compute the steering.")]
        [DtdSerializeField]
        [SerializeField]
        private bool _useSteeringPid = true;

        public int UniqueId => _uniqueId;

        public void RegisterToDatabase(BlobAssetDatabase blobAssetDatabase)
        {
            BlobifiableHelpers.TryAdd<SteeringAngleComputationSettingsBlob>(this, blobAssetDatabase);
        }

        public void UnregisterFromDatabase(BlobAssetDatabase blobAssetDatabase)
        {
            BlobifiableHelpers.TryRemove<SteeringAngleComputationSettingsBlob>(this, blobAssetDatabase);
        }

        public void BuildBlob(ref BlobBuilder blobBuilder)
        {
            // The root is constructed before the seven field copies, which write into blob memory
            // through the ref local.
            ref var steeringAngleComputationSettingsBlob = ref blobBuilder.ConstructRoot<SteeringAngleComputationSettingsBlob>();

            steeringAngleComputationSettingsBlob.maxAngleForStraightLine = _maxAngleForStraightLine;
            steeringAngleComputationSettingsBlob.maxSignCoefForStraightLine = _maxSignCoefForStraightLine;
            steeringAngleComputationSettingsBlob.pseudoStraightLineAngleReductionRatioRange = _pseudoStraightLineAngleReductionRatioRange;
            steeringAngleComputationSettingsBlob.straightLineSteeringAngleThreshold = _straightLineSteeringAngleThreshold;
            steeringAngleComputationSettingsBlob.minAbsPidOutputToUse = _minAbsPidOutputToUse;
            steeringAngleComputationSettingsBlob.steeringPidOutputToAngleRatio = _steeringPidOutputToAngleRatio;
            steeringAngleComputationSettingsBlob.useSteeringPid = _useSteeringPid;
        }

        public BlobifiableInfo GetBlobifiableInfo()
        {
            // Keys the blob by its type and _uniqueId, which defaults to 900.
            return BlobifiableInfo.CreateBlobifiableInfo<SteeringAngleComputationSettingsBlob>(_uniqueId);
        }
    }
}

/*
 * Collects driving tuning values and writes them into a DrivingSettingsBlob: the slow speed
 * threshold, the counter-steering and slip angle ratios, the lateral deviation rate limit and a
 * default driving data record. The blob is identified by _uniqueId (default 600) with sub id 0. It
 * is added to or removed from the blob asset database through BlobifiableHelpers.
 */
using Drasario.DOTS;
using Unity.Collections.LowLevel.Unsafe;
using Drasario.Serialization;
using Unity.Entities;
using UnityEngine;

namespace Drasario.Ai.DOTS
{
    public class DrivingSettings : IAISettings, IBlobifiableWithInfo<DrivingSettingsBlob>
    {
        #region Public methods

        public void BuildBlob(ref BlobBuilder blobBuilder)
        {
            // Each serialized field is copied into the matching blob field without scaling or
            // clamping, so whatever is entered in the inspector, including zero or negative
            // values, reaches the blob unchanged.
            ref var blobContainer = ref blobBuilder.ConstructRoot<DrivingSettingsBlob>();
            blobContainer.maxSlowVelocity = _maxSlowVelocity;
            blobContainer.counterSteeringControlRatio = _counterSteeringControlRatio;
            blobContainer.steeringSlipAngleOffsetRatio = _steeringSlipAngleOffsetRatio;
            blobContainer.maxPathLateralDeviationChangeSpeed = _maxPathLateralDeviationChangeSpeed;
            // The default driving data record is copied as one value, the last step of the build.
            blobContainer.defaultDrivingData = _defaultDrivingData;
        }

        public BlobifiableInfo GetBlobifiableInfo()
        {
            // One blob per instance, hence the fixed sub id 0.
            return BlobifiableInfo.CreateBlobifiableInfo<DrivingSettingsBlob>(_uniqueId, 0);
        }

        public void RegisterToDatabase(BlobAssetDatabase blobAssetDatabase)
        {
            BlobifiableHelpers.TryAdd(this, blobAssetDatabase);
        }

        public void UnregisterFromDatabase(BlobAssetDatabase blobAssetDatabase)
        {
            BlobifiableHelpers.TryRemove<DrivingSettingsBlob>(this, blobAssetDatabase);
        }
        #endregion

        #region Serialized Fields

        /// <summary>
        /// Default id 600; the blob built here is identified by this id together with sub id 0.
        /// </summary>
        [DtdSerializeField, SerializeField]
        private int _uniqueId = 600;

        [DtdSerializeField, SerializeField]
        [Tooltip("The velocity (in m/s) for which the AI in considered to move slowly.")]
        float _maxSlowVelocity = 10;
        [DtdSerializeField, SerializeField]
        [Tooltip("The ratio applied to the control coefficient to decrease the counter steering according to the control ratio. The more the control ratio is high, the more the counter steering is decreased.")]
        float _counterSteeringControlRatio = 0.8f;
        [DtdSerializeField, SerializeField]
        [Tooltip("A steering offset computed from the current slip angle can be computed to counter the slip angle.\tIf set to 0, this steering offset is not applied.")]
        float _steeringSlipAngleOffsetRatio = 0;
        [DtdSerializeField, SerializeField]
        [Tooltip("The max speed(m/s) at which the path lateral deviation can change.")]
        float _maxPathLateralDeviationChangeSpeed = 12f;
        /// <summary>
        /// The constructor arguments are positional and are written into the blob as constructed;
        /// their meaning belongs to DefaultDrivingData.
        /// </summary>
        [DtdSerializeField, SerializeField]
        private DefaultDrivingData _defaultDrivingData = new DefaultDrivingData(1,1,0.5f, 0.5f,1,1,1);
        #endregion
    }
}

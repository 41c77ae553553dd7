/*
 * Holds the avoidance tuning values, a sampling period and two safety distances, and turns them
 * into an AiAvoidanceSettingsBlob for the blob asset database. GetBlobifiableInfo names the entry
 * by _uniqueId with sub id 0, and BuildBlob writes its content. RegisterToDatabase and
 * UnregisterFromDatabase hand this object to BlobifiableHelpers to add or remove that entry.
 */
using System.Runtime.CompilerServices;
using Drasario.DOTS;
using Drasario.Serialization;
using Unity.Entities;
using UnityEngine;

namespace Drasario.Ai.DOTS
{
    public class AvoidanceSettings : IAISettings, IBlobifiableWithInfo<AiAvoidanceSettingsBlob>
    {
        #region Public properties

        /// <summary>
        /// The CLR sampling period (in sec).
        /// </summary>
        public float ClrSamplingPeriod => _clrSamplingPeriod;

        /// <summary>
        /// Nose to tail safety distance (in m).
        /// </summary>
        public float NoseToTailSafetyDistance => _noseToTailSafetyDistance;

        /// <summary>
        /// Lateral safety distance (in m).
        /// </summary>
        public float LateralSafetyDistance => _lateralSafetyDistance;

        #endregion Public properties

        #region Public methods

        public void BuildBlob(ref BlobBuilder blobBuilder)
        {
            // Constructs the blob root and then copies the three serialized values one to one,
            // with no unit conversion or clamping, so the blob holds seconds and metres exactly as
            // entered.
            ref var blobContainer = ref blobBuilder.ConstructRoot<AiAvoidanceSettingsBlob>();
            blobContainer.clrSamplingPeriod = _clrSamplingPeriod;
            blobContainer.noseToTailSafetyDistance = _noseToTailSafetyDistance;
            blobContainer.lateralSafetyDistance = _lateralSafetyDistance;
        }

        public BlobifiableInfo GetBlobifiableInfo()
        {
            // Sub id is 0 because this class produces a single blob; the id comes from the
            // serialized _uniqueId.
            return BlobifiableInfo.CreateBlobifiableInfo<AiAvoidanceSettingsBlob>(_uniqueId, 0);
        }

        public void RegisterToDatabase(BlobAssetDatabase blobAssetDatabase)
        {
            // TryAdd receives this object, which supplies both the key and the blob content
            // through the interface methods above.
            BlobifiableHelpers.TryAdd(this, blobAssetDatabase);
        }

        public void UnregisterFromDatabase(BlobAssetDatabase blobAssetDatabase)
        {
            BlobifiableHelpers.TryRemove<AiAvoidanceSettingsBlob>(this, blobAssetDatabase);
        }

        #endregion

        #region Serialized Fields

        /// <summary>
        /// The default 1000 differs from the defaults of the other settings classes (800, 600, 400
        /// and 100); changing it changes the id used for this blob.
        /// </summary>
        [DtdSerializeField, SerializeField]
        private int _uniqueId = 1000;

        [DtdSerializeField, SerializeField]
        [Tooltip("The CLR sampling period (in sec).")]
        float _clrSamplingPeriod = 0.3f;
        [DtdSerializeField, SerializeField]
        [Tooltip("Nose to tail safety distance (in m).")]
        float _noseToTailSafetyDistance = 0.5f;
        [DtdSerializeField, SerializeField]
        [Tooltip("Lateral safety distance (in m).")]
        float _lateralSafetyDistance = 1.0f;
        #endregion
    }
}

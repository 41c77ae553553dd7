/*
 * Holds the tuning of a PID controller and bakes it into one PidSettingsBlob whose fields are
 * copied one to one from the serialized values. RegisterToDatabase and UnregisterFromDatabase add
 * and remove that blob by passing this instance with the blob type to BlobifiableHelpers.
 * GetBlobifiableInfo pairs the type with _uniqueId.
 */
using Drasario.DOTS;
using Drasario.Serialization;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

namespace Drasario.Ai.DOTS
{
    public class PidSettings : IAISettings, IBlobAssetDatabaseRegistrar, IBlobifiable, IBlobifiableWithInfo<PidSettingsBlob>
    {
        [DtdSerializeField]
        [SerializeField]
        private int _uniqueId = 700;

        [DtdSerializeField]
        [SerializeField]
        private PidCoefficients _coefficients = new PidCoefficients(0, 0, 0);

        [DtdSerializeField]
        [SerializeField]
        private PidErrorHistorySettings _errorHistorySettings = new PidErrorHistorySettings(0);

        [DtdSerializeField]
        [SerializeField]
        private PidIntegralErrorSettings _integralErrorSettings = new PidIntegralErrorSettings(float.MinValue, float.MaxValue, 0);

        [DtdSerializeField]
        [SerializeField]
        private PidDerivativeErrorSettings _derivativeErrorSettings = new PidDerivativeErrorSettings(0);

        [Tooltip("The [min;max] range that the error can have.")]
        [DtdSerializeField]
        [SerializeField]
        private Vector2 _errorRange = new Vector2(float.MinValue, float.MaxValue);

        [Tooltip("The [min;max] range that the output of the PID can have.")]
        [DtdSerializeField]
        [SerializeField]
        private Vector2 _outputRange = new Vector2(-5f, 5f);

        public void RegisterToDatabase(BlobAssetDatabase blobAssetDatabase)
        {
            BlobifiableHelpers.TryAdd<PidSettingsBlob>(this, blobAssetDatabase);
        }

        public void UnregisterFromDatabase(BlobAssetDatabase blobAssetDatabase)
        {
            BlobifiableHelpers.TryRemove<PidSettingsBlob>(this, blobAssetDatabase);
        }

        public void BuildBlob(ref BlobBuilder blobBuilder)
        {
            // The root is constructed first; the six assignments then write into blob memory
            // through the ref local.
            ref var pidSettingsBlob = ref blobBuilder.ConstructRoot<PidSettingsBlob>();

            pidSettingsBlob.coefficients = _coefficients;
            pidSettingsBlob.errorHistorySettings = _errorHistorySettings;
            pidSettingsBlob.integralErrorSettings = _integralErrorSettings;
            pidSettingsBlob.derivativeErrorSettings = _derivativeErrorSettings;
            pidSettingsBlob.errorRange = _errorRange;
            pidSettingsBlob.outputRange = _outputRange;
        }

        public BlobifiableInfo GetBlobifiableInfo()
        {
            // Pairs PidSettingsBlob with _uniqueId, which defaults to 700 here.
            return BlobifiableInfo.CreateBlobifiableInfo<PidSettingsBlob>(_uniqueId);
        }
    }
}

/*
 * Stores three avoidance tuning values (a sampling period and two safety distances) and copies
 * them into an AiAvoidanceSettingsBlob. VehicleAiAvoidanceSettings wraps one
 * VehicleAiAvoidanceSettingsData plus an id and display name. BuildBlob reads the values through
 * the Data property and writes each one into the blob root. GetBlobifiableInfo keys the blob type
 * by the integer form of the id.
 */
using Drasario.Ai.DOTS;
using Drasario.Core;
using Drasario.DOTS;
using Drasario.Serialization;
using JetBrains.Annotations;
using Unity.Entities;
using UnityEngine;

namespace Drasario.Racing.Catalogs.Ai
{
    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    public class VehicleAiAvoidanceSettings : IUnique, IBlobifiableWithInfo<AiAvoidanceSettingsBlob>
    {
        public UniqueId UniqueId => _uniqueId;
        public string Name => _name;
        public VehicleAiAvoidanceSettingsData Data => _data;
        
        [DtdSerializeField]
        private UniqueId                      _uniqueId = UniqueId.NeedsRegistration;
        [DtdSerializeField]
        private string                        _name = "Avoidance Settings";
        [DtdSerializeField]
        private VehicleAiAvoidanceSettingsData _data = new VehicleAiAvoidanceSettingsData();

        public override string ToString()
        {
            // Yields the name followed by the id in brackets, for example "Avoidance Settings["
            // plus the id text plus "]".
            return $"{_name}[{UniqueId}]";
        }

        #region IBlobifiableWithInfo

        public void BuildBlob(ref BlobBuilder blobBuilder)
        {
            // ConstructRoot makes this struct the blob's root. All three fields are plain floats,
            // so they are assigned in place through the ref and need no Allocate call.
            ref AiAvoidanceSettingsBlob avoidanceSettings = ref blobBuilder.ConstructRoot<AiAvoidanceSettingsBlob>();
            avoidanceSettings.clrSamplingPeriod           = Data.ClrSamplingPeriod;
            avoidanceSettings.lateralSafetyDistance       = Data.LateralSafetyDistance;
            avoidanceSettings.noseToTailSafetyDistance    = Data.NoseToTailSafetyDistance;
        }

        public BlobifiableInfo GetBlobifiableInfo()
        {
            return BlobifiableInfo.CreateBlobifiableInfo<AiAvoidanceSettingsBlob>((int)_uniqueId);
        }

        #endregion
    }

    /// <summary>
    /// Exposes its serialized values through getters only; nothing in this class writes them after
    /// the field initializers.
    /// </summary>
    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    public class VehicleAiAvoidanceSettingsData
    {
        public float ClrSamplingPeriod => _clrSamplingPeriod;
        public float NoseToTailSafetyDistance => _noseToTailSafetyDistance;
        public float LateralSafetyDistance => _lateralSafetyDistance;

        [Tooltip("The CLR sampling period (in sec).")]
        [DtdSerializeField]
        private float _clrSamplingPeriod = 0.3f;

        [Tooltip("Nose to tail safety distance (in m).")]
        [DtdSerializeField]
        private float _noseToTailSafetyDistance = 0.5f;

        [Tooltip("Lateral safety distance (in m).")]
        [DtdSerializeField]
        private float _lateralSafetyDistance = 1f;
    }
}

/*
 * Stores an extrapolation time step and a list of extrapolation times, and turns them into an
 * AiExtrapolationSettingsBlob. BuildBlob copies the step, sorts a copy of the configured times,
 * and makes sure 0 is the first entry. It then writes the result into a blob array sized to the
 * final count. The serialized list itself keeps its authored order and contents.
 */
using System;
using System.Collections.Generic;
using Drasario.Ai.DOTS;
using Drasario.Core;
using Drasario.DOTS;
using Drasario.Serialization;
using JetBrains.Annotations;
using Unity.Collections;
using Unity.Entities;

namespace Drasario.Racing.Catalogs.Ai
{
    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    public class VehicleAiExtrapolationSettings : IUnique, IBlobifiableWithInfo<AiExtrapolationSettingsBlob>
    {
        public UniqueId UniqueId => _uniqueId;
        public string Name => _name;
        public VehicleAiExtrapolationSettingsData Data => _data;

        [DtdSerializeField]
        private UniqueId                         _uniqueId = UniqueId.NeedsRegistration;
        [DtdSerializeField]
        private string                           _name = "Extrapolation Settings";
        [DtdSerializeField]
        private VehicleAiExtrapolationSettingsData _data = new VehicleAiExtrapolationSettingsData();
        
        public override string ToString()
        {
            return $"{_name}[{UniqueId}]";
        }

        #region IBlobifiableWithInfo

        public void BuildBlob(ref BlobBuilder blobBuilder)
        {
            ref AiExtrapolationSettingsBlob extrapolationSettingsBlob = ref blobBuilder.ConstructRoot<AiExtrapolationSettingsBlob>();
            extrapolationSettingsBlob.extrapolationTimeStep = Data.ExtrapolationTimeStep;

            // The ordered list of extrapolation times.
            List<float> extrapolationTimes = new List<float>(Data.ExtrapolationTimes);
            // Only the copy is sorted, so Data.ExtrapolationTimes is left as authored while the
            // blob gets ascending times. If ExtrapolationTimes is null, the List constructor
            // throws ArgumentNullException.
            extrapolationTimes.Sort();
            
            // Ensure that the time '0' is in the extrapolation time list.
            if (extrapolationTimes.Count == 0 || extrapolationTimes[0] != 0f)
            {
                // Example: {0.4, 0.2} sorts to {0.2, 0.4}, its first entry is not 0, so the result
                // is {0, 0.2, 0.4} with a count of 3. An empty list becomes {0}. Duplicate values
                // are kept.
                extrapolationTimes.Insert(index: 0, item: 0f);
            }

            // Taken after the insert, so this is at least 1.
            int preCalculatedPathCount = extrapolationTimes.Count;

            // Allocates the float array inside the root's extrapolationTimes field. It must use
            // the same builder that constructed the root in this call.
            BlobBuilderArray<float> extrapolationTimeArray =
                blobBuilder.Allocate(ref extrapolationSettingsBlob.extrapolationTimes, preCalculatedPathCount);
            
            for (int i = 0; i < preCalculatedPathCount; ++i)
            {
                extrapolationTimeArray[i] = extrapolationTimes[i];
            }
        }

        public BlobifiableInfo GetBlobifiableInfo()
        {
            return BlobifiableInfo.CreateBlobifiableInfo<AiExtrapolationSettingsBlob>((int)_uniqueId);
        }

        #endregion
    }

    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    public class VehicleAiExtrapolationSettingsData
    {
        [DtdSerializeField]
        private float     _extrapolationTimeStep;
        [DtdSerializeField]
        private List<float> _extrapolationTimes;

        public float                    ExtrapolationTimeStep => _extrapolationTimeStep;
        public List<float>              ExtrapolationTimes    => _extrapolationTimes;

        /// <summary>
        /// The defaults already start with 0 and are sorted, so BuildBlob writes them unchanged as
        /// a two-entry array.
        /// </summary>
        public VehicleAiExtrapolationSettingsData()
        {
            _extrapolationTimeStep = 0.05f;
            _extrapolationTimes = new List<float>
            {
                0f,
                0.2f,
            };
        }
    }
}

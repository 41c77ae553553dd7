/*
 * Wraps a state settings data object and a state id so they can be used as a blobifiable,
 * forwarding BuildBlob and GetBlobifiableInfo to the data object with the stored id. The type
 * parameter only satisfies the interface's unmanaged constraint; no method here uses it. Dispose
 * only clears the data reference, so both forwarding methods must be called before Dispose, since
 * afterwards they would throw a NullReferenceException.
 */
using Drasario.DOTS;
using Unity.Entities;
using System;
using Drasario.Core;
using Drasario.Racing.Catalogs.Ai;

namespace Drasario.Racing.Ai.DOTS
{
    public class AiStateSettingsBlobifiable<t_blobAssetType> : IDisposable, IBlobifiableWithInfo<t_blobAssetType> where t_blobAssetType : unmanaged
    {
        private IVehicleAiStateSettingsData _stateSettingsData;
        /// <summary>
        /// The Invalid initializer is always replaced by the constructor argument.
        /// </summary>
        private UniqueId _stateId = UniqueId.Invalid;

        public AiStateSettingsBlobifiable(UniqueId stateId, IVehicleAiStateSettingsData stateSettingsData)
        {
            _stateId = stateId;
            _stateSettingsData = stateSettingsData;
        }

        public void Dispose()
        {
            _stateSettingsData = null;
        }

        public void BuildBlob(ref Unity.Entities.BlobBuilder blobBuilder)
        {
            _stateSettingsData.BuildBlob(ref blobBuilder, _stateId);
        }

        public BlobifiableInfo GetBlobifiableInfo()
        {
            return _stateSettingsData.GetBlobifiableInfo(_stateId);
        }
    }
}

/*
 * Wraps the AI's base reaction time and exposes it to DOTS code as a ControlsSettingsBlob, added
 * to or removed from the blob asset database under _uniqueId (default 800) with sub id 0.
 */
using System.Runtime.CompilerServices;
using Drasario.DOTS;
using Unity.Entities;
using UnityEngine;
using Drasario.Serialization;

namespace Drasario.Ai.DOTS
{
    public class ControlsSettings : IAISettings, IBlobifiableWithInfo<ControlsSettingsBlob>
    {
        #region Public methods

        public void BuildBlob(ref BlobBuilder blobBuilder)
        {
            // The blob carries only the reaction time, so a new field must be added to
            // ControlsSettingsBlob and copied here to reach DOTS code.
            ref var blobContainer = ref blobBuilder.ConstructRoot<ControlsSettingsBlob>();
            blobContainer.reactionTime = _reactionTime;
        }

        public BlobifiableInfo GetBlobifiableInfo()
        {
            return BlobifiableInfo.CreateBlobifiableInfo<ControlsSettingsBlob>(_uniqueId, 0);
        }

        public void RegisterToDatabase(BlobAssetDatabase blobAssetDatabase)
        {
            BlobifiableHelpers.TryAdd(this, blobAssetDatabase);
        }

        public void UnregisterFromDatabase(BlobAssetDatabase blobAssetDatabase)
        {
            BlobifiableHelpers.TryRemove<ControlsSettingsBlob>(this, blobAssetDatabase);
        }

        #endregion

        #region Serialized Fields

        [DtdSerializeField, SerializeField]
        private int _uniqueId = 800;

        /// <summary>
        /// Defaults to 0, which is the value written to the blob until it is changed in the
        /// inspector.
        /// </summary>
        [DtdSerializeField, SerializeField]
        [Tooltip("The base reaction time of the AI")]
        private float _reactionTime = 0;

        #endregion
    }
}

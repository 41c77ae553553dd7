using Drasario.Ai.DOTS;
using Drasario.Core;
using Drasario.DOTS;
using Drasario.Serialization;
using Unity.Entities;
using UnityEngine;

namespace Drasario.GCU3.Catalogs
{
    /// <summary>
    /// Asset that define the route planification settings for AI.
    /// </summary>
    public sealed class GCU3AiRoutePlanificationSettings : IUnique, IBlobifiableWithInfo<AiRoutePlanificationParametersBlob>
    {
        /// <summary>
        /// Starts as NeedsRegistration, so the asset has no usable id until the registration step
        /// assigns one.
        /// </summary>
        [DtdSerializeField]
        private UniqueId _uniqueId = UniqueId.NeedsRegistration;
        /// <summary>
        /// Unique ID of the asset.
        /// </summary>
        public UniqueId UniqueId => _uniqueId;

        [DtdSerializeField]
        private string _name = "Route Planification Settings";
        /// <summary>
        /// The name of the asset.
        /// </summary>
        public string Name => _name;
        
        /// <summary>
        /// All blob content comes from this object; the asset itself adds nothing but its id.
        /// </summary>
        [DtdSerializeField]
        private RoutePlanificationSettings _routePlanificationSettings = new RoutePlanificationSettings();
        
        /// <inheritdoc/>
        public void BuildBlob(ref BlobBuilder blobBuilder)
        {
            // Delegates the whole blob layout to the settings object, so the blob type must match
            // what it writes.
            _routePlanificationSettings.BuildBlob(ref blobBuilder);
        }

        /// <inheritdoc/>
        public BlobifiableInfo GetBlobifiableInfo()
        {
            // The unique id cast to int becomes the blob key, so two assets with the same id would
            // collide.
            return BlobifiableInfo.CreateBlobifiableInfo<AiRoutePlanificationParametersBlob>((int)_uniqueId, default);
        }
        
        /// <summary>
        /// Example output: the name followed by the id in brackets, for logs and editor lists.
        /// </summary>
        public override string ToString() => _name + "[" + UniqueId.ToString() + "]";
    }
}

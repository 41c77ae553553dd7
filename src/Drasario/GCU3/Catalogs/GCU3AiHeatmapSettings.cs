/*
 * Holds one named, uniquely identified set of AI heatmap settings and turns it into an
 * AiHeatmapSettingsBlob. BuildBlob hands the builder to the held HeatmapSettings, and
 * GetBlobifiableInfo keys the blob by the integer value of the id.
 */
using Drasario.Ai.DOTS;
using Drasario.Core;
using Drasario.DOTS;
using Drasario.Serialization;
using Unity.Entities;

namespace Drasario.GCU3.Catalogs
{
    public sealed class GCU3AiHeatmapSettings : IUnique, IBlobifiableWithInfo<AiHeatmapSettingsBlob>
    {
        [DtdSerializeField]
        private UniqueId _uniqueId = UniqueId.NeedsRegistration;
        [DtdSerializeField]
        private string _name = "Heatmap Settings";
        [DtdSerializeField]
        private HeatmapSettings _heatmapSettings = new HeatmapSettings();
        
        public UniqueId UniqueId => _uniqueId;
        public string Name => _name;
        
        public void BuildBlob(ref BlobBuilder blobBuilder)
        {
            _heatmapSettings.BuildBlob(ref blobBuilder);
        }

        public BlobifiableInfo GetBlobifiableInfo()
        {
            return BlobifiableInfo.CreateBlobifiableInfo<AiHeatmapSettingsBlob>((int)_uniqueId);
        }

        public override string ToString()
        {
            return _name + "[" + UniqueId + "]";
        }
    }
}

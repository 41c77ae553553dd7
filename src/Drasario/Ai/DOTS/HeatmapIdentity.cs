/*
 * Component identifying a heatmap by owner and index and pointing to its settings blob.
 */
using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    public struct HeatmapIdentity : IComponentData, IQueryTypeParameter
    {
        public HeatMapOwner owner;
        public HeatMapIndex index;
        public BlobAssetReference<AiHeatmapSettingsBlob> heatmapSettingsBlobReference;
    }
}

/*
 * Read-only blob settings: a collection of influencer parameters plus distance and cosine-angle
 * detection limits.
 */
using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    public struct AiHeatmapInfluencerSettingsBlob
    {
        public BlobArray<AiHeatmapInfluencerData> HeatmapInfluencerCollection;

        public float DetectionMaxDistance;
        public float DetectionMinDistance;
        public float DetectionCosinusMaxAngle;

    }
}

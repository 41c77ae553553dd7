/*
 * Per-influencer heatmap parameters, stored as elements of the settings blob's influencer array.
 */
namespace Drasario.Ai.DOTS
{
    public struct AiHeatmapInfluencerData
    {
        public int Id;

        public float MaxInfluence;
        public float InfluenceWidth;
        public float InfluenceProbabilityNormalized;
    }
}

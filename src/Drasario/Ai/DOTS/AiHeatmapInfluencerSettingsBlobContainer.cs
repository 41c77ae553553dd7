/*
 * Component pairing the influencer settings blob with attraction and repulsion curves that turn a
 * distance into a normalized influence.
 */
using Drasario.DOTS;
using Unity.Entities;
using Unity.Mathematics;

namespace Drasario.Ai.DOTS
{
    public struct AiHeatmapInfluencerSettingsBlobContainer : IComponentData
    {
        public BlobAssetReference<AiHeatmapInfluencerSettingsBlob> BlobReference;
        public AnimationCurve AttractionCurve;
        public AnimationCurve RepulsionCurve;

        public float ComputeNormalizedInfluence(float distance, bool isRepulsion)
        {
            var curve = isRepulsion ? RepulsionCurve: AttractionCurve;
            var influenceNormalized = AnimationCurveEvaluator.Evaluate(distance, ref curve);
            // Curve output outside 0..1 is clamped, so 1.3 becomes 1 and -0.2 becomes 0.
            return math.clamp(influenceNormalized, 0.0f, 1.0f);
        }
    }
}

/*
 * Per-entity influencer settings, filled from the authoring component during conversion.
 */
using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    public struct HeatmapInfluencer : IComponentData
    {
        public bool Enabled;
        public byte Type;
        public bool IsRepulsion;
        public float InfluenceMultiplier;
        public float InfluenceWidth;
        public float Probability;
    }
}

/*
 * Dynamic buffer element recording one registered influencer's entity index, distance, influence,
 * lateral deviation and width; thirty fit inline.
 */
using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    [InternalBufferCapacity(30)]
    public struct HeatmapInfluencerRegistered : IBufferElementData
    {
        public int EntityIndex;
        public bool IsRepulsion;
        public float Distance;
        public float Influence;
        public float lateralDeviation;
        public float width;
    }
}

/*
 * Buffer element for an entry registered on a heatmap. It holds an entity index, distance, maximum
 * influence, lateral deviation and width. A Burst function pointer computes the influence from the
 * maximum influence, an index, the width, and a start and end index. Forty elements stay in the
 * chunk.
 */
using System.Runtime.InteropServices;
using Unity.Burst;
using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    [InternalBufferCapacity(40)]
    public struct HeatmapElementRegistered : IBufferElementData
    {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate float InfluenceComputationMethod(float maxInfluence, int index, float width, int startIndex, int endIndex);

        public int EntityIndex;
        public float Distance;
        public float MaxInfluence;
        public FunctionPointer<InfluenceComputationMethod> influenceFunction;
        public float lateralDeviation;
        public float width;
    }
}

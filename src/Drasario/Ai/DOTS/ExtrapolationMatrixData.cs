/*
 * A per-entity dynamic buffer of extrapolated transform matrices with their bounds, stored inline
 * for up to 20 elements. NULL is a zero-matrix placeholder.
 */
using Unity.Entities;
using Unity.Mathematics;

namespace Drasario.Ai.DOTS
{
    [InternalBufferCapacity(20)]
    public struct ExtrapolationMatrixData : IBufferElementData
    {
        public float4x4 extrapolatedMatrix;
        public AiBound  bounds;

        public static readonly ExtrapolationMatrixData NULL = new()
        {
            extrapolatedMatrix = new(),
            bounds             = AiBound.NULL
        };
    }
}

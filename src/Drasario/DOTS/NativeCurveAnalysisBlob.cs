/*
 * Blob layout holding the result of NativeCurve.Analyse: sampling range, step, and the monotonic
 * parts in abscissa order.
 */
using Unity.Entities;

namespace Drasario.DOTS
{
    public struct NativeCurveAnalysisBlob
    {
        public float MinAbscissaValue;
        public float MaxAbscissaValue;
        public float MonotonicPartComputationAbscissaStep;

        public BlobArray<NativeCurveMonotonicPart> MonotonicParts;

        public int MonotonicPartNb => MonotonicParts.Length;

        public NativeCurveMonotonicPart GetMonotonicPart(int index)
        {
            return MonotonicParts[index];
        }
    }
}

/*
 * One monotonic run found by NativeCurve.Analyse; the ordinate fields hold the value range with
 * min ≤ max whatever the direction.
 */
namespace Drasario.DOTS
{
    public struct NativeCurveMonotonicPart
    {
        public MonotonicPartType Type { get; internal set; }
        public float MinAbscissaValue { get; internal set; }
        public float MaxAbscissaValue { get; internal set; }
        public float MinOrdinateValue { get; internal set; }
        public float MaxOrdinateValue { get; internal set; }
    }
}

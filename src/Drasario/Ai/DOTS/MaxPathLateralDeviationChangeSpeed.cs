/*
 * Single-float component holding the maximum speed at which the path lateral deviation may change.
 */
namespace Drasario.Ai.DOTS
{
    using Unity.Entities;

    public struct MaxPathLateralDeviationChangeSpeed : IComponentData, IQueryTypeParameter
    {
        public float value;
    }
}

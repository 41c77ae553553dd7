/*
 * Single-float component holding the current grip safety coefficient.
 */
namespace Drasario.Ai.DOTS
{
    using Unity.Entities;

    public struct GripSafetyCoefficient : IComponentData, IQueryTypeParameter
    {
        public float value;
    }
}

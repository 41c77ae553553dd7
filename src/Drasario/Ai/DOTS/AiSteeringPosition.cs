/*
 * Single-float component holding the AI steering position.
 */
namespace Drasario.Ai.DOTS
{
    using Unity.Entities;

    public struct AiSteeringPosition : IComponentData, IQueryTypeParameter
    {
        public float value;
    }
}

/*
 * Single-float component holding the distance travelled along the racing line.
 */
using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    public struct AiRacingLineTraveledDistance : IComponentData, IQueryTypeParameter
    {
        public float value;
    }
}

/*
 * Component holding the lateral and nose-to-tail safety distances.
 */
using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    public struct SafetyDistance : IComponentData, IQueryTypeParameter
    {
        public float lateralDistance;
        public float noseToTailDistance;
    }
}

/*
 * Component pairing a near velocity target with the chosen braking strategy.
 */
using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    public struct BroadVelocityTarget : IComponentData, IQueryTypeParameter
    {
        public float nearVelocityTarget;
        public BrakingStrategy brakingStrategy;
    }
}

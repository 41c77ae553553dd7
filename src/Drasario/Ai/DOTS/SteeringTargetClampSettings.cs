/*
 * Flag component for clamping the steering target to the racing limits.
 */
using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    public struct SteeringTargetClampSettings : IComponentData, IQueryTypeParameter
    {
        public bool clampToRacingLimits;
    }
}

/*
 * Suspension constraint state: a usability flag, a local anchor and direction, and an impulse
 * vector.
 */
using Unity.Mathematics;

namespace Drasario.Vehicle.DOTS
{
    internal struct NativeSuspensionConstraint
    {
        public bool IsUsable;

        public float3 LocalAnchor;
        public float3 LocalDirection;

        public float3 Impulse;
    }
}

/*
 * ECS component, named as a singleton, holding two float coefficients for correcting and damping
 * the ground collider.
 */
using Unity.Entities;

namespace Drasario.Physics.DOTS
{
    public struct ConstrainedDynamicsSingletonComponentData : IComponentData
    {
        public float GroundColliderProportionalCorrectionCoefficient;
        public float GroundColliderRaisingDamperCoefficient;
    }
}

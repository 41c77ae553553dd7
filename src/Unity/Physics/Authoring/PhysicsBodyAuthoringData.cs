using Unity.Entities;
using Unity.Physics;
using Unity.Physics.Authoring;
using Unity.Physics.Extensions;

namespace Unity.Physics.Authoring
{
    /// <summary>
    /// Temporary baking component carrying body mass data: a dynamic flag, the mass, and a custom
    /// mass distribution paired with a flag that overrides the default.
    /// </summary>
    [TemporaryBakingType]
    public struct PhysicsBodyAuthoringData : IComponentData
    {
        public bool IsDynamic;
        public float Mass;

        public bool OverrideDefaultMassDistribution;
        public MassDistribution CustomMassDistribution;
    }
}

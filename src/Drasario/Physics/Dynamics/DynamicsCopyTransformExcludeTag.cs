using Unity.Entities;

namespace Drasario.Physics.Dynamics
{
    /// <summary>
    /// An entity with this tag keeps its scene transform: LocalToWorldCopyTransformSystem leaves it
    /// out.
    /// </summary>
    public struct DynamicsCopyTransformExcludeTag : IComponentData
    {
    }
}

/*
 * Plays back the destroy commands recorded by MeshColliderCreationSystem after that system runs
 * and before the physics group in the same fixed step.
 */
using Unity.Entities;
using Unity.Physics.Systems;

namespace Drasario.TrackNetwork
{
    [WorldSystemFilter(WorldSystemFilterFlags.Editor | WorldSystemFilterFlags.Default)]
    [UpdateInGroup(typeof(FixedStepSimulationSystemGroup))]
    [UpdateAfter(typeof(MeshColliderCreationSystem))]
    [UpdateBefore(typeof(PhysicsSystemGroup))]
    public class TrackMeshColliderEntityCommandBufferSystem : EntityCommandBufferSystem
    {
    }
}

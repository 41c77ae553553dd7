/*
 * ECS system group stepped inside the fixed-step simulation group after PhysicsSystemGroup, so its
 * member systems see that step's physics results.
 */
using Unity.Entities;
using UnityEngine.Scripting;
using Unity.Physics.Systems;

namespace Drasario.Physics {
    [UpdateInGroup(typeof(FixedStepSimulationSystemGroup))]
    [UpdateAfter(typeof(PhysicsSystemGroup))]
    public class PostPhysicsUpdateSystemGroup : ComponentSystemGroup {
        [Preserve]
        public PostPhysicsUpdateSystemGroup() { }
    }
}

using Unity.Entities;
using UnityEngine.Scripting;

namespace Drasario.Physics.Dynamics
{
    /// <summary>
    /// This group will always run after the PhysicsSystemGroup.
    /// </summary>
    [UpdateInGroup(typeof(PostPhysicsUpdateSystemGroup))]
    public class CollisionSystemGroup : ComponentSystemGroup
    {
        /// <summary>
        /// Preserve keeps the parameterless constructor from being stripped, since the world
        /// creates groups by reflection.
        /// </summary>
        [Preserve]
        public CollisionSystemGroup() : base() { }
    }

    /// <summary>
    /// Ordered first in PreDynamics but after RaycastSystemGroup, which is also OrderFirst, so
    /// ground infos are updated from the raycast results of the same step.
    /// </summary>
    [UpdateInGroup(typeof(PreDynamicsUpdateSystemGroup), OrderFirst = true)]
    [UpdateAfter(typeof(RaycastSystemGroup))]
    public class DynamicsGroundInfosUpdateSystemGroup : ComponentSystemGroup
    {
        [Preserve]
        public DynamicsGroundInfosUpdateSystemGroup() : base() { }
    }

    /// <summary>
    /// Main dynamics group inside the fixed step; the Pre and Post groups below order themselves
    /// around it.
    /// </summary>
    [UpdateInGroup(typeof(FixedStepSimulationSystemGroup))]
    public class DynamicsUpdateSystemGroup : ComponentSystemGroup
    {
        [Preserve]
        public DynamicsUpdateSystemGroup() : base() { }
    }

    /// <summary>
    /// This group will always run before the DynamicsUpdateSystemGroup.
    /// </summary>
    [UpdateInGroup(typeof(FixedStepSimulationSystemGroup))]
    [UpdateBefore(typeof(DynamicsUpdateSystemGroup))]
    public class PreDynamicsUpdateSystemGroup : ComponentSystemGroup
    {
        [Preserve]
        public PreDynamicsUpdateSystemGroup() : base() { }
    }

    /// <summary>
    /// This group will always run after the DynamicsUpdateSystemGroup.
    /// </summary>
    [UpdateInGroup(typeof(FixedStepSimulationSystemGroup))]
    [UpdateAfter(typeof(DynamicsUpdateSystemGroup))]
    [UpdateBefore(typeof(DynamicsToPhysicsUpdateSystem))]
    public class PostDynamicsUpdateSystemGroup : ComponentSystemGroup
    {
        [Preserve]
        public PostDynamicsUpdateSystemGroup() : base() { }
    }

    /// <summary>
    /// This group will always run at the beginning of the PreDynamicsUpdateSystemGroup.
    /// </summary>
    [UpdateInGroup(typeof(PreDynamicsUpdateSystemGroup), OrderFirst = true)]
    public class RaycastSystemGroup : ComponentSystemGroup
    {
        [Preserve]
        public RaycastSystemGroup() : base() { }
    }

    /// <summary>
    /// This group will always run at the end of the PostDynamicsUpdateSystemGroup.
    /// </summary>
    [UpdateInGroup(typeof(PostDynamicsUpdateSystemGroup), OrderLast = true)]
    public class SyncMultiplayerDynamicsUpdateSystemGroup : ComponentSystemGroup
    {
        [Preserve]
        public SyncMultiplayerDynamicsUpdateSystemGroup() : base() { }
    }

    /// <summary>
    /// Runs in the post fixed-step group, so exports see the state after all fixed-step dynamics.
    /// </summary>
    [UpdateInGroup(typeof(Drasario.DOTS.PostFixedStepSimulationSystemGroup))]
    public class ExportSystemGroup : ComponentSystemGroup
    {
        [Preserve]
        public ExportSystemGroup() : base() { }
    }
}

/*
 * Declares empty system groups that place systems at fixed points of the frame. They sit before
 * and after the begin command buffer of the fixed-step group, at the end of a fixed step, before
 * the fixed-step group and the simulation begin command buffer, and after the fixed-step and
 * transform groups.
 */
using Unity.Entities;

namespace Drasario.DOTS
{
    /// <summary>
    /// Runs last in each fixed step but still before its end command buffer, so commands recorded
    /// here play back in the same step.
    /// </summary>
    [UpdateInGroup(typeof(FixedStepSimulationSystemGroup), OrderLast = true)]
    [UpdateBefore(typeof(EndFixedStepSimulationEntityCommandBufferSystem))]
    public class LateFixedStepUpdateSystemGroup : ComponentSystemGroup
    {
        [UnityEngine.Scripting.Preserve]
        public LateFixedStepUpdateSystemGroup() {}
    }

    /// <summary>
    /// Sits between the begin command buffer system and the begin callback system, so it sees that
    /// buffer's changes already applied.
    /// </summary>
    [UpdateInGroup(typeof(FixedStepSimulationSystemGroup), OrderFirst = true)]
    [UpdateAfter(typeof(BeginFixedStepSimulationEntityCommandBufferSystem))]
    [UpdateBefore(typeof(BeginFixedStepSimulationCallbackSystem))]
    public class PostBeginFixedStepSimulationEntityCommandBufferSystemGroup : ComponentSystemGroup
    {
        [UnityEngine.Scripting.Preserve]
        public PostBeginFixedStepSimulationEntityCommandBufferSystemGroup() {}
    }

    [UpdateInGroup(typeof(SimulationSystemGroup))]
    [UpdateAfter(typeof(FixedStepSimulationSystemGroup))]
    public class PostFixedStepSimulationSystemGroup : ComponentSystemGroup
    {
        [UnityEngine.Scripting.Preserve]
        public PostFixedStepSimulationSystemGroup() {}
    }

    [UpdateInGroup(typeof(SimulationSystemGroup))]
    [UpdateAfter(typeof(Unity.Transforms.TransformSystemGroup))]
    public class PostTransformSystemGroup : ComponentSystemGroup
    {
        [UnityEngine.Scripting.Preserve]
        public PostTransformSystemGroup() {}
    }

    /// <summary>
    /// Runs ahead of the begin command buffer system, so commands it records there play back in the
    /// same fixed step.
    /// </summary>
    [UpdateInGroup(typeof(FixedStepSimulationSystemGroup), OrderFirst = true)]
    [UpdateBefore(typeof(BeginFixedStepSimulationEntityCommandBufferSystem))]
    public class PreBeginFixedStepSimulationEntityCommandBufferSystemGroup : ComponentSystemGroup
    {
        [UnityEngine.Scripting.Preserve]
        public PreBeginFixedStepSimulationEntityCommandBufferSystemGroup() {}
    }

    [UpdateInGroup(typeof(SimulationSystemGroup), OrderFirst = true)]
    [UpdateBefore(typeof(BeginSimulationEntityCommandBufferSystem))]
    public class PreBeginSimulationEntityCommandBufferSystemGroup : ComponentSystemGroup
    {
        [UnityEngine.Scripting.Preserve]
        public PreBeginSimulationEntityCommandBufferSystemGroup() {}
    }

    /// <summary>
    /// Runs in each frame after the simulation begin command buffer and before any fixed step runs.
    /// </summary>
    [UpdateInGroup(typeof(SimulationSystemGroup), OrderFirst = true)]
    [UpdateBefore(typeof(FixedStepSimulationSystemGroup))]
    [UpdateAfter(typeof(BeginSimulationEntityCommandBufferSystem))]
    public class PreFixedStepSimulationSystemGroup : ComponentSystemGroup
    {
        [UnityEngine.Scripting.Preserve]
        public PreFixedStepSimulationSystemGroup() {}
    }
}

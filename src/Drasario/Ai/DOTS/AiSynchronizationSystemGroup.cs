using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    /// <summary>
    /// Place any systems that update AI data in this subgroup. (e.g SensorSystemGroup)
    /// </summary>
    [UpdateInGroup(typeof(GCU3EarlyPresentationSystemGroup))]
    [UpdateAfter(typeof(GCU3AiSensorsUpdateSystem))]
    //The AiSynchronizationSystemGroup is within the GCU3EarlyPresentationSystemGroup so that it 
    //gets registered as a TransformSystemGroup, which allows us to use various helpers used in the
    //physics system. We want them updated as early as possible since we don't have a more dedicated
    //group for ai data synchronization, though it's mostly meant for AI sensors/inputs.
    public partial class AiSynchronizationSystemGroup : ComponentSystemGroup
    {
    }
}

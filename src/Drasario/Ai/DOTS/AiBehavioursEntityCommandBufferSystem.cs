/*
 * Declares an entity command buffer system in the AI synchronization group;
 * AiBehavioursInitializationSystem is ordered after it.
 */
using Unity.Entities;
using UnityEngine.Scripting;

namespace Drasario.Ai.DOTS {
    [UpdateInGroup(typeof(AiSynchronizationSystemGroup))]

    public class AiBehavioursEntityCommandBufferSystem : EntityCommandBufferSystem {
        [Preserve]
        public AiBehavioursEntityCommandBufferSystem() {}
    }
}

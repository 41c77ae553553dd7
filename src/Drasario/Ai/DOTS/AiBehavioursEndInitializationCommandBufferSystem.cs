/*
 * Declares an entity command buffer system in the AI synchronization group;
 * AiBehavioursInitializationSystem is ordered before it.
 */
using Unity.Entities;
using UnityEngine.Scripting;

namespace Drasario.Ai.DOTS {
    [UpdateInGroup(typeof(AiSynchronizationSystemGroup))]

    public class AiBehavioursEndInitializationCommandBufferSystem : EntityCommandBufferSystem {
        [Preserve]
        public AiBehavioursEndInitializationCommandBufferSystem() { }
    }
}

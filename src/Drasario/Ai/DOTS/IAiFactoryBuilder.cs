/*
 * Base for builders that record an AI's setup into an entity command buffer through Build; Dispose
 * does nothing unless a subclass overrides it.
 */
using Unity.Entities;

namespace Drasario.Ai.DOTS {
    public abstract class IAiFactoryBuilder : System.IDisposable {
        public abstract void Build(EntityCommandBuffer entityCommandBuffer, IAiCreationParameters creationParameters, in BuiltAiInfo builtAiInfo);

        public IAiFactoryBuilder() { }

        public virtual void Dispose() { }

        public void AddHeatmapComponents(EntityCommandBuffer entityCommandBuffer, in BuiltAiInfo builtAiInfo) {
        }
    }
}

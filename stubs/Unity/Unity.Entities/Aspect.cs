// Stand-in for Unity Entities (IAspect and its attributes): not the package; an aspect's RefRW/RefRO,
// Entity and buffer fields are filled for each entity when a job takes it as a parameter.
using System;

namespace Unity.Entities
{
    public interface IAspect { }

    public interface IAspectCreate<T> where T : IAspect
    {
        T CreateAspect(Entity entity, ref SystemState system);
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class OptionalAttribute : Attribute { }
}

// Stand-in for Unity Entities (small attributes and registries the game names): not the package.
using System;

namespace Unity.Entities
{
    /// <summary>Marks an IJobEntity whose Execute parameters do not form its query (the query is given when scheduled).</summary>
    [AttributeUsage(AttributeTargets.Struct | AttributeTargets.Method)]
    public sealed class WithoutDefaultQueryAttribute : Attribute { }

    /// <summary>The package's per-assembly registry of generated type data; nothing is generated here.</summary>
    public class TypeRegistry { }
}

namespace Unity.Entities.Serialization
{
    /// <summary>The package's entity-scene serializer; its namespace is imported by the game, nothing is called.</summary>
    public static class SerializeUtility
    {
        public const int CurrentFileFormatVersion = 0;
    }
}

namespace Unity.Entities.LowLevel.Unsafe
{
    /// <summary>The package's untyped buffer view; its namespace is imported by the game, nothing is called.</summary>
    public struct UnsafeUntypedBufferAccessor
    {
        public int Length => 0;
    }
}

namespace Unity.Entities.Exposed
{
    /// <summary>The package's exposed internals; its namespace is imported by the game, nothing is called.</summary>
    public static class WorldExposedExtensions
    {
        public static ulong GetWorldSequenceNumber(this World world) => world.SequenceNumber;
    }
}

namespace Unity.Entities.Conversion
{
    /// <summary>The package's old conversion helpers; its namespace is imported by the game, nothing is called.</summary>
    public static class ConversionUtility { }
}

namespace Unity.Entities.Hybrid.Systems
{
    /// <summary>The package's hybrid systems; its namespace is imported by the game, nothing is called.</summary>
    public static class HybridSystems { }
}

namespace Unity.Entities.Extensions
{
    /// <summary>The package's extension helpers; its namespace is imported by the game, nothing is called.</summary>
    public static class EntityExtensions { }
}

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


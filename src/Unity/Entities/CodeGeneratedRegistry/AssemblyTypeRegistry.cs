#pragma warning disable
using Unity.Entities;
using UnityEngine.Scripting;

namespace Unity.Entities.CodeGeneratedRegistry
{
    /// <summary>
    /// Registry of all type indices for this assembly
    /// </summary>
    [Preserve]
    public unsafe class AssemblyTypeRegistry
    {
        /// <summary>
        /// Readonly static. It is not assigned anywhere in this class.
        /// </summary>
        public static readonly TypeRegistry TypeRegistry;
    }
}

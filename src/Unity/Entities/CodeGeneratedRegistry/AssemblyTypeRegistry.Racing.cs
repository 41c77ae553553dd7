/*
 * Holds a static readonly TypeRegistry; the Preserve attribute stops Unity code stripping from
 * removing the class.
 */
namespace Unity.Entities.CodeGeneratedRegistry
{
    [UnityEngine.Scripting.Preserve]
    public class AssemblyTypeRegistry
    {
        public static readonly TypeRegistry TypeRegistry;
    }
}

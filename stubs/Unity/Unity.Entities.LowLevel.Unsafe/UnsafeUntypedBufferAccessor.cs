// Stand-in for Unity Entities (Unity.Entities.LowLevel.Unsafe.UnsafeUntypedBufferAccessor): not the package; the game imports this namespace and calls nothing in it.
namespace Unity.Entities.LowLevel.Unsafe
{
    /// <summary>The package's untyped buffer view; its namespace is imported by the game, nothing is called.</summary>
    public struct UnsafeUntypedBufferAccessor { }
}

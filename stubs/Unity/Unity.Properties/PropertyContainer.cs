// Stand-in for Unity Properties (Unity.Properties): not the package; the physics authoring code imports its
// namespace and calls nothing in it.
namespace Unity.Properties
{
    /// <summary>The package's entry point for visiting properties; nothing of it is called.</summary>
    public static class PropertyContainer { }
}

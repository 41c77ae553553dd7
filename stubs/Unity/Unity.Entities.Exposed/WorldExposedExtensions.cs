// Stand-in for Unity Entities (Unity.Entities.Exposed.WorldExposedExtensions): not the package; the game imports this namespace and calls nothing in it.
namespace Unity.Entities.Exposed
{
    /// <summary>The package's exposed internals; its namespace is imported by the game, nothing is called.</summary>
    public static class WorldExposedExtensions { }
}

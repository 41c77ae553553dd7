// Stand-in for Unity Entities (Unity.Entities.Hybrid.Systems): not the package; the game imports this namespace and calls nothing in it.
namespace Unity.Entities.Hybrid.Systems
{
    /// <summary>The package's hybrid systems; its namespace is imported by the game, nothing is called.</summary>
    public static class HybridSystems { }
}

// Stand-in for Unity Entities (Unity.Entities.Extensions): not the package; the game imports this namespace and calls nothing in it.
namespace Unity.Entities.Extensions
{
    /// <summary>The package's extension helpers; its namespace is imported by the game, nothing is called.</summary>
    public static class EntityExtensions { }
}

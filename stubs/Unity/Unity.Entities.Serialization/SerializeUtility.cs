// Stand-in for Unity Entities (Unity.Entities.Serialization.SerializeUtility): not the package; the game imports this namespace and calls nothing in it.
namespace Unity.Entities.Serialization
{
    /// <summary>The package's entity-scene serializer; its namespace is imported by the game, nothing is called.</summary>
    public static class SerializeUtility { }
}

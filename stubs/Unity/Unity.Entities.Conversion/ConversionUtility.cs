// Stand-in for Unity Entities (Unity.Entities.Conversion): not the package; the game imports this namespace and calls nothing in it.
namespace Unity.Entities.Conversion
{
    /// <summary>The package's old conversion helpers; its namespace is imported by the game, nothing is called.</summary>
    public static class ConversionUtility { }
}

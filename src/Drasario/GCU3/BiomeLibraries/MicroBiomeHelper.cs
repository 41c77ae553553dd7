/*
 * Shortens a library type name for output by stripping a trailing AssetLibrary and then renaming
 * PrefabSpawn to Props. PrefabSpawnAssetLibrary becomes Props and ClutterAssetLibrary becomes
 * Clutter.
 */
namespace Drasario.GCU3.BiomeLibraries
{
public class MicroBiomeHelper
{
    public static string SimplifyLibraryTypeName(string className)
    {
        if (className.EndsWith("AssetLibrary"))
        {
            className = className.Remove(className.Length-"AssetLibrary".Length);
        }
        if (className == "PrefabSpawn")
        {
            className = "Props";
        }

        return className;
    }
}
}

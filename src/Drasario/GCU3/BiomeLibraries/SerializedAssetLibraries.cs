/*
 * Writes a dictionary that maps library type names to lists of asset names, one string list per
 * entry. Each list is labelled with its key shortened by MicroBiomeHelper.SimplifyLibraryTypeName,
 * and entries come out in the dictionary's enumeration order.
 */
using System.Collections.Generic;
using Drasario.Serialization;

namespace Drasario.GCU3.BiomeLibraries
{
public struct SerializedAssetLibraries : ISerializable
{
    private Dictionary<string, List<string>> _assetLibraries;

    public SerializedAssetLibraries(Dictionary<string, List<string>> assetLibraries)
    {
        _assetLibraries = assetLibraries;
    }

    public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
    {
        foreach (var assetLibrary in _assetLibraries)
        {
            var assetsNames = assetLibrary.Value;
            var simplifiedLibraryName = MicroBiomeHelper.SimplifyLibraryTypeName(assetLibrary.Key);

            serializer.Serialize(ref assetsNames, simplifiedLibraryName);
        }
    }
}
}

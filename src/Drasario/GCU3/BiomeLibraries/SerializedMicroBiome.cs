/*
 * Plain value built by MicroBiome.Serialize that holds a micro biome's id, its material entries
 * and its grouped library names. Its Serialize writes the id under uniqueId, then the materials as
 * an object list under Materials, then the library dictionary wrapped in SerializedAssetLibraries
 * under AssetLibraries.
 */
using System.Collections.Generic;
using Drasario.Core;
using Drasario.Serialization;

namespace Drasario.GCU3.BiomeLibraries
{
public struct SerializedMicroBiome : ISerializable
{
    private UniqueId _uniqueId;
    private List<SerializableStructure> _serializedMaterials;
    private Dictionary<string, List<string>> _serializedAssetLibraries;

    public SerializedMicroBiome(UniqueId uid, List<SerializableStructure> serializedMaterials, Dictionary<string, List<string>> serializedAssetLibraries)
    {
        _uniqueId = uid;
        _serializedMaterials = serializedMaterials;
        _serializedAssetLibraries = serializedAssetLibraries;
    }

    public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
    {
        _uniqueId.Serialize(serializer, "uniqueId");
        serializer.SerializeObjects(ref _serializedMaterials, "Materials");

        var assetLibraries = new SerializedAssetLibraries(_serializedAssetLibraries);
        serializer.SerializeObject(ref assetLibraries, "AssetLibraries");
    }
}
}

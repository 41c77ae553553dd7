/*
 * Declares a spawn-info subclass that adds nothing to PrefabSpawnInfo, and a library whose
 * AssetLibrary is always null.
 */
using System;
using Drasario.Common;


namespace Drasario.Terrain
{
    [Serializable]
    public class InstancedPrefabSpawnInfo : PrefabSpawnInfo
    {
    }
        
    public class InstancedPrefabSpawnLibrary
    {
        public string name => "TO REMOVE";
        public SerializableAssetLibrary AssetLibrary => null;
    }
}

/*
 * Defines a GameObject asset library that exchanges its entries through ISerializer under the key
 * returned by GetName, plus a concrete subclass that can be created from the editor's asset menu.
 * When reading, the element list is reset before the exchange. Spawn and Unspawn on this library
 * only log an error, and Spawn returns 0.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Terrain
{
    /// <summary>
    /// The attribute adds a Create menu entry that makes a new asset named PrefabSpawnAssetLibrary.
    /// </summary>
    [CreateAssetMenu(fileName = "PrefabSpawnAssetLibrary", menuName = "Drasario/Terrain/Spawn libraries/Prefab spawn asset library", order = 0)]
    public class PrefabSpawnAssetLibrary : PrefabSpawnAssetLibraryBase
    {
        public override void Reset()
        {
 
        }

        public override void Cleanup()
        {
            
        }
    }

    [Serializable]
    public class PrefabSpawnAssetLibraryBase : SerializableAssetLibrary<GameObject>, ISerializable
    {
        public struct SerializableProp : ISerializable
        {
            public string Guid;
            public string Name;
            public List<string> Paths;
            /// <summary>
            /// Writes the GUID and name, then one entry per path keyed by its index, so the third
            /// path goes under "Path_2". Paths must be non-null because its Count drives the loop.
            /// </summary>
            public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
            {
                serializer.Serialize(ref Guid, "guid");
                serializer.Serialize(ref Name, "Name");
                for (int i = 0; i < Paths.Count; i++)
                {
                    string path = Paths[i];
                    serializer.Serialize(ref path, "Path_" + i);
                }
            }
        }
        
        public override void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            // Reading starts from an empty element list, so previously held elements are dropped.
            if (serializer.IsReading())
            {
                SerializableElements = new List<GameObject>();
            }

            List<SerializableProp> elements = new List<SerializableProp>();
            serializer.SerializeObjects(ref elements, GetName());
        }
        
        public override void Reset()
        {
 
        }

        public virtual int Spawn(Transform parent, ISpawnSeedBase seed)
        {
            IDrasarioLogger.LogError<TerrainTags>(GetType().Name, "Spawn shouldn't be called for the PrefabSpawnAssetLibraryBase. Spawn is Handled through the MultiInstanceSpawnSeed and cluster instancing. The standard seeds that points to a InstancedPrefabSpawnLibrary should have been used during cooking and removed.");
            return 0;
        }
        public virtual void Unspawn(int instanceHandle)
        {
            IDrasarioLogger.LogError<TerrainTags>(GetType().Name, "Unspawn shouldn't be called for the PrefabSpawnAssetLibraryBase. Spawn is Handled through the MultiInstanceSpawnSeed and cluster instancing. The standard seeds that points to a InstancedPrefabSpawnLibrary should have been used during cooking and removed.");
        }    
        
        public virtual void Cleanup()
        {
            
        }

        /// <summary>
        /// The returned string is the key Serialize uses for the element list.
        /// </summary>
        public override string GetName()
        {
            return "SpawnInstances";
        }
        
    }
}

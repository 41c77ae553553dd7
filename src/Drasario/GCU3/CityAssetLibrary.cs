/*
 * Holds the spawn-library settings for city props: a serialized preset id and a lazily built list
 * of CityAssetLibraryElement components read from the base class's SerializableElements. Props are
 * not spawned one by one here: Spawn and Unspawn only log an error, and Cleanup and Reset do
 * nothing.
 */
using System;
using System.Collections.Generic;
using Drasario.Core;
using Drasario.Serialization;
using UnityEngine;
using Drasario.Terrain;
using Drasario.GCU3;
using Drasario.Core.Game;
using UnityEngine.AddressableAssets;
using Drasario.Common;

namespace Drasario.GCU3 
{
    [Serializable]
    [CreateAssetMenu(fileName = "CityAssetLibrary", menuName = "Drasario/Terrain/Spawn libraries/City asset library", order = 0)]
    public class CityAssetLibrary : PrefabSpawnAssetLibrary
    {
        [SerializeField]
        private int _libPresetID = 0;

        /// <summary>
        /// Cache for GetCityAssetLibraryElements. It has no SerializeField attribute, so Unity does
        /// not save it; it starts null after load and is built on first use.
        /// </summary>
        private List<CityAssetLibraryElement> _cityAssetLibraryElements;

        public int LibPresetID => _libPresetID;

        public List<CityAssetLibraryElement> GetCityAssetLibraryElements()
        {
            // The cache is rebuilt when it is null or when its count differs from
            // SerializableElements. Entries without the component and repeated components are
            // dropped, so with 3 entries of which one lacks it the cache holds 2, never matches 3,
            // and is rebuilt on every call.
            if(_cityAssetLibraryElements ==  null || _cityAssetLibraryElements.Count != SerializableElements.Count)
            {
                _cityAssetLibraryElements = new List<CityAssetLibraryElement>();
                for (int i = 0; i < SerializableElements.Count; ++i)
                {
                    CityAssetLibraryElement element = SerializableElements[i].GetComponent<CityAssetLibraryElement>();
                    if(element != null && !_cityAssetLibraryElements.Contains(element))
                        _cityAssetLibraryElements.Add( element);
                }
            }
            return _cityAssetLibraryElements;
        }

        /// <inheritdoc cref="Spawn(Transform, ISpawnSeedBase)"/>
        public override int Spawn(Transform parent, ISpawnSeedBase seed)
        {
            // Logs the error and returns 0 without creating any instance.
            IDrasarioLogger.LogError<TerrainTags>(GetType().Name,
                $"Spawn shouldn't be called for the {nameof(InstancedPrefabSpawnLibrary)}. Spawn is Handled through the {nameof(MultiInstanceSpawnSeed)} and cluster instancing. The standard seeds that points to a {nameof(CityAssetLibrary)} should have been used during cooking and removed.");
            return 0;
        }

        /// <inheritdoc cref="Unspawn(int)"/>
        public override void Unspawn(int instanceHandle)
        {
            IDrasarioLogger.LogError<TerrainTags>(GetType().Name,
                $"Unspawn shouldn't be called for the {nameof(InstancedPrefabSpawnLibrary)}. Spawn is Handled through the {nameof(MultiInstanceSpawnSeed)} and cluster instancing. The standard seeds that points to a {nameof(CityAssetLibrary)} should have been used during cooking and removed.");
        }

        /// <inheritdoc cref="Cleanup"/>
        public override void Cleanup()
        {
        }

        /// <inheritdoc cref="Reset"/>
        public override void Reset()
        {
        }
    }
}

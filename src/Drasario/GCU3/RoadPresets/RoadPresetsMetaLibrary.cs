/*
 * Stores, as an editor-creatable asset, two serialized lists: terrain material asset libraries and
 * terrain big-file names. The library list is returned as the live list, so callers can add or
 * remove entries. The name list is returned through a new read-only wrapper on every access.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Drasario.Serialization;
using Drasario.Terrain;
using UnityEngine;

namespace Drasario.GCU3.RoadPresets
{
    [CreateAssetMenu(fileName = "NewRoadPresetsMetaLibrary", menuName = "Drasario/Terrain/RoadPresetsMetaLibrary")]
    public class RoadPresetsMetaLibrary : ScriptableObject, ISerializable
    {
        /// <summary>
        /// Keep this string equal to the name of the serialized name-list field below, because code
        /// that finds the field by its name relies on the match.
        /// </summary>
        public const string BIGFILES_LIST_SERIALIZED_NAME = "_terrainBigFileNamesList";
        public List<TerrainMaterialAssetLibrary> RoadPresetsLibrariesList => _roadPresetsLibrariesList;
        /// <summary>
        /// Each access allocates a new wrapper, but the wrapper is a view over the same list, not a
        /// copy.
        /// </summary>
        public ReadOnlyCollection<string> TerrainBigFileNamesList => new ReadOnlyCollection<string>(_terrainBigFileNamesList);
        
        #region Members
        [SerializeField]
        private List<TerrainMaterialAssetLibrary> _roadPresetsLibrariesList = new List<TerrainMaterialAssetLibrary>();
        [SerializeField]
        private List<string> _terrainBigFileNamesList = new List<string>();
        #endregion
        
        public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            throw new System.NotImplementedException();
        }
    }
}

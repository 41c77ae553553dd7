/*
 * ScriptableObject form of a terrain material. It carries a GUID plus the same texture GUIDs,
 * per-texture opacity, tiling and offset, height, tiling per meter, hex tiling and atlas settings
 * as TerrainMaterial. Its nested TerrainMaterialTextureType enum is the key the big file code uses
 * to choose a texture array, a texture size and format, and a per-material index slot.
 */
using Drasario.Serialization;
using Drasario.Common;
using UnityEngine;

namespace Drasario.Terrain
{
    [System.Serializable]
    [CreateAssetMenu(fileName = "TerrainMaterialScriptableObject", menuName = "Drasario/Terrain/Material asset", order = 0)]
    public class TerrainMaterialScriptableObject: ScriptableObject, SerializableAssetLibraryElement, ISerializable
    {
        [SerializeField]
        DrasarioGUID _guid;
        [SerializeField]
        string _colorMapGUID;
        [SerializeField]
        string _MRAOHMapGUID;
        [SerializeField]
        string _normalMapGUID;

        [SerializeField]
        float _heightOffset;

        bool _ignoreAtlasPlacement;

        /// <summary>
        /// The values are explicit, so reordering the members does not change them. The big file
        /// switches match each member by name, and their case order differs from the order here.
        /// </summary>
        public enum TerrainMaterialTextureType
        {
            ColorMap = 0,
            NormalMap = 1,
            MRAOHMap = 2
        }

        void OnValidate()
        {
        }

        public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {

        }

        public void IgnoreAtlasPlacementInJSON() => _ignoreAtlasPlacement = true;

        public void CopyData(SerializableLibraryElement item)
        {

        }

        [SerializeField]
        float _colorMapOpacity = 1f;
        [SerializeField]
        Vector2 _colorMapTiling = Vector2.one;
        [SerializeField]
        Vector2 _colorMapOffset = Vector2.zero;

        [SerializeField]
        float _MRAOHMapOpacity = 1f;
        [SerializeField]
        Vector2 _MRAOHMapTiling = Vector2.one;
        [SerializeField]
        Vector2 _MRAOHMapOffset = Vector2.zero;

        [SerializeField]
        float _normalMapOpacity = 1f;
        [SerializeField]
        Vector2 _normalMapTiling = Vector2.one;
        [SerializeField]
        Vector2 _normalMapOffset = Vector2.zero;

        [SerializeField]
        float _heightScale = 1f;

        [SerializeField]
        float _tilingPerMeter = 0.5f;

        [SerializeField]
        bool _useHexTiling = true;

        [SerializeField]
        float _hexTilingRotationStrength = 1.5f;

        [SerializeField]
        int _atlasRowCount = 1;
        [SerializeField]
        int _atlasColumnCount = 1;
    }
}

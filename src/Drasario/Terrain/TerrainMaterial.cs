/*
 * Holds the editable settings of one terrain material as a serializable library element. These are
 * the GUIDs of its color, MRAOH and normal textures, per-texture opacity, tiling and offset,
 * height offset and scale, tiling per meter, hex tiling options and an atlas grid size. The same
 * set of values appears on TerrainMaterialScriptableObject and on the big file material records.
 */
using System;
using Drasario.Common;
using Drasario.Serialization;
using Drasario.Streaming;
using Drasario.Streaming.BigFile;
using UnityEngine;

namespace Drasario.Terrain
{
    [Serializable]
    public class TerrainMaterial : SerializableLibraryElement
    {
        [SerializeField]
        string _colorMapGUID;
        [SerializeField]
        string _MRAOHMapGUID;
        [SerializeField]
        string _normalMapGUID;

        [SerializeField]
        float _heightOffset;

        /// <summary>
        /// This field is private and has no SerializeField, so Unity does not store it; only
        /// IgnoreAtlasPlacementInJSON sets it, to true.
        /// </summary>
        bool _ignoreAtlasPlacement;
        public void IgnoreAtlasPlacementInJSON() => _ignoreAtlasPlacement = true;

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

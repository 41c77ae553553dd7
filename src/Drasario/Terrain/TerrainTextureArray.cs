/*
 * Manages a fixed-size GPU Texture2DArray as a pool of slices, giving out free slice indices and
 * filling them by GPU copies. A free list holds the unused indices: GetNewEntry takes one and
 * RemoveTexture gives one back. InsertTexture takes an index and copies a texture into it in one
 * call. Slices are written only through Graphics.CopyTexture, because the constructor uploads the
 * array and makes it non-readable. Release destroys the array and sets the free list to null, so
 * the entry methods must not be called after it.
 */
using System.Collections.Generic;
using System.Reflection;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using Drasario.Common;

namespace Drasario.Terrain
{
    public class TerrainTextureArray
    {
        private Texture2DArray _textureArray;
        private List<int> _freeList;
        public Texture2DArray TextureArray => _textureArray;
        public int MaxTextureCount =>_textureArray!=null ? _textureArray.depth : 0;
        /// <summary>
        /// Slices handed out are depth minus free entries: depth 8 with 3 free gives 5.
        /// </summary>
        public int InUseTextureCount => this._textureArray != null ?  this._textureArray.depth - this._freeList.Count : 0;

        public TerrainTextureArray(int sideSize, int nbTextures, GraphicsFormat format) : this(sideSize,nbTextures,format,false,FilterMode.Bilinear,1,0)
        { }
        public TerrainTextureArray(
            int sideSize, 
            int nbTextures, 
            GraphicsFormat format,
            bool useMips,
            FilterMode filterMode,
            int anisolevel, 
            float mipBias)
        {
            _textureArray = new Texture2DArray(
                sideSize,
                sideSize,
                nbTextures,
                format,
                useMips
                    ? TextureCreationFlags.MipChain | TextureCreationFlags.DontInitializePixels | TextureCreationFlags.DontUploadUponCreate
                    : TextureCreationFlags.DontInitializePixels | TextureCreationFlags.DontUploadUponCreate
                );
            if (_textureArray != null)
            {
                // GetCurrentMethod inside a constructor returns ".ctor", so every array gets that
                // name.
                _textureArray.name = MethodBase.GetCurrentMethod().Name;
                _textureArray.anisoLevel = anisolevel;
                _textureArray.filterMode = filterMode;
                _textureArray.mipMapBias = mipBias;
                _textureArray.wrapMode = TextureWrapMode.Repeat;
                // Uploads without rebuilding mips and drops the CPU copy, which is why later
                // writes go through GPU copies.
                _textureArray.Apply(false, true);
                _freeList = new List<int>(nbTextures);
                for (int i = 0; i < nbTextures; ++i)
                {
                    // Indices are added in descending order: 4 slices give [3,2,1,0], so the last
                    // element is slot 0.
                    _freeList.Add(nbTextures - i - 1);
                }
            }
        }

        public int InsertTexture(Texture texture, int srcStartMip = 0)
        {
            int index = this.GetNewEntry();
            this.CopyTextureToTextureArray(texture, index, srcStartMip);
            return index;
        }
        public int GetNewEntry()
        {
            if (this._freeList.Count == 0)
            {
                IDrasarioLogger.LogWarning<TerrainTags>(this.GetType().Name, "No more space in texture array");
                // InsertTexture then returns -1, and the copy is skipped because the index is
                // negative.
                return -1;
            }
            return this._freeList.RemoveLast();
        }

        public void ReplaceTexture(Texture newTexture, int index)
        {
            this.CopyTextureToTextureArray(newTexture, index);
        }

        public void RemoveTexture(int index)
        {
            // The index goes back to the free list without any checks, so it should come from
            // GetNewEntry and be returned only once.
            this._freeList.Add(index);
        }

        public void Release()
        {
            if (_textureArray != null)
            {
                // DestroyImmediate removes the texture at once instead of waiting for the end of
                // the frame.
                MonoBehaviour.DestroyImmediate(_textureArray);
            }
            _textureArray = null;
            _freeList = null;
        }

        private void CopyTextureToTextureArray(Texture texture, int indexInTextureArray, int srcStartMip = 0)
        {
            if (this._textureArray != null && indexInTextureArray >= 0)
            {
                if (srcStartMip == 0)
                {
                    // Copies every mip of source element 0 into the slice, so size, format and mip
                    // count must match the array.
                    UnityEngine.Graphics.CopyTexture(texture, 0, _textureArray, indexInTextureArray);
                }else
                {
                    // Copies mipmapCount levels starting at srcStartMip. For example, srcStartMip
                    // 1 with 3 array mips copies source mips 1, 2 and 3 into slice mips 0, 1 and
                    // 2, so the source needs at least srcStartMip plus mipmapCount levels.
                    for (int i = srcStartMip; i < this._textureArray.mipmapCount + srcStartMip; ++i)
                    {
                        UnityEngine.Graphics.CopyTexture(texture, 0, i, _textureArray, indexInTextureArray, i- srcStartMip);
                    }
                }
            }
        }
    }
}

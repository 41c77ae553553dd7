/*
 * Serializable descriptions for bindless textures: a container lists texture formats with sRGB
 * flags, a sampler holds anisotropy, wrap and filter settings, and a texture description pairs a
 * handle and a texture with an asset GUID.
 */
using UnityEngine;

namespace Drasario.Graphics
{
    [System.Serializable]
    public struct GraphicsBindlessTextureContainerDescription
    {
        public GraphicsBindlessTextureFormatDescription[] formats;
    }

    public struct GraphicsBindlessTextureDescription
    {
        public GraphicsBindlessTextureHandle handle;
        public GraphicsBindlessTexture texture;
        public AssetGUID guid;
    }

    [System.Serializable]
    public struct GraphicsBindlessTextureFormatDescription
    {
        public TextureFormat format;
        public bool srgb;
    }

    [System.Serializable]
    public struct GraphicsBindlessTextureSamplerDescription
    {
        public int anisoLevel;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
    }
}

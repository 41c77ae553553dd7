/*
 * Describes a render target for command buffers, together with the descriptor used to apply
 * resizes. The target is either a temporary texture addressed by a shader name id or an existing
 * texture. Each constructor sets IsTemporary and SupportMultiCommandBuffer. These two flags decide
 * how IsValid is judged and whether reading NameID logs an error.
 */
using Drasario.Common;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    public struct RenderTextureData
    {
        // Shader reference
        private int _nameID;
        public int NameID
        {
            get
            {
                // The error is only logged, and the id is still returned; SafeNameID reads the
                // same value without this check.
                if (SupportMultiCommandBuffer)
                {
                    IDrasarioLogger.LogError<GraphicsLogTag>("RenderTexture", $"Using NameID {_nameID} in an async scenario is not supported.", null);
                }
                return _nameID;
            }
        }
        
        public int SafeNameID => _nameID; 
        // GPU flag.
        public RenderTargetIdentifier RenderTargetID;
        // Used for apply resizes.
        public RenderTextureDescriptor Descriptor;

        /// <summary>
        /// Texel size of the part of the texture in use under dynamic resolution.
        /// </summary>
        public Vector4 DRSTexelSize => DynamicResolutionScaler.GetDRSSize(Descriptor).GetTextureTexelSize();
        
        public bool IsValid
        {
            get
            {
                if (IsTemporary)
                {
                    // Temporary targets are valid only for ids above zero, so Invalid, built with
                    // -1, and an id of 0 both report false.
                    return _nameID > 0;
                }
                else
                {
                    // Texture-backed targets are valid when their identifier differs from -1
                    // converted to a RenderTargetIdentifier.
                    return RenderTargetID != (RenderTargetIdentifier)(-1);
                }
            }
        }
        
        public bool IsTemporary;
        public bool SupportMultiCommandBuffer;

        public RenderTextureData(int nameID, RenderTextureDescriptor desc, bool supportsMultiCommandBuffer = false)
        {
            _nameID = nameID;
            Descriptor = desc;
            // With multi-command-buffer support the identifier comes from RenderTextureAllocator.
            // Otherwise it is built directly from the name id with mip 0 and depth slice -1.
            if (supportsMultiCommandBuffer)
                RenderTargetID = RenderTextureAllocator.RenderTargetID(nameID, -1);
            else
                RenderTargetID = new RenderTargetIdentifier(nameID, 0, CubemapFace.Unknown, -1);
            IsTemporary = true;
            SupportMultiCommandBuffer = supportsMultiCommandBuffer;
        }

        public RenderTextureData(RenderTexture texture, RenderTextureDescriptor desc)
        {
            // Texture-backed targets store -1 as the name id and turn on
            // SupportMultiCommandBuffer, so reading NameID on them logs an error.
            _nameID = -1;
            Descriptor = desc;
            RenderTargetID = new RenderTargetIdentifier(texture, 0, CubemapFace.Unknown, -1);
            IsTemporary = false;
            SupportMultiCommandBuffer = true;
        }

        public RenderTextureData(RenderTexture texture)
        {
            _nameID = -1;
            // A null texture gets an empty descriptor instead of reading texture.descriptor.
            Descriptor = (texture == null ? new RenderTextureDescriptor() : texture.descriptor);
            RenderTargetID = new RenderTargetIdentifier(texture, 0, CubemapFace.Unknown, -1);
            IsTemporary = false;
            SupportMultiCommandBuffer = true;
        }

        public RenderTextureData(Texture texture, RenderTextureDescriptor desc)
        {
            _nameID = -1;
            Descriptor = desc;
            RenderTargetID = new RenderTargetIdentifier(texture, 0, CubemapFace.Unknown, -1);
            IsTemporary = false;
            SupportMultiCommandBuffer = true;
        }

        public static readonly RenderTextureData Invalid = new RenderTextureData(-1, default, false);
    }
}

/*
 * Packs many textures into one square GPU texture whose regions come from the inherited quad tree,
 * where each node's viewport is held as fractions of the atlas. A caller first runs
 * TryGetTextureNodeDepth to pick a tree depth and mip range, then TryGetTextureNode to claim a
 * node at that depth, then UploadTextureNode to record GPU copies of each mip into the claimed
 * rectangle. The mip numbers from the first step must be passed through unchanged to the upload.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Experimental.Rendering;
using Drasario.Common;

namespace Drasario.Graphics
{
    public class GraphicsTextureAtlas : GraphicsQuadTree
    {
        private Texture _texture;
        private int _split;

        public Texture Texture { get { return _texture; } }

        /// <summary>
        /// The mip count is the full chain for one top-level tile (resolution / split) minus the
        /// levels that compressed blocks cannot represent; an uncompressed format strips none.
        /// </summary>
        public GraphicsTextureAtlas(string name, int resolution, int split, int depth, GraphicsFormat format, FilterMode filterMode, int anisoLevel, bool useRenderTexture = false)
            : this(name, resolution, split, depth, TextureHelper.GetTextureMipmapsCount(resolution / split) - GetStrippedMipCount(format, split), format, filterMode, anisoLevel, useRenderTexture)
        {
        }

        /// <summary>
        /// Both branches yield an unreadable, clamped, mipmapped texture whose contents are filled
        /// only by GPU copies later.
        /// </summary>
        public GraphicsTextureAtlas(string name, int resolution, int split, int depth, int mipCount, GraphicsFormat format, FilterMode filterMode, int anisoLevel, bool useRenderTexture = false)
            : base(split, depth)
        {
            if (useRenderTexture)
            {
                RenderTexture rt = new RenderTexture(resolution, resolution, 0, format, mipCount) { name = name };
                rt.filterMode = filterMode;
                rt.anisoLevel = anisoLevel;
                rt.wrapMode = TextureWrapMode.Clamp;
                rt.useMipMap = true;
                // Automatic mip generation is off because each mip level is copied in from the
                // source textures instead.
                rt.autoGenerateMips = false;
                rt.hideFlags = HideFlags.HideAndDontSave;
                rt.Create();
                _texture = rt;
            }
            else
            {
                Texture2D tex = new Texture2D(resolution, resolution, format, mipCount, TextureCreationFlags.None) { name = name };
                tex.filterMode = filterMode;
                tex.anisoLevel = anisoLevel;
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.hideFlags = HideFlags.HideAndDontSave;
                // Uploading once with makeNoLongerReadable drops the CPU-side copy; after this,
                // pixels can only be written on the GPU.
                tex.Apply(updateMipmaps: false, makeNoLongerReadable: true);
                _texture = tex;
            }

            _split = split;
        }

        public override void Dispose()
        {
            base.Dispose();
            // The base is disposed first, and then the texture is released through the helper,
            // which takes the field by reference.
            GraphicsHelper.DisposeTexture(ref _texture);
        }

        public RectInt GetNodeViewport(int nodeId)
        {
            Rect viewport = this[nodeId].viewport;

            // Scales the node's fractional viewport to texels, truncating; for example, with a
            // 4096 atlas, x = 0.25 gives 1024.
            return new RectInt((int)(viewport.x * _texture.width), (int)(viewport.y * _texture.height), (int)(viewport.width * _texture.width), (int)(viewport.height * _texture.height));
        }

        public Vector4 GetViewportUVs(RectInt viewport)
        {
            // Inverse of GetNodeViewport: texel rectangle to fractions packed as x, y, width,
            // height.
            return new Vector4((float)viewport.x / _texture.width, (float)viewport.y / _texture.height, (float)viewport.width / _texture.width, (float)viewport.height / _texture.height);
        }

        public bool TryGetTextureNodeDepth(Object optionalDebugObject, ref int width, ref int height, int mipCount, GraphicsFormat format, out int srcBaseMip, out int dstMaxMip, out int depth)
        {
            srcBaseMip = 0;
            dstMaxMip = 0;
            depth = 0;
            // CopyTexture moves raw data, so the source must share the atlas format exactly.
            if (format != _texture.graphicsFormat)
            {
                IDrasarioLogger.LogError<GraphicsLogTag>(nameof(GraphicsTextureAtlas), "Invalid format " + (optionalDebugObject != null ? ": " + optionalDebugObject.name : string.Empty), optionalDebugObject);
                return false;
            }

            int blockSize = GetBlockSize(format);
            if (width < blockSize || height < blockSize)
            {
                IDrasarioLogger.LogError<GraphicsLogTag>(nameof(GraphicsTextureAtlas), "Invalid size, smallest than compressed block size " + (optionalDebugObject != null ? ": " + optionalDebugObject.name : string.Empty), optionalDebugObject);
                return false;
            }

            int max = Mathf.Max(width, height);
            // The edge of a depth-0 tile in texels, for example 4096 / 4 = 1024.
            int split = _texture.width / Split;
            if (max <= split)
            {
                // Descends while the texture still fits in half the current tile; for a largest
                // side of 300 and tile 1024 it stops at depth 1 (tile 512), and never goes past
                // Depth - 1.
                while (max <= split / 2 && depth < Depth - 1)
                {
                    split /= 2;
                    depth++;
                }

                // Here the source's own mip 0 is copied, so srcBaseMip stays 0.
                dstMaxMip = GetMaxMipIndex(width, height, mipCount, _texture.graphicsFormat, _split);
                if (dstMaxMip < 0)
                {
                    IDrasarioLogger.LogError<GraphicsLogTag>(nameof(GraphicsTextureAtlas), "This should not happen", null);
                    return false;
                }

                return true;
            }

            // Too large for a top-level tile: skip source mips until it fits at depth 0. A 2048
            // source in a 1024 tile gives srcBaseMip 1 and width 1024.
            while (max > split)
            {
                srcBaseMip++;

                if (srcBaseMip >= mipCount)
                {
                    IDrasarioLogger.LogError<GraphicsLogTag>(nameof(GraphicsTextureAtlas), "Not enough mipmaps to fit into the atlas " + (optionalDebugObject != null ? ": " + optionalDebugObject.name : string.Empty), optionalDebugObject);
                    return false;
                }

                width /= 2;
                height /= 2;
                if (width < blockSize || height < blockSize)
                {
                    IDrasarioLogger.LogError<GraphicsLogTag>(nameof(GraphicsTextureAtlas), "Invalid size, can not fit into the atlas " + (optionalDebugObject != null ? ": " + optionalDebugObject.name : string.Empty), optionalDebugObject);
                    return false;
                }

                max = Mathf.Max(width, height);
            }

            // Only the mips left after skipping srcBaseMip levels remain available for copying.
            dstMaxMip = GetMaxMipIndex(width, height, mipCount - srcBaseMip, _texture.graphicsFormat, _split);
            return true;
        }

        public bool TryGetTextureNode(int width, int height, int depth, out int nodeId, out RectInt viewport)
        {
            viewport = new RectInt();
            if (!TryGetNode(depth, out nodeId))
                return false;

            viewport = GetNodeViewport(nodeId);
            // The depth from TryGetTextureNodeDepth should always leave a node big enough, so this
            // check only guards that agreement.
            if (width > viewport.width || height > viewport.height)
            {
                IDrasarioLogger.LogError<GraphicsLogTag>(nameof(GraphicsTextureAtlas), "This should not happen", null);
                return false;
            }

            // Shrinks the rectangle to the texture's real size while keeping the node's origin.
            viewport.width = width;
            viewport.height = height;
            return true;
        }

        public void UploadTextureNode(CommandBuffer cmdBuffer, Texture texture, RectInt viewport, int srcBaseMip, int dstMaxMip)
        {
            // Upload mip slices to the atlas
            for (int m = 0, srcMip = srcBaseMip; m <= dstMaxMip; m++)
            {
                // Copies the rectangle of source mip srcMip into atlas mip m; dstMaxMip is
                // inclusive.
                cmdBuffer.CopyTexture(texture, 0, srcMip, 0, 0, viewport.width, viewport.height, _texture, 0, m, viewport.x, viewport.y);

                // Each mip level halves every coordinate, using integer division that truncates.
                viewport.x /= 2;
                viewport.y /= 2;
                viewport.width /= 2;
                viewport.height /= 2;
                srcMip++;
            }
        }

        public static int GetStrippedMipCount(GraphicsFormat format, int split)
        {
            if (!GraphicsFormatUtility.IsCompressedFormat(format))
                return 0;

            // The number of mip levels below which a compressed block covers a whole top-level
            // tile: log2(blockSize * split), for example 4 × 4 = 16 gives 4.
            return Mathf.FloorToInt(Mathf.Log(GetBlockSize(format) * split, 2));
        }

        private static int GetMaxMipIndex(int width, int height, int mipCount, GraphicsFormat format, int split)
        {
            int strippedMipCount = GetStrippedMipCount(format, split);

            // We keep committing a full compressed block even if we sample less than it in the atlas
            int maxMipX = TextureHelper.GetTextureMipmapsCount(width) - strippedMipCount;
            int maxMipY = TextureHelper.GetTextureMipmapsCount(height) - strippedMipCount;

            // Takes the smaller axis, capped by the available mips, minus one to make it an index;
            // a result below zero means no mip can be copied.
            return Mathf.Min(Mathf.Min(maxMipX, maxMipY), mipCount) - 1;
        }

        /// <summary>
        /// Returns the format's larger block dimension in texels. TryGetTextureNodeDepth uses the
        /// result as the smallest allowed width or height.
        /// </summary>
        private static int GetBlockSize(GraphicsFormat format)
        {
            return (int)Mathf.Max(GraphicsFormatUtility.GetBlockWidth(format), GraphicsFormatUtility.GetBlockHeight(format));
        }
    }
}

/*
 * Owns one texture atlas in which each bound reflection probe gets an octahedral slot, and
 * publishes that atlas to shaders as a global texture with its texel size. Create builds the atlas
 * from quality settings, Bind reserves a square node for a probe sized by its resolution, Unbind
 * frees it, and Destroy releases the atlas and points the global at a white texture. NeedRecreate
 * tells the caller when new quality settings no longer match the existing atlas.
 */
using Drasario.Common;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    public class ReflectionProbesAtlas
    {
        public static readonly int MaximumTextureResolution = 2048;
        public static readonly int MaximumAtlasResolution = 8192;
        public static readonly int CubemapFaceCount = 6;
        
        ReflectionProbesAtlas.SlotResolution m_SlotResolution;
        GraphicsTextureAtlas _atlas;

        public int Count => _atlas.NodeCount;
        public ulong TotalMemory => (ulong)UnityEngine.Profiling.Profiler.GetRuntimeMemorySizeLong(_atlas.Texture);
        public RenderTexture Texture => _atlas.Texture as RenderTexture;
        
        public static GraphicsFormat GetGraphicsFormat(ReflectionProbeTextureFormat format)
        {
            int renderTextureFormat = format switch
            {
                ReflectionProbeTextureFormat.HDR_32bits => (int)RenderTextureFormat.RGB111110Float,
                ReflectionProbeTextureFormat.LDR => (int)RenderTextureFormat.ARGB32,
                _ => (int)RenderTextureFormat.ARGBHalf,
            };
            
            // The format is validated for read-write use; when that fails, an error is logged and
            // the validator's out value is returned as it is.
            if (TextureHelper.GetValidatedTextureFormat((RenderTextureFormat)renderTextureFormat, requireReadWrite: true, out _, out GraphicsFormat textureFormat))
            {
                return textureFormat;
            }
 
            IDrasarioLogger.LogError<GraphicsLogTag>("ReflectionProbesTextures", "Unsupported Format");
            return textureFormat;
        }

        /// <summary>
        /// A Half slot is twice the cubemap face resolution and a Full slot four times: a 128
        /// cubemap gives 256 or 512.
        /// </summary>
        public static int GetOctahedralResolutionMultiplier(ReflectionProbesAtlas.SlotResolution slotResolution)
        {
            return slotResolution == ReflectionProbesAtlas.SlotResolution.Half ? 2 : 4;
        }

        public static int GetOctahedralResolution(int cubeMapResolution, ReflectionProbesAtlas.SlotResolution slotResolution)
        {
            return cubeMapResolution * ReflectionProbesAtlas.GetOctahedralResolutionMultiplier(slotResolution);
        }
        
        /// <summary>
        /// The inverse of GetOctahedralResolution, rounded up to a power of two: an octahedral 600
        /// with Full slots gives 600/4 = 150, then 256.
        /// </summary>
        public static int GetCubemapResolution(int octahedralResolution, ReflectionProbesAtlas.SlotResolution slotResolution)
        {
            return TextureHelper.ComputeNextPowerOfTwo(octahedralResolution / ReflectionProbesAtlas.GetOctahedralResolutionMultiplier(slotResolution));
        }

        /// <summary>
        /// Divides the atlas width by the split and then by the resolution's integer value, with
        /// the size for a 128 cubemap as a lower bound. With width 8192, split 4, a divisor of 2
        /// and Full slots, 8192/4/2 = 1024 is above the bound of 512, so the result is 1024.
        /// </summary>
        public int GetOctahedralResolution(ReflectionProbeTextureResolution resolution)
        {
            int maxProbeTextureResolution = GetOctahedralResolution(128, m_SlotResolution);
            return UnityEngine.Mathf.Max(_atlas.Texture.width / _atlas.Split / (int)resolution, maxProbeTextureResolution);
        }
        
        public int GetCubemapResolution(ReflectionProbeTextureResolution resolution)
        {
            return GetCubemapResolution(GetOctahedralResolution(resolution), m_SlotResolution);
        }
        
        /// <summary>
        /// Asks the atlas for a square node of the probe's size with a depth count of 8, the same 8
        /// that Create passes. It fails when the atlas offers another size or fewer levels; on
        /// failure nodeId stays -1 and the viewport stays default.
        /// </summary>
        public bool Bind(in ReflectionProbeData probe, out int nodeId, out UnityEngine.RectInt viewport)
        {
            nodeId = -1;
            viewport = default;
            
            int textureSize = GetOctahedralResolution(probe.resolution);
            int width = textureSize;
            int height= textureSize;
            int count = 8;
            
            if (_atlas.TryGetTextureNodeDepth(null, ref width, ref height, count, _atlas.Texture.graphicsFormat, out _, out int depth, out int node))
            {
                if (width != textureSize || height != textureSize || depth + 1 < count)
                {
                    IDrasarioLogger.LogError<GraphicsLogTag>(GetType().Name, "Can not fit into atlas");
                    return false;
                }
                
                return _atlas.TryGetTextureNode(width, height, node, out nodeId, out viewport);
            }
            
            return false;
        }

        /// <summary>
        /// -1 marks a probe that never got a node, so it is ignored.
        /// </summary>
        public void Unbind(int nodeId)
        {
            if (nodeId != -1)
                _atlas.FreeNode(nodeId);
        }

        /// <summary>
        /// The atlas texture becomes the global shader texture right away; Update sets the same
        /// globals on a command buffer.
        /// </summary>
        public void Create(ReflectionProbesQuality quality)
        {
            m_SlotResolution = quality.AtlasSlotResolution;
            _atlas = new GraphicsTextureAtlas("Reflection Probes Atlas", 
                quality.AtlasResolution, quality.AtlasSplit, quality.AtlasDepth, 8, GetGraphicsFormat(quality.Format), FilterMode.Trilinear,
                anisoLevel: 1, useRenderTexture: true);
            
            UnityEngine.Shader.SetGlobalTexture(Uniforms.GlobalReflectionProbesTexture, _atlas.Texture);
            UnityEngine.Shader.SetGlobalVector(Uniforms.GlobalReflectionProbesTextureTexelSize, TextureHelper.GetTextureTexelSize(_atlas.Texture));
        }

        /// <summary>
        /// Can be called more than once; the globals are reset even when no atlas exists.
        /// </summary>
        public void Destroy()
        {
            UnityEngine.Shader.SetGlobalTexture(Uniforms.GlobalReflectionProbesTexture, UnityEngine.Texture2D.whiteTexture);
            UnityEngine.Shader.SetGlobalVector(Uniforms.GlobalReflectionProbesTextureTexelSize, UnityEngine.Vector4.zero);
            
            if (_atlas != null)
            {
                _atlas.Dispose();
                _atlas = null;
            }
        }

        /// <summary>
        /// Static, so shaders can get a white texture and a zero texel size even without an atlas.
        /// </summary>
        public static void BindEmptyTexture(CommandBuffer cmdBuffer)
        {
            cmdBuffer.SetGlobalTexture(Uniforms.GlobalReflectionProbesTexture, UnityEngine.Texture2D.whiteTexture);
            cmdBuffer.SetGlobalVector(Uniforms.GlobalReflectionProbesTextureTexelSize, UnityEngine.Vector4.zero);
        }

        public void Update(CommandBuffer cmdBuffer)
        {
            cmdBuffer.SetGlobalTexture(Uniforms.GlobalReflectionProbesTexture, _atlas.Texture);
            cmdBuffer.SetGlobalVector(Uniforms.GlobalReflectionProbesTextureTexelSize, TextureHelper.GetTextureTexelSize(_atlas.Texture));
        }

        /// <summary>
        /// Compares the format, width and split with the quality settings; a missing atlas or
        /// texture always needs recreating.
        /// </summary>
        public bool NeedRecreate(ReflectionProbesQuality quality)
        {
            GraphicsFormat expectedFormat = GetGraphicsFormat(quality.Format);
            return _atlas == null || _atlas.Texture == null ||
            _atlas.Texture.graphicsFormat != expectedFormat || _atlas.Texture.width != quality.AtlasResolution ||
            _atlas.Split != quality.AtlasSplit;
        }
        
        private static class Uniforms
        {
            public static readonly int GlobalReflectionProbesTexture = UnityEngine.Shader.PropertyToID("drasario_GlobalReflectionProbes");
            public static readonly int GlobalReflectionProbesTextureTexelSize = UnityEngine.Shader.PropertyToID("drasario_GlobalReflectionProbes_TexelSize");
        }
        
        public enum SlotResolution
        {
            Full = 0,
            Half = 1
        }
    }
}

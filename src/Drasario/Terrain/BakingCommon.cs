/*
 * Allocates and releases the temporary render textures used while baking terrain surface data,
 * grouped under one shared identifier. CreateRT builds square albedo, normal and MRAO targets
 * every time, and adds height, depth and decal-layer copies only when their flags ask for them. A
 * set of static flags records which targets were requested, so ReleaseRT frees exactly those and
 * nothing more. The two calls are meant to be paired on the same command buffer flow, and the
 * flags are shared by every caller in the process.
 */
using UnityEngine;
using UnityEngine.Rendering;
using Drasario.Graphics;

namespace Drasario.Terrain
{
    public class BakingCommon
    {
        /// <summary>
        /// Passed with every allocate and release call, so that each release is matched to the
        /// allocation it belongs to.
        /// </summary>
        public static readonly string Identifier = "Terrain/BakingCommon";

        /// <summary>
        /// These flags are static, so only one set of baking targets is tracked at a time. They are
        /// plain booleans rather than counts, so two CreateRT calls followed by one ReleaseRT leave
        /// nothing marked as created.
        /// </summary>
        private static bool _albedoRTCreated = false;
        private static bool _albedoDecalsRTCreated = false;
        private static bool _normalRTCreated = false;
        private static bool _normalDecalsRTCreated = false;
        private static bool _mraoRTCreated = false;
        private static bool _mraoDecalsRTCreated = false;
        private static bool _heightRTCreated = false;
        private static bool _heightDecalsRTCreated = false;
        private static bool _depthRTCreated = false;

        /// <summary>
        /// IDs are resolved once through Shader.PropertyToID, so shaders and the allocator refer to
        /// each target by these global texture names.
        /// </summary>
        public static class Uniforms
        {
            public static readonly int TerrainAlbedoRTProperty = Shader.PropertyToID("_TerrainAlbedoRT");
            public static readonly int TerrainNormalRTProperty = Shader.PropertyToID("_TerrainNormalRT");
            public static readonly int TerrainMRAORTProperty = Shader.PropertyToID("_TerrainMRAORT");
            public static readonly int TerrainHeightRTProperty = Shader.PropertyToID("_TerrainHeightRT");
            public static readonly int TerrainDecalsAlbedoRTProperty = Shader.PropertyToID("_TerrainDecalsAlbedoRT");
            public static readonly int TerrainDecalsNormalRTProperty = Shader.PropertyToID("_TerrainDecalsNormalRT");
            public static readonly int TerrainDecalsMRAORTProperty = Shader.PropertyToID("_TerrainDecalsMRAORT");
            public static readonly int TerrainDecalsHeightRTProperty = Shader.PropertyToID("_TerrainDecalsHeightRT");
            public static readonly int TerrainDepthRTProperty = Shader.PropertyToID("_TerrainDepthRT");
        }

        /// <summary>
        /// Every target is sideSize by sideSize; sideSize 512 gives 512x512 textures.
        /// computeShaderWrite turns on random write for the colour targets only, because the height
        /// target always has it and the depth target never does.
        /// </summary>
        public static void CreateRT(CommandBuffer cmd, int sideSize, bool computeShaderWrite, bool needHeightRT, bool needDepthRT, bool needDecalsRTs)
        {
            // Eight bits per channel for albedo, normal and MRAO alike.
            RenderTextureFormat colorRTFormat = RenderTextureFormat.ARGB32;

            // sRGB is off, so the stored values are linear and no gamma conversion is applied on
            // read or write.
            var albedoMapDescriptor = new RenderTextureDescriptor(sideSize, sideSize, colorRTFormat) { enableRandomWrite = computeShaderWrite, sRGB = false };
            RenderTextureAllocator.GetTemporaryRT(cmd, Identifier, BakingCommon.Uniforms.TerrainAlbedoRTProperty, albedoMapDescriptor, false, FilterMode.Trilinear);
            _albedoRTCreated = true;
            
            if (needDecalsRTs)
            {
                // The decal copy reuses the base descriptor, so it always matches the base albedo
                // target in size and format.
                RenderTextureAllocator.GetTemporaryRT(cmd, Identifier, BakingCommon.Uniforms.TerrainDecalsAlbedoRTProperty, albedoMapDescriptor, false, FilterMode.Trilinear);
                _albedoDecalsRTCreated = true;
            }
            
            var normalMapDescriptor = new RenderTextureDescriptor(sideSize, sideSize, colorRTFormat) { enableRandomWrite = computeShaderWrite, sRGB = false };
            RenderTextureAllocator.GetTemporaryRT(cmd, Identifier, BakingCommon.Uniforms.TerrainNormalRTProperty, normalMapDescriptor, false, FilterMode.Trilinear);
            _normalRTCreated = true;
            
            if (needDecalsRTs)
            {
                RenderTextureAllocator.GetTemporaryRT(cmd, Identifier, BakingCommon.Uniforms.TerrainDecalsNormalRTProperty, normalMapDescriptor, false, FilterMode.Trilinear);
                _normalDecalsRTCreated = true;
            }
            
            var mraoMapDescriptor = new RenderTextureDescriptor(sideSize, sideSize, colorRTFormat) { enableRandomWrite = computeShaderWrite, sRGB = false };
            RenderTextureAllocator.GetTemporaryRT(cmd, Identifier, BakingCommon.Uniforms.TerrainMRAORTProperty, mraoMapDescriptor, false, FilterMode.Trilinear);
            _mraoRTCreated = true;
            
            if (needDecalsRTs)
            {
                RenderTextureAllocator.GetTemporaryRT(cmd, Identifier, BakingCommon.Uniforms.TerrainDecalsMRAORTProperty, mraoMapDescriptor, false, FilterMode.Trilinear);
                _mraoDecalsRTCreated = true;
            }

            if (needHeightRT)
            {
                // A single float channel holds height, and random write is forced on whatever
                // computeShaderWrite says.
                var heightMapDescriptor = new RenderTextureDescriptor(sideSize, sideSize, RenderTextureFormat.RFloat) { enableRandomWrite = true, sRGB = false };
                RenderTextureAllocator.GetTemporaryRT(cmd, Identifier, BakingCommon.Uniforms.TerrainHeightRTProperty, heightMapDescriptor, false, FilterMode.Trilinear);
                _heightRTCreated = true;
                
                // The decal height target is created only when both needHeightRT and needDecalsRTs
                // are true.
                if (needDecalsRTs)
                {
                    RenderTextureAllocator.GetTemporaryRT(cmd, Identifier, BakingCommon.Uniforms.TerrainDecalsHeightRTProperty, heightMapDescriptor, false, FilterMode.Trilinear);
                    _heightDecalsRTCreated = true;
                }
            }

            if (needDepthRT)
            {
                // This is a depth format with a 24-bit depth buffer and no random write.
                var depthMapDescriptor = new RenderTextureDescriptor(sideSize, sideSize, RenderTextureFormat.Depth, 24) { sRGB = false };
                RenderTextureAllocator.GetTemporaryRT(cmd, Identifier, BakingCommon.Uniforms.TerrainDepthRTProperty, depthMapDescriptor, false, FilterMode.Trilinear);
                _depthRTCreated = true;
            }
        }

        /// <summary>
        /// Each flag is checked on its own, so targets that were never requested are not released.
        /// </summary>
        public static void ReleaseRT(CommandBuffer cmd)
        {
            if (_albedoRTCreated)
            {
                RenderTextureAllocator.ReleaseTemporaryRT(cmd, Identifier, BakingCommon.Uniforms.TerrainAlbedoRTProperty);
                // Clearing the flag right after the release makes a second ReleaseRT call with no
                // CreateRT in between do nothing.
                _albedoRTCreated = false;
            }

            if (_albedoDecalsRTCreated)
            {
                RenderTextureAllocator.ReleaseTemporaryRT(cmd, Identifier, BakingCommon.Uniforms.TerrainDecalsAlbedoRTProperty);
                _albedoDecalsRTCreated = false;
            }
            
            if (_normalRTCreated)
            {
                RenderTextureAllocator.ReleaseTemporaryRT(cmd, Identifier, BakingCommon.Uniforms.TerrainNormalRTProperty);
                _normalRTCreated = false;
            }

            if (_normalDecalsRTCreated)
            {
                RenderTextureAllocator.ReleaseTemporaryRT(cmd, Identifier, BakingCommon.Uniforms.TerrainDecalsNormalRTProperty);
                _normalDecalsRTCreated = false;
            }
            
            if (_mraoRTCreated)
            {
                RenderTextureAllocator.ReleaseTemporaryRT(cmd, Identifier, BakingCommon.Uniforms.TerrainMRAORTProperty);
                _mraoRTCreated = false;
            }

            if (_mraoDecalsRTCreated)
            {
                RenderTextureAllocator.ReleaseTemporaryRT(cmd, Identifier, BakingCommon.Uniforms.TerrainDecalsMRAORTProperty);
                _mraoDecalsRTCreated = false;
            }
            
            if (_heightRTCreated)
            {
                RenderTextureAllocator.ReleaseTemporaryRT(cmd, Identifier, BakingCommon.Uniforms.TerrainHeightRTProperty);
                _heightRTCreated = false;
            }

            if (_heightDecalsRTCreated)
            {
                RenderTextureAllocator.ReleaseTemporaryRT(cmd, Identifier, BakingCommon.Uniforms.TerrainDecalsHeightRTProperty);
                _heightDecalsRTCreated = false;
            }
            
            if (_depthRTCreated)
            {
                RenderTextureAllocator.ReleaseTemporaryRT(cmd, Identifier, BakingCommon.Uniforms.TerrainDepthRTProperty);
                _depthRTCreated = false;
            }
        }
    }
}

/*
 * Shades the screen from a visibility buffer with one full-screen or tiled draw per matching
 * cluster shader. Execute binds the visible clusters and the visibility buffer globally and
 * enables SVT feedback. Given a valid classified tile texture with a positive row count, it also
 * binds that texture with its tile parameters and sets a global keyword. Each shader in
 * component.shaders whose flags overlap the description and that has the pass is drawn once. The
 * draw is either a tile mesh taken from that shader's indexed indirect slot or one screen-covering
 * blit mesh.
 */
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics.ClusterInstancing
{
    public struct ClusterDrawVisibilityFullScreen
    {
        public static class Keywords
        {
            public static GlobalKeyword UseClassifiedShaderTile = GlobalKeyword.Create("DRASARIO_USE_CLASSIFIED_SHADERS");
        }

        public static class Uniforms
        {
            public static readonly int VisibleClustersProperty = Shader.PropertyToID("_VisibleClusters");
            public static readonly int DrawIndexProperty = Shader.PropertyToID("_DrawIndex");
            public static readonly int ClusterVisiblityBufferProperty = Shader.PropertyToID("_ClusterVisibilityBuffer");
            public static readonly int ClusterVisiblityBufferTexelSizeProperty = Shader.PropertyToID("_ClusterVisibilityBuffer_TexelSize");
            public static readonly int ClusterClassifiedShadersProperty = Shader.PropertyToID("_ClusterClassifiedShaders");
            public static readonly int ClusterClassifiedShadersTexelSizeProperty = Shader.PropertyToID("_ClusterClassifiedShaders_TexelSize");
            public static readonly int TileRowCountProperty = Shader.PropertyToID("_TileRowCount");
            public static readonly int TileSize = Shader.PropertyToID("_TileSize");
        }

        /// <summary>
        /// visibilityBufferTexelSize.z is read as the width in pixels when the tile size is
        /// computed.
        /// </summary>
        public struct Description
        {
            public ClusterShaderTagId shaderTagId;
            public ClusterRenderingFlags renderingFlags;
            public RenderTextureData visibilityBufferTex;
            public Vector4 visibilityBufferTexelSize;
            public RenderTextureData classifiedShaderTile;
            public int classifiedShaderTileRowCount;
            public Vector4 classifiedShaderTileTexelSize;
        }

        public static void Execute(
            in ClusterCullingResults cullResults,
            in ClusterComponent component,
            in ClusterTextureStreamer textureStreamer,
            MaterialPropertyBlock materialPropertyBlock,
            CommandBuffer cmdBuffer,
            in Description desc)
        {
            cmdBuffer.BeginSample("Cluster DrawFullScreenGrid");

            // Only visibleClusters and indexedIndirectArgs of the output are used here.
            var cullingResults = cullResults.output;
            // Tiles are used only with a valid texture and at least one row; otherwise each shader
            // falls back to one full-screen draw.
            var useClassifiedShader = desc.classifiedShaderTile.IsValid && desc.classifiedShaderTileRowCount > 0;

            // SetKeyword writes both states, so the keyword never stays on from a previous call.
            cmdBuffer.SetKeyword(Keywords.UseClassifiedShaderTile, useClassifiedShader);
            cmdBuffer.SetGlobalBuffer(Uniforms.VisibleClustersProperty, cullingResults.visibleClusters);
            cmdBuffer.SetGlobalTexture(Uniforms.ClusterVisiblityBufferProperty, desc.visibilityBufferTex.RenderTargetID);
            cmdBuffer.SetGlobalVector(Uniforms.ClusterVisiblityBufferTexelSizeProperty, desc.visibilityBufferTexelSize);

            // Set SVT streaming random access to have feedback and SVT at 0
            StreamingVirtualTextures.StreamingVirtualTexture.SetRandomReadWrite(cmdBuffer, 0);

            if (useClassifiedShader)
            {
                cmdBuffer.SetGlobalTexture(Uniforms.ClusterClassifiedShadersProperty, desc.classifiedShaderTile.RenderTargetID);
                cmdBuffer.SetGlobalVector(Uniforms.ClusterClassifiedShadersTexelSizeProperty, desc.classifiedShaderTileTexelSize);
                cmdBuffer.SetGlobalInt(Uniforms.TileRowCountProperty, desc.classifiedShaderTileRowCount);
                // Ceiling division of the width by the row count: 1920 and 7 rows give (1920 + 6)
                // / 7 = 275.
                cmdBuffer.SetGlobalInt(Uniforms.TileSize, ((int)desc.visibilityBufferTexelSize.z + desc.classifiedShaderTileRowCount - 1) / desc.classifiedShaderTileRowCount);
            }

            // Run all passes
            var count = component.shaders.Length;
            for (var i = 0; i < count; ++i)
            {
                var shader = component.shaders[i];

                // A shader is drawn if it shares any flag bit with the description's flags.
                if ((shader.renderingFlags & desc.renderingFlags) == 0)
                    continue;

                var passIndex = ClusterShader.FindPass(shader, desc.shaderTagId);

                if (passIndex == int.MinValue)
                    continue;

                var material = shader.material;

                // _DrawIndex is the shader's index in component.shaders, the same index that picks
                // its indirect slot in the tiled path.
                materialPropertyBlock.SetInt(Uniforms.DrawIndexProperty, i);
                if (useClassifiedShader)
                {
                    // The indexed arguments are prepared before the draw reads them from the
                    // consumer buffer; the offset selects shader i's IndirectDrawIndexedArguments
                    // slot.
                    AsyncIndirectBuffer.PrepareForDraw(cullingResults.indexedIndirectArgs, cmdBuffer);
                    cmdBuffer.DrawMeshInstancedIndirect(
                        GraphicsHelper.GetTileMesh(true),
                        0,
                        material,
                        passIndex,
                        AsyncIndirectBuffer.GetConsumerBuffer(cullingResults.indexedIndirectArgs),
                        i * UnsafeUtility.SizeOf<IndirectDrawIndexedArguments>(),
                        materialPropertyBlock);
                }
                else
                {
                    // Without tiles each matching shader draws the blit mesh once, submesh 0,
                    // identity matrix.
                    cmdBuffer.DrawMesh(
                        GraphicsHelper.GetBlitMesh(true),
                        Matrix4x4.identity,
                        material,
                        0,
                        passIndex,
                        materialPropertyBlock);
                }
            }

            // Clear SVT random access
            StreamingVirtualTextures.StreamingVirtualTexture.ClearRandomReadWrite(cmdBuffer);
            cmdBuffer.EndSample("Cluster DrawFullScreenGrid");
        }
    }
}

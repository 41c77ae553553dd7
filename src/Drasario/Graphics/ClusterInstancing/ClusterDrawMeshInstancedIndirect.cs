/*
 * Records the indirect draws for the clusters that culling left visible. Execute binds the
 * visible-cluster and indirect-argument buffers globally and enables streaming virtual texture
 * feedback. It picks the visibility or regular shader array, then runs RenderPass three times so
 * opaque shaders draw before cutout and cutout before impostor. Each RenderPass walks the shader
 * array and skips shaders whose flags, type or pass don't match. It can sort clusters back to
 * front, then issues one DrawProceduralIndirect per shader from that shader's slot of the indirect
 * arguments.
 */
using System;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics.ClusterInstancing
{
    public struct ClusterDrawMeshInstancedIndirect
    {
        public static class Uniforms
        {
            public static readonly int VisibleClustersProperty = Shader.PropertyToID("_VisibleClusters");
            public static readonly int IndirectArgsProperty = Shader.PropertyToID("_IndirectArgs");
            public static readonly int DrawIndexProperty = Shader.PropertyToID("_DrawIndex");
            public static readonly int ClusterVisibilityStencilProperty = Shader.PropertyToID("_ClusterVisibilityStencil");
            public static readonly int ClusterSortedEntriesProperty = Shader.PropertyToID("_ClusterSortedEntries");
            public static readonly int ZTestProperty = Shader.PropertyToID("_ZTest");
            public static readonly int ZWriteProperty = Shader.PropertyToID("_ZWrite");
        }

        public static class Keywords
        {
            public static readonly GlobalKeyword UseSortedCluster = GlobalKeyword.Create("DRASARIO_USE_SORTED_CLUSTER");
        }

        public enum Type
        {
            Opaque,
            Cutout,
            Impostor
        }

        /// <summary>
        /// Impostor is tested first, so a shader flagged both impostor and alphaCutout is drawn
        /// only in the impostor pass.
        /// </summary>
        static Type GetType(in ClusterShader shader)
        {
            if (shader.isImpostor)
                return Type.Impostor;
            else if (shader.alphaCutout)
                return Type.Cutout;
            else
                return Type.Opaque;
        }

        /// <summary>
        /// Each call walks every shader but draws only those of the given type, so across Execute's
        /// three calls a shader is drawn at most once; its array index i picks its
        /// indirect-argument slot, stencil value and _DrawIndex.
        /// </summary>
        static void RenderPass(
            ClusterShader[] shaders,
            in ClusterCullingResults cullResults,
            in ClusterComponent component,
            GraphicsBuffer instanceBuffer,
            ClusterShaderTagId shaderTagId,
            ref ClusterInstancingTransparencySorting sortTransparency,
            ClusterRenderingFlags renderingFlags,
            ClusterSortedMode sortedMode,
            ClusterInstancingDepthState depthState,
            MaterialPropertyBlock materialPropertyBlock,
            Type type,
            CommandBuffer cmdBuffer)
        {
            var count = shaders.Length;
            for (var i = 0; i < count; ++i)
            {
                var shaderInfo = shaders[i];

                // A shader passes if it shares any bit with the requested flags, not all of them.
                if ((shaderInfo.renderingFlags & renderingFlags) == 0)
                    continue;

                if (GetType(shaderInfo) != type)
                    continue;

                var passIndex = ClusterShader.FindPass(shaderInfo, shaderTagId);

                // A negative index means the shader has no pass for this tag.
                if (passIndex < 0)
                    continue;

                // The sort runs per shader, for its own indirect slot i, right before its draw;
                // other modes disable the global keyword so a sorted setting from an earlier
                // shader does not carry over.
                if (sortedMode == ClusterSortedMode.BackToFront)
                {
                    cmdBuffer.BeginSample("ClusterInstancingTransparencySorting");
                    // The view-projection is built as projection times view, so points are
                    // transformed by the view first.
                    var sortInput = new ClusterInstancingTransparencySorting.InputData
                    {
                        indirectArgIndex = (uint)i,
                        clusterCullingDatas = component.input.clusterCullingDatas,
                        clusterLocalTransformIndices = component.input.clusterLocalTransformIndices,
                        clusterLocalTransforms = component.input.clusterLocalTransforms,
                        clusterInstances = instanceBuffer,
                        indirectArgs = cullResults.output.indirectArgs,
                        visibleClusters = cullResults.output.visibleClusters,
                        viewProjectionMatrix = cullResults.camera.projectionMatrix * cullResults.camera.viewMatrix,
                        viewMatrix = cullResults.camera.viewMatrix,
                        projMatrix = cullResults.camera.projectionMatrix
                    };
                    var sortedEntries = ClusterInstancingTransparencySorting.Execute(ref sortTransparency, cmdBuffer, in sortInput);

                    // Pass sorted entries to shader
                    cmdBuffer.SetGlobalBuffer(Uniforms.ClusterSortedEntriesProperty, sortedEntries);
                    cmdBuffer.EnableKeyword(Keywords.UseSortedCluster);
                    cmdBuffer.EndSample("ClusterInstancingTransparencySorting");
                }
                else
                {
                    cmdBuffer.DisableKeyword(Keywords.UseSortedCluster);
                }

                // Select shader to output into stencil
                cmdBuffer.SetGlobalInt(Uniforms.ClusterVisibilityStencilProperty, (i + 1) << 3);

                var material = shaderInfo.material;
                // Byte offset of this shader's slot: shader 2 reads from 2 *
                // SizeOf<IndirectDrawArguments>() bytes.
                var argOffset = i * UnsafeUtility.SizeOf<IndirectDrawArguments>();

                // Depth overrides are written to the material itself, not the property block, so
                // they stay set on it after this draw.
                if (!depthState.useDefaultState)
                {
                    material.SetInt(Uniforms.ZWriteProperty, depthState.zWriteEnabled ? 1 : 0);
                    material.SetFloat(Uniforms.ZTestProperty, (float)depthState.compareFunc);
                }

                materialPropertyBlock.SetInt(Uniforms.DrawIndexProperty, i);
                // Vertex and instance counts come from the indirect-argument buffer at argOffset,
                // not from the CPU.
                cmdBuffer.DrawProceduralIndirect(
                    Matrix4x4.identity,
                    material,
                    passIndex,
                    MeshTopology.Triangles,
                    cullResults.output.indirectArgs,
                    argOffset,
                    materialPropertyBlock);
            }
        }

        /// <summary>
        /// cullResults must come from ClusterCullingResults.Execute on the same component, since
        /// the draws index its output by shader position.
        /// </summary>
        public static void Execute(
            in ClusterCullingResults cullResults,
            in ClusterComponent component,
            GraphicsBuffer instanceBuffer,
            ClusterShaderTagId shaderTagId,
            ref ClusterInstancingTransparencySorting sortTransparency,
            ClusterRenderingFlags renderingFlags,
            ClusterSortedMode sortedMode,
            ClusterInstancingDepthState depthState,
            MaterialPropertyBlock materialPropertyBlock,
            CommandBuffer cmdBuffer)
        {
            cmdBuffer.BeginSample("Cluster DrawMeshInstancedIndirect");

            // Setup cull results
            cmdBuffer.SetGlobalBuffer(Uniforms.VisibleClustersProperty, cullResults.output.visibleClusters);
            cmdBuffer.SetGlobalBuffer(Uniforms.IndirectArgsProperty, cullResults.output.indirectArgs);

            // Set SVT streaming random access to have feedback
            StreamingVirtualTextures.StreamingVirtualTexture.SetRandomReadWrite(cmdBuffer, 0);
            // Follows the useVisibility stored during culling, so drawing uses the shader set
            // culling was told about.
            var shaders = cullResults.useVisibility ? component.visibilityShaders : component.shaders;

            // Render opaques
            RenderPass(shaders, in cullResults, in component, instanceBuffer, shaderTagId, ref sortTransparency, renderingFlags, sortedMode, depthState, materialPropertyBlock, Type.Opaque, cmdBuffer);

            // Render cutout
            RenderPass(shaders, in cullResults, in component, instanceBuffer, shaderTagId, ref sortTransparency, renderingFlags, sortedMode, depthState, materialPropertyBlock, Type.Cutout, cmdBuffer);

            // Render impostor
            RenderPass(shaders, in cullResults, in component, instanceBuffer, shaderTagId, ref sortTransparency, renderingFlags, sortedMode, depthState, materialPropertyBlock, Type.Impostor, cmdBuffer);

            // Clear SVT random access
            StreamingVirtualTextures.StreamingVirtualTexture.ClearRandomReadWrite(cmdBuffer);

            cmdBuffer.EndSample("Cluster DrawMeshInstancedIndirect");
        }
    }
}

/*
 * Resolves multisampled color, and optionally depth and stencil, into single-sample temporary
 * textures by drawing a blit mesh with passes of one material. Create builds the material, the two
 * sample-count keywords and the mesh, and ExecuteInternal needs all of them before it runs.
 * ExecuteInternal checks that the quality setting's sample count matches the color target and
 * selects the 4x or 8x keyword. It then draws the color resolve into _ResolvedColorTex, and when a
 * depth texture is given, the depth resolve into _ResolvedDepthTex. When stencil values are in
 * use, ResolveStencil rebuilds the resolved stencil one reference value at a time through a
 * multisampled scratch texture.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics.AntiAliasing
{
    public static class MSAA
    {
        private static class Uniforms
        {
            public static readonly int ColorTex = Shader.PropertyToID("_ColorTex");
            public static readonly int DepthTex = Shader.PropertyToID("_DepthTex");
            public static readonly int ResolvedColorTex = Shader.PropertyToID("_ResolvedColorTex");
            public static readonly int ResolvedDepthTex = Shader.PropertyToID("_ResolvedDepthTex");
            public static readonly int ResolvedStencilTex = Shader.PropertyToID("_ResolvedStencilTex");
            public static readonly int StencilRef = Shader.PropertyToID("_StencilRef");
        }

        private static class Keywords
        {
            public static readonly string MSAA4X = "MSAA4X";
            public static readonly string MSAA8X = "MSAA8X";
        }

        /// <summary>
        /// The numbers are pass indices in the shader, so the shader's pass order must match them.
        /// </summary>
        private static class Passes
        {
            public static readonly int ResolveColor = 0;
            public static readonly int ResolveDepth = 1;
            public static readonly int ClearStencil = 2;
            public static readonly int ClearStencilColor = 3;
            public static readonly int ExtractStencil = 4;
            public static readonly int WriteStencil = 5;
        }

        /// <summary>
        /// Tag passed to RenderTextureAllocator with every temporary texture this class allocates
        /// and releases.
        /// </summary>
        private static readonly string _Identifier = "MSAA";

        [System.Serializable]
        public struct Data
        {
            public Shader shader;
            [NonSerialized]
            public Material material;
            [NonSerialized]
            public LocalKeyword keywordMSAA4X;
            [NonSerialized]
            public LocalKeyword keywordMSAA8X;
            [NonSerialized]
            public Mesh blitMesh;
        }

        /// <summary>
        /// Only the material and mesh are checked; the keywords are not.
        /// </summary>
        public static bool IsValid(in Data data)
        {
            return data.material != null 
                && data.blitMesh != null;
        }

        public static bool Create(ref Data data)
        {
            // Without a shader nothing is created, Data is left unchanged and the caller gets
            // false.
            if (data.shader == null)
            {
                return false;
            }

            data.material = new Material(data.shader);
            data.keywordMSAA4X = new LocalKeyword(data.shader, Keywords.MSAA4X);
            data.keywordMSAA8X = new LocalKeyword(data.shader, Keywords.MSAA8X);
            data.blitMesh = GraphicsHelper.GetBlitMesh(true);
            return true;
        }

        /// <summary>
        /// The material created in Create is destroyed here; the mesh reference is only dropped.
        /// </summary>
        public static void Destroy(ref Data data)
        {
            // DisposeMaterial takes the field by ref, so it can clear the reference as well as
            // destroy the object.
            GraphicsHelper.DisposeMaterial(ref data.material);
            data.blitMesh = null;
        }

        public static bool ExecuteInternal(int width,
            int height,
            in Data data,
            AntiAliasingQuality quality,
            Camera camera,
            RenderTextureData colorRenderTexture,
            RenderTextureData depthRenderTexture,
            int usedStencilValuesCount,
            CommandBuffer cmdBuffer,
            out RenderTextureData aaColorRenderTexture,
            out RenderTextureData aaDepthRenderTexture,
            out bool bypass)
        {
            // The out values are set first, so every early return yields invalid textures and
            // bypass false.
            aaColorRenderTexture = RenderTextureData.Invalid;
            aaDepthRenderTexture = RenderTextureData.Invalid;
            bypass = false;

            if (!IsValid(in data))
            {
                return false;
            }

            // Depth is optional; an invalid depth texture skips the depth resolve, but a valid one
            // must have the same sample count as color.
            if (depthRenderTexture.IsValid 
                && depthRenderTexture.Descriptor.msaaSamples != colorRenderTexture.Descriptor.msaaSamples)
            {
                return false;
            }

            // The camera's sample count from the quality setting must equal the color target's;
            // for example, quality 4 with a 2-sample target returns false and nothing is drawn.
            int msaaSamples = quality.GetMSAASamplesCount(camera);
            if (msaaSamples != colorRenderTexture.Descriptor.msaaSamples)
            {
                return false;
            }

            // A single sample needs no resolve, so the method reports bypass and returns invalid
            // textures.
            if (msaaSamples == 1)
            {
                bypass = true;
                return true;
            }

            cmdBuffer.BeginSample("Resolve MSAA");

            bool useDynamicScale = colorRenderTexture.Descriptor.useDynamicScale;

            // Both keywords are set on every call; for 2 samples both are off, and for 8 samples
            // only MSAA8X is on.
            cmdBuffer.SetKeyword(data.material, data.keywordMSAA4X, msaaSamples == 4);
            cmdBuffer.SetKeyword(data.material, data.keywordMSAA8X, msaaSamples == 8);

            // The resolved color uses the width and height arguments, the source color format and
            // no depth buffer. The descriptor's sample count stays at its default of one.
            var resolvedColorTextureDescriptor = new RenderTextureDescriptor(width, height, colorRenderTexture.Descriptor.colorFormat, 0);
            resolvedColorTextureDescriptor.useDynamicScale = colorRenderTexture.Descriptor.useDynamicScale;

            RenderTargetIdentifier colorTextureID = colorRenderTexture.RenderTargetID;
            RenderTargetIdentifier resolvedColorTextureID = new RenderTargetIdentifier(Uniforms.ResolvedColorTex);

            cmdBuffer.BeginSample("Resolve color");
            RenderTextureAllocator.GetTemporaryRT(cmdBuffer, _Identifier, Uniforms.ResolvedColorTex, resolvedColorTextureDescriptor);
            // The multisampled source is bound globally so the ResolveColor pass can read it while
            // the resolved texture is the render target.
            cmdBuffer.SetGlobalTexture(Uniforms.ColorTex, colorTextureID);
            cmdBuffer.SetRenderTarget(resolvedColorTextureID);
            cmdBuffer.DrawMesh(data.blitMesh, Matrix4x4.identity, data.material, 0, Passes.ResolveColor);
            cmdBuffer.EndSample("Resolve color");

            // Set before the depth branch, so resolved color is returned even when no depth is
            // given.
            aaColorRenderTexture = new RenderTextureData(Uniforms.ResolvedColorTex, resolvedColorTextureDescriptor, false);

            if (depthRenderTexture.IsValid)
            {
                RenderTargetIdentifier depthTextureID = depthRenderTexture.RenderTargetID;
                RenderTargetIdentifier resolvedDepthTextureID = new RenderTargetIdentifier(Uniforms.ResolvedDepthTex);

                // depthBufferBits is copied from the source, so the resolved texture has the depth
                // and stencil attachment that the later passes write to.
                var resolvedDepthTextureDescriptor = new RenderTextureDescriptor(width, height, depthRenderTexture.Descriptor.colorFormat, depthRenderTexture.Descriptor.depthBufferBits);
                resolvedDepthTextureDescriptor.useDynamicScale = depthRenderTexture.Descriptor.useDynamicScale;

                cmdBuffer.BeginSample("Resolve depth");
                // The stencil is resolved only when the caller reports at least one stencil value
                // in use.
                bool resolveStencil = usedStencilValuesCount > 0;
                RenderTextureAllocator.GetTemporaryRT(cmdBuffer, _Identifier, Uniforms.ResolvedDepthTex, resolvedDepthTextureDescriptor);
                // The resolved color stays bound alongside the resolved depth as the color target
                // for the depth and stencil passes.
                cmdBuffer.SetRenderTarget(resolvedColorTextureID, resolvedDepthTextureID);
                if (resolveStencil)
                {
                    // Runs before ResolveDepth, so the new stencil starts from a cleared state
                    // before any values are written back.
                    cmdBuffer.DrawMesh(data.blitMesh, Matrix4x4.identity, data.material, 0, Passes.ClearStencil);
                }
                cmdBuffer.SetGlobalTexture(Uniforms.DepthTex, depthTextureID);
                cmdBuffer.DrawMesh(data.blitMesh, Matrix4x4.identity, data.material, 0, Passes.ResolveDepth);
                if (resolveStencil)
                {
                    // The scratch stencil texture is sized from the source color descriptor, not
                    // from the width and height arguments, and uses the source sample count.
                    ResolveStencil(in data, cmdBuffer, msaaSamples, colorRenderTexture.Descriptor.width, colorRenderTexture.Descriptor.height, usedStencilValuesCount, depthTextureID, resolvedColorTextureID, resolvedDepthTextureID, useDynamicScale);
                }
                cmdBuffer.EndSample("Resolve depth");

                aaDepthRenderTexture = new RenderTextureData(Uniforms.ResolvedDepthTex, resolvedDepthTextureDescriptor, false);
            }

            cmdBuffer.EndSample("Resolve MSAA");

            return true;
        }

        /// <summary>
        /// For each stencil value i from 1 to valuesCount, this clears the scratch texture and
        /// extracts i with the multisampled source depth bound. It then writes i into the resolved
        /// depth with the scratch texture as input. Value 0 gets no iteration; valuesCount 3 runs i
        /// = 1, 2 and 3, which is nine draws.
        /// </summary>
        private static void ResolveStencil(in Data data, CommandBuffer cmdBuffer, int msaaSamples, int width, int height, int valuesCount, RenderTargetIdentifier depthTextureID, RenderTargetIdentifier resolvedColorTextureID, RenderTargetIdentifier resolvedDepthTextureID, bool useDynamicScale)
        {
            cmdBuffer.BeginSample("Resolve stencil");

            RenderTargetIdentifier resolvedStencilTextureID = new RenderTargetIdentifier(Uniforms.ResolvedStencilTex);

            // The scratch texture is multisampled with the source count so it can share a render
            // target setup with the multisampled source depth. bindMS lets a shader read its
            // individual samples.
            RenderTextureDescriptor resolvedStencilTextureDescriptor = new RenderTextureDescriptor(width, height, RenderTextureFormat.RHalf, 0)
            {
                bindMS = msaaSamples > 1,
                msaaSamples = msaaSamples,
                useDynamicScale = useDynamicScale
            };
            RenderTextureAllocator.GetTemporaryRT(cmdBuffer, _Identifier, Uniforms.ResolvedStencilTex, resolvedStencilTextureDescriptor);

            // The bounds are 1 to valuesCount inclusive.
            for (int i = 1; i < valuesCount + 1; ++i)
            {
                cmdBuffer.SetGlobalInt(Uniforms.StencilRef, i);

                // The scratch texture is the color target and the multisampled source depth is the
                // depth target, so the extract pass runs against the source stencil with
                // StencilRef set to i.
                cmdBuffer.SetRenderTarget(resolvedStencilTextureID, depthTextureID);
                cmdBuffer.DrawMesh(data.blitMesh, Matrix4x4.identity, data.material, 0, Passes.ClearStencilColor);
                cmdBuffer.DrawMesh(data.blitMesh, Matrix4x4.identity, data.material, 0, Passes.ExtractStencil);

                cmdBuffer.SetRenderTarget(resolvedColorTextureID, resolvedDepthTextureID);
                // Rebound as a global texture after serving as a render target, so WriteStencil
                // reads this iteration's extracted value.
                cmdBuffer.SetGlobalTexture(Uniforms.ResolvedStencilTex, resolvedStencilTextureID);
                cmdBuffer.DrawMesh(data.blitMesh, Matrix4x4.identity, data.material, 0, Passes.WriteStencil);
            }

            // Only the scratch texture is released; the resolved color and depth are returned to
            // the caller.
            RenderTextureAllocator.ReleaseTemporaryRT(cmdBuffer, _Identifier, Uniforms.ResolvedStencilTex);

            cmdBuffer.EndSample("Resolve stencil");
        }
    }
}

/*
 * Draws a full-screen mesh with a material built from the serialized shader. The first input
 * texture is the color target, and the second is both the depth target and the global
 * _DepthBufferTex. The three inputs are the two textures and a command buffer; there are no
 * outputs. Creation builds the material and fetches the blit mesh, IsCreated is true only when
 * both exist, and destruction disposes the material. Execution returns false if either texture
 * record is invalid or no command buffer is available; bypass does nothing.
 */
#nullable enable

using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    public class GenerateCameraMotionModule : IGraphicsModule
    {
        public static class Uniforms
        {
            /// <summary>
            /// Resolved once when the class is first used and bound on the command buffer each
            /// frame, so the shader can sample the depth texture.
            /// </summary>
            public static int DepthBufferTexProperty = Shader.PropertyToID("_DepthBufferTex");
        }

        private static readonly string Identifier = "Camera/GenerateMotion";

        [SerializeField]
        private Shader? _shader = null;

        /// <summary>
        /// Created in CreateInternal and disposed in DestroyInternal.
        /// </summary>
        private Material? _material = null;

        private Mesh? _blitMesh = null;

        private GenerateCameraMotionModule()
            : base(inputCount: 3, 0)
        {
        }

        public override bool IsCreated()
        {
            if (_material == null || _blitMesh == null)
            {
                return false;
            }

            return true;
        }

        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            _material = new Material(_shader);
            _blitMesh = GraphicsHelper.GetBlitMesh(true);

            return true;
        }

        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            GraphicsHelper.DisposeMaterial(ref _material);
        }

        protected override bool ExecuteInternal(
            ref ScriptableRenderContext context,
            ref GraphicsCullingParams cullingParams,
            in CommandBufferDataPool commandBufferDataPool,
            ref GraphicsModuleParams moduleParams,
            GraphicsData[] inputs,
            ref GraphicsData[] outputs)
        {
            var renderTextureAData = GetData<RenderTextureData>(in moduleParams, in inputs[0]);
            var renderTextureBData = GetData<RenderTextureData>(in moduleParams, in inputs[1]);
            // Both textures are required; the check returns before any command is recorded.
            if (renderTextureAData.IsValid == false || renderTextureBData.IsValid == false)
            {
                return false;
            }

            var commandBufferData = GetCommandBuffer(in moduleParams, in inputs[2]);
            var cmdBuffer = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, in commandBufferData);
            if (cmdBuffer == null)
            {
                return false;
            }

            // predefined is always false here, so the stencil comparison set below is always
            // Equal.
            var predefined = false;
            // Groups the following commands under the module name in profiling and frame
            // debugging.
            cmdBuffer.BeginSample(nameof(GenerateCameraMotionModule));

            // Color target A and depth target B.
            cmdBuffer.SetRenderTarget(renderTextureAData.RenderTargetID, renderTextureBData.RenderTargetID);

            // With Equal, pixels are drawn only where the stencil test in the shader passes
            // against its reference value.
            _material!.SetFloat("_StencilComp", predefined ? (float)CompareFunction.Always : (float)CompareFunction.Equal);
            cmdBuffer.SetGlobalTexture(Uniforms.DepthBufferTexProperty, renderTextureBData.RenderTargetID);
            // Identity matrix, submesh 0, shader pass 0.
            cmdBuffer.DrawMesh(_blitMesh, Matrix4x4.identity, _material, 0, 0);

            cmdBuffer.EndSample(nameof(GenerateCameraMotionModule));

            return true;
        }

        protected override bool ByPassInternal(
            ref ScriptableRenderContext context,
            in CommandBufferDataPool commandBufferDataPool,
            ref GraphicsModuleParams moduleParams,
            GraphicsData[] inputs,
            ref GraphicsData[] outputs)
        {
            return true;
        }

        protected override void GetInputTypesInternal(ref Unity.Collections.NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            // Order matches ExecuteInternal: color texture, depth texture, then command buffer.
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
        }

        protected override void GetOutputTypesInternal(ref Unity.Collections.NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
        }
    }
}

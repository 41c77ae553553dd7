/*
 * Records the skybox draw for the current camera into the command buffer from the module's single
 * input. It first sets a global keyword from the serialized clamp flag on that buffer, then builds
 * a skybox renderer list whose matrices depend on the XR state, and draws it. The module declares
 * no outputs and needs no creation work.
 */
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    public class DrawSkyboxModule : IGraphicsModule
    {
        /// <summary>
        /// Written into the global brightness-clamp keyword on every execute, so a change applies
        /// to the next recorded draw.
        /// </summary>
        [SerializeField] private bool _clampBrightness = default;

        private static readonly string Identifier = "Draw/Skybox";

        private DrawSkyboxModule() : base(1,0) { }

        protected override void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            // The single input declared here is the one ExecuteInternal reads as inputs[0].
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
        }

        protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
        }

        public override bool IsCreated()
        {
            return true;
        }

        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            return true;
        }

        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
        }

        protected override bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            var cbDataIndex = GetCommandBuffer(in moduleParams, in inputs[0]);
            var cb = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, in cbDataIndex);

            // Without a command buffer nothing can be recorded, so the module reports failure
            // instead of drawing.
            if (cb == null)
                return false;

            moduleParams.SetKeyword(Keywords.SkyClampBrightness, _clampBrightness, cb);

            RendererList list;

            if (moduleParams.xrPass.enabled)
            {
                if (moduleParams.xrPass.singlePassEnabled)
                {
                    // Single-pass stereo draws both eyes at once, so the list receives the
                    // projection and view matrices for eye 0 and eye 1.
                    list = context.CreateSkyboxRendererList(moduleParams.camera, moduleParams.xrPass.GetProjMatrix(0), moduleParams.xrPass.GetViewMatrix(0), moduleParams.xrPass.GetProjMatrix(1), moduleParams.xrPass.GetViewMatrix(1));
                    // Multiview is used where the device supports it; otherwise instancing is
                    // used.
                    cb.SetSinglePassStereo(SystemInfo.supportsMultiview ? SinglePassStereoMode.Multiview : SinglePassStereoMode.Instancing);
                }
                else
                {
                    // Without single-pass, only the first eye's matrices are passed.
                    list = context.CreateSkyboxRendererList(moduleParams.camera, moduleParams.xrPass.GetProjMatrix(0), moduleParams.xrPass.GetViewMatrix(0));
                }

                cb.DrawRendererList(list);
                // Resetting the stereo mode keeps later commands recorded into the same buffer
                // from being treated as stereo.
                cb.SetSinglePassStereo(SinglePassStereoMode.None);
            }
            else
            {
                list = context.CreateSkyboxRendererList(moduleParams.camera);
                cb.DrawRendererList(list);
            }

            return true;
        }

        private static class Keywords
        {
            public static readonly GlobalKeyword SkyClampBrightness = GlobalKeyword.Create("DRASARIO_SKY_CLAMP_BRIGHTNESS");
        }
    }
}

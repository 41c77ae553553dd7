/*
 * Graphics module that, for each camera, looks up SimpleFogSettings from the post-process volumes.
 * When settings are found, it writes the global fog colour and parameters and enables the
 * exponential height fog keyword on the command buffer taken from its single input. It produces no
 * outputs and holds no resources, so creating and destroying it do nothing.
 */
using Drasario.Graphics.PostProcessing;
using Drasario.Graphics.Quality;
using UnityEngine;
using UnityEngine.Rendering;
using Unity.Collections;

namespace Drasario.Graphics.Atmosphere
{
    public class SimpleFogModule : IGraphicsModule
    {
        private static readonly string
            Identifier = "Atmosphere/Simple Fog";

        private static class Uniforms
        {
            public static readonly int FogColor = Shader.PropertyToID("drasario_GlobalFogColor");
            public static readonly int FogParams = Shader.PropertyToID("drasario_GlobalFogParams");
        }

        private static class Keywords
        {
            public static readonly GlobalKeyword FogHeightExp = GlobalKeyword.Create("DRASARIO_FOG_HEIGHT_EXP");
        }

        private SimpleFogModule()
            : base(1, 0)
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

        protected override bool ExecuteInternal(ref ScriptableRenderContext context,
            ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool,
            ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            // The command buffer comes from input 0, which GetInputTypesInternal declares. If it
            // cannot be obtained, execution reports failure.
            CommandBufferData commandBufferData = GetCommandBuffer(in moduleParams, in inputs[0]);
            CommandBuffer commandBuffer = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, in commandBufferData);

            if (commandBuffer == null)
            {
                return false;
            }

            // With no fog settings for this camera, the globals and the keyword are left
            // untouched, yet execution still reports success.
            if (PostProcessVolumesManager.TryGetSettings<SimpleFogSettings, SimpleFogSettings.Parameters>(
                    in SimpleFogSettings.Type, moduleParams.srpCamera, null,
                    out _, out SimpleFogSettings.Parameters parameters) == false)
            {
                return true;
            }

            // x and y are density and falloff scaled by worldScale. z is the height term at the
            // camera: y = 0.1 with the camera at 20 and heightOffset 10 gives exp(-1) ≈ 0.368. w
            // passes the offset through.
            Vector4 fogParams = new Vector4();
            fogParams.x = parameters.density *  GraphicsQuality.renderPipelineAsset.worldScale;
            fogParams.y = parameters.heightFallOff * GraphicsQuality.renderPipelineAsset.worldScale;
            fogParams.z = Mathf.Exp(-fogParams.y * (moduleParams.camera.transform.position.y - parameters.heightOffset));
            fogParams.w = parameters.heightOffset;

            // Multiplying a Color by luminance scales all four channels, alpha included.
            commandBuffer.SetGlobalVector(Uniforms.FogColor, (Vector4)(parameters.color * parameters.luminance));
            commandBuffer.SetGlobalVector(Uniforms.FogParams, fogParams);

            moduleParams.EnableKeyword(Keywords.FogHeightExp, commandBuffer);

            return true;
        }

        /// <summary>
        /// Declares the single command-buffer input that ExecuteInternal reads as inputs[0].
        /// </summary>
        protected override void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
        }

        /// <summary>
        /// Adds no output types; the module only sets global shader state.
        /// </summary>
        protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes,
            ref int count)
        {
        }
    }
}

/*
 * Publishes a vignette mask, an intensity and a color as global shader values and toggles a global
 * keyword on the command buffer from the module's only input, for later shaders to apply. It owns
 * no resources, so creation and destruction do nothing and IsCreated returns true. Execution
 * bypasses when the camera disallows post processing, when no volume settings are found or when no
 * mask is set.
 */
using UnityEngine;
using UnityEngine.Rendering;

using Unity.Mathematics;

using Unity.Collections;

namespace Drasario.Graphics.PostProcessing
{
    public class VignettingPostProcessModule : IGraphicsModule
    {
        public static readonly string Identifier = "PostProcess/Vignetting";

        private VignettingPostProcessModule() : base(1, 0) { }

        public override bool IsCreated() { return true; }

        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool) { return true; }
        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool) { }

        protected override bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            // No default settings are passed, so a camera without matching volume settings takes
            // the bypass path.
            if (!moduleParams.srpCamera.IsPostProcessingAllowed() || !PostProcessVolumesManager.TryGetSettings<VignettingSettings, VignettingSettings.Parameters>(VignettingSettings.Type, moduleParams.srpCamera, null, out VignettingSettings settings, out VignettingSettings.Parameters parameters))
                return ByPassInternal(ref context, in commandBufferDataPool, ref moduleParams, inputs, ref outputs);

            // Only a missing mask bypasses; unlike color grading, an intensity of 0 still runs.
            if (settings.Mask == null)
                return ByPassInternal(ref context, in commandBufferDataPool, ref moduleParams, inputs, ref outputs);

            CommandBufferData commandBufferData = GetCommandBuffer(in moduleParams, inputs[0]);
            CommandBuffer commandBuffer = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, in commandBufferData);
            // Failure is reported with false, without bypassing.
            if (commandBuffer == null)
                return false;

            // With intensity 0 or below, the keyword is turned off, but the mask, intensity and
            // color are still written below.
            moduleParams.SetKeyword(Keywords.UseVignettingKeyword, parameters.intensity > 0.0f, commandBuffer);

            Texture mask = settings.Mask;
            commandBuffer.SetGlobalTexture(Uniforms.VignettingMaskProperty, mask);
            commandBuffer.SetGlobalFloat(Uniforms.VignettingIntensityProperty, parameters.intensity);
            // The color is passed to SetGlobalVector as a four-component vector.
            commandBuffer.SetGlobalVector(Uniforms.VignettingColorProperty, parameters.color);
            return true;
        }

        /// <summary>
        /// One command-buffer input and no outputs: the module's only effect is the global state it
        /// writes into that buffer.
        /// </summary>
        protected override void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count) { graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true); }
        protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count) { }

        private static class Uniforms
        {
            public static readonly int VignettingMaskProperty = Shader.PropertyToID("drasario_GlobalVignettingMaskTex");
            public static readonly int VignettingIntensityProperty = Shader.PropertyToID("drasario_GlobalVignettingIntensity");
            public static readonly int VignettingColorProperty = Shader.PropertyToID("drasario_GlobalVignettingColor");
        }

        //---------------------------------------------------------------------
        // KEYWORDS
        private static class Keywords
        {
            public static readonly GlobalKeyword UseVignettingKeyword = GlobalKeyword.Create("DRASARIO_USE_VIGNETTING");
        }
    }
}

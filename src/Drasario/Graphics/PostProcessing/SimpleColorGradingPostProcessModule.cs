/*
 * Turns on a global color-grading keyword and publishes a lookup texture and an intensity as
 * global shader values on the command buffer it receives, so that later shaders can apply the
 * grading. It owns no GPU resources, so creation and destruction do nothing and IsCreated returns
 * true. Execution calls ByPassInternal when the camera disallows post processing, when no volume
 * settings are found, when the lookup texture is missing, or when the intensity is not positive.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Assertions;

using Unity.Mathematics;
using Unity.Collections;


namespace Drasario.Graphics.PostProcessing
{
    public class SimpleColorGradingPostProcessModule : IGraphicsModule
    {
        public static readonly string Identifier = "PostProcess/Simple Color Grading";

        private SimpleColorGradingPostProcessModule() : base(1, 0) { }

        public override bool IsCreated() { return true; }

        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool) { return true; }
        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool) { }

        protected override bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            // Null is passed where TonemappingPostProcessModule passes its quality default
            // settings, so a camera with no matching volume settings takes the bypass path here.
            if (!moduleParams.srpCamera.IsPostProcessingAllowed() || !PostProcessVolumesManager.TryGetSettings<SimpleColorGradingSettings, SimpleColorGradingSettings.Parameters>(SimpleColorGradingSettings.Type, moduleParams.srpCamera, null, out SimpleColorGradingSettings settings, out SimpleColorGradingSettings.Parameters parameters))
                return ByPassInternal(ref context, in commandBufferDataPool, ref moduleParams, inputs, ref outputs);

            // An intensity of exactly 0, or any negative value, counts as no grading and takes the
            // bypass path.
            if (settings.GradingLUT == null || parameters.intensity <= 0.0f)
                return ByPassInternal(ref context, in commandBufferDataPool, ref moduleParams, inputs, ref outputs);

            // Input 0 is the single CommandBuffer description declared in GetInputTypesInternal.
            CommandBufferData commandBufferData = GetCommandBuffer(in moduleParams, inputs[0]);
            CommandBuffer commandBuffer = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, in commandBufferData);
            // A missing buffer is reported as failure with false, not as a bypass, and no keyword
            // or uniform is set.
            if (commandBuffer == null)
                return false;

            // The keyword is set through moduleParams instead of directly on the buffer.
            moduleParams.SetKeyword(Keywords.UseColorGradingKeyword, true, commandBuffer);

            Texture gradingLUT = settings.GradingLUT;
            commandBuffer.SetGlobalTexture(Uniforms.GradingLUTProperty, gradingLUT);
            commandBuffer.SetGlobalFloat(Uniforms.GradingIntensityProperty, parameters.intensity);
            return true;
        }

        /// <summary>
        /// One command-buffer input and no outputs: the module's only effect is the global keyword
        /// and uniforms it writes into that buffer.
        /// </summary>
        protected override void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count) { graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true); }
        protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count) { }

        private static class Uniforms
        {
            public static readonly int GradingLUTProperty = Shader.PropertyToID("_GradingLUT");
            public static readonly int GradingIntensityProperty = Shader.PropertyToID("_GradingIntensity");
        }

        //---------------------------------------------------------------------
        // KEYWORDS
        private static class Keywords
        {
            public static readonly GlobalKeyword UseColorGradingKeyword = GlobalKeyword.Create("DRASARIO_USE_SIMPLECOLORGRADING");
        }
    }
}

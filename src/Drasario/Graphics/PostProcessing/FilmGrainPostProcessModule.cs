/*
 * Switches on a film grain shader keyword and sets two global grain floats on the command buffer
 * that comes in as the module's single input. The module produces no outputs. On each execute it
 * first checks whether the camera allows post-processing and whether film grain volume settings
 * can be found. If either check fails, control goes to the bypass path. Create and destroy do no
 * work, so nothing is kept between executions.
 */
using UnityEngine;
using Unity.Collections;
using UnityEngine.Rendering;

namespace Drasario.Graphics.PostProcessing
{
    public class FilmGrainPostProcessModule : IGraphicsModule
    {
        // FilmGrainPostProcessModule Identifier
        public static readonly string Identifier = "PostProcess/Film Grain";
        // Shader constants
        static class Uniforms
        {
            /// <summary>
            /// The IDs are resolved once, when the class first loads, so each execute avoids a
            /// string lookup.
            /// </summary>
            public static readonly int GrainingIntensityProperty = Shader.PropertyToID("_GrainingIntensity");
            public static readonly int GrainingVarianceSquaredProperty = Shader.PropertyToID("_GrainingVarianceSquared");
        }

        static class Keywords
        { 
			public static readonly GlobalKeyword UseFilmGrainKeyword = GlobalKeyword.Create("DRASARIO_USE_FILMGRAIN");
		}

        // Constructor
        private FilmGrainPostProcessModule()
            : base(1, 0) // 1 input, no outputs
        { }


        // Get module status
        public override bool IsCreated() => true;

        // Create the module internal.
        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            // There is nothing to allocate, because every value is written into the command buffer
            // during execute.
            return true;
        }
        // Destroy a module
        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        { }

        // Execute the module internal. 
        protected override bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            // Thanks to short-circuiting, the volume settings are only looked up once the camera
            // is known to allow post-processing.
            if (!moduleParams.srpCamera.IsPostProcessingAllowed() ||
                !PostProcessVolumesManager.TryGetSettings(FilmGrainSettings.Type, moduleParams.srpCamera, default, out FilmGrainSettings settings, out FilmGrainSettings.Parameters paramters))
            {
                return ByPassInternal(ref context, commandBufferDataPool, ref moduleParams, inputs, ref outputs);
            }

            // Index 0 is the single command buffer input declared in GetInputTypesInternal, and
            // the pool maps it to the buffer that is written to.
            var inputCommandBuffer = IGraphicsModule.GetCommandBuffer(in moduleParams,inputs[0]);
            var cmd = CommandBufferDataPool.GetCommandBuffer(commandBufferDataPool, inputCommandBuffer);

			// A missing buffer reports failure before the keyword or the floats are touched.
			if (cmd == null)
                return false;

            moduleParams.SetKeyword(Keywords.UseFilmGrainKeyword, true, cmd);

            cmd.SetGlobalFloat(Uniforms.GrainingIntensityProperty, paramters.intensity);
            // The variance is squared here rather than in the shader, so a variance of 0.5 is sent
            // as 0.25.
            cmd.SetGlobalFloat(Uniforms.GrainingVarianceSquaredProperty, paramters.variance * paramters.variance);

            return true;
        }

        // Store input types
        protected override void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            // The description goes into the slot at count, and count then moves forward by one,
            // which matches the one input given to the base constructor.
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
        }

        // Store output types
        protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        { }
    }
}

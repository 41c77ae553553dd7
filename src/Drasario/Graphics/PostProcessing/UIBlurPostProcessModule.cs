/*
 * Builds a blurred, mip-chained copy of an input render texture for UI use and binds it as a
 * global texture. The first dispatch reads input mip 0 and writes a quarter-size result into mip 0
 * of the blur texture. Each later pass reads mip i-1 of that texture, writes the half-size result
 * into a temporary texture, and copies it into mip i, so no dispatch reads and writes the same
 * texture. Input 0 is the source texture, input 1 the command buffer, and output 0 describes the
 * finished blur texture. Execution bypasses when UIBlurManager.ShouldDrawUIBlur is false.
 */
using UnityEngine;
using UnityEngine.Rendering;

using Unity.Mathematics;

using Unity.Collections;

namespace Drasario.Graphics.PostProcessing
{
    public class UIBlurPostProcessModule : IGraphicsModule
    {
        /// <summary>
        /// Upper limit on blur levels; the helper's count for the downscaled size can lower it.
        /// </summary>
        private static readonly int _MipCount       = 5;
        /// <summary>
        /// Integer divisor applied to the input width and height before the first pass.
        /// </summary>
        private static readonly int _Downscale      = 4;
        private static readonly string _KernelName  = "BlurKernel";

        public static readonly string Identifier = "PostProcess/UIBlur";

        [SerializeField] private ComputeShader _computeShader;

        private ComputeKernel _kernel;

        private UIBlurPostProcessModule() : base(2, 1) { }

        public override bool IsCreated()
        {
            if (!ComputeKernel.IsValid(in _kernel))
                return false;

            return true;
        }

        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            if (_computeShader == null)
                return false;

            // TryCreate may produce an invalid kernel; creation still returns true and IsCreated
            // reports the kernel's validity.
            _kernel = ComputeKernel.TryCreate(_computeShader, _KernelName);

            return true;
        }

        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            ComputeKernel.Dispose(ref _kernel);
        }

        //---------------------------------------------------------------------
        // EXECUTION
        protected override bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            RenderTextureData input = GetData<RenderTextureData>(in moduleParams, in inputs[0]);
            // An invalid source fails the whole execution before the command buffer is fetched.
            if (!input.IsValid)
                return false;

            CommandBufferData commandBufferData = GetCommandBuffer(in moduleParams, in inputs[1]);
            CommandBuffer commandBuffer         = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, in commandBufferData);
            if (commandBuffer == null)
                return false;
            
            // This check comes after the buffer fetch, so a missing buffer is reported as failure
            // even when no blur is wanted.
            if (!UIBlurManager.ShouldDrawUIBlur)
                return ByPassInternal(ref context, in commandBufferDataPool, ref moduleParams, inputs, ref outputs);
            
            //-----------------------------------------------------------------
            int width                       = input.Descriptor.width / _Downscale;
            // Integer division: a 1920×1080 input gives a 480×270 first level.
            int height                      = input.Descriptor.height / _Downscale;
            // Example: if the helper returns 9 levels, 5 are used.
            int mipCount                    = math.min(TextureHelper.GetTextureMipmapsCount(width, height), _MipCount);

            // Mips are not generated automatically because each level is written by its own pass;
            // random write lets the kernel write to them.
            RenderTextureDescriptor desc0   = new RenderTextureDescriptor(width, height, input.Descriptor.colorFormat)
            {
                useMipMap = true,
                mipCount = mipCount,
                autoGenerateMips = false,
                enableRandomWrite = true
            };

            // Half size with one fewer mip (at least one), so temporary mip i-1 matches blur mip
            // i: for 480×270, blur mip 1 and temporary mip 0 are both 240×135.
            RenderTextureDescriptor desc1   = new RenderTextureDescriptor(UnityEngine.Mathf.Max(width / 2, 1), UnityEngine.Mathf.Max(height / 2, 1), input.Descriptor.colorFormat)
            {
                useMipMap = true,
                mipCount = UnityEngine.Mathf.Max(mipCount - 1, 1),
                autoGenerateMips = false,
                enableRandomWrite = true
            };

            commandBuffer.BeginSample("UIBlur");
            // Allocated under the global property ID, which later passes and the output refer to.
            RenderTextureAllocator.GetTemporaryRT(commandBuffer, Identifier, Uniforms.GlobalUIBlurTexProperty, desc0, false, FilterMode.Trilinear);
            //-----------------------------------------------------------------
            _kernel.SetComputeTextureParam(commandBuffer, Uniforms.InputTexProperty, input.NameID);
            // The first pass reads input mip 0. Its input texel size comes from the full-size
            // source and its output texel size from the downscaled level.
            commandBuffer.SetComputeIntParam(_computeShader, Uniforms.InputMipIDProperty, 0);
            commandBuffer.SetComputeVectorParam(_computeShader, Uniforms.InputTexelSizeProperty, TextureHelper.GetTextureTexelSize(input));
            commandBuffer.SetComputeVectorParam(_computeShader, Uniforms.OutputTexelSizeProperty, TextureHelper.GetTextureTexelSize(width, height));
            _kernel.SetComputeTextureParam(commandBuffer, Uniforms.OutputTexProperty, Uniforms.GlobalUIBlurTexProperty, 0);
            // Dispatch dimensions follow the downscaled size, not the input size.
            _kernel.CeilDispatch(commandBuffer, width, height, 1);
            //-----------------------------------------------------------------
            RenderTextureAllocator.GetTemporaryRT(commandBuffer, Identifier, Uniforms.TemporaryTexProperty, desc1, false, FilterMode.Trilinear);
            // With 5 levels from 480×270, the passes produce 240×135, 120×67, 60×33 and 30×16;
            // integer halving rounds down.
            for (int i = 1; i < mipCount; i++)
            {
                _kernel.SetComputeTextureParam(commandBuffer, Uniforms.InputTexProperty, Uniforms.GlobalUIBlurTexProperty);
                commandBuffer.SetComputeIntParam(_computeShader, Uniforms.InputMipIDProperty, i - 1);
                // Width and height still hold the size of mip i-1 here because they are halved
                // only on the next lines.
                commandBuffer.SetComputeVectorParam(_computeShader, Uniforms.InputTexelSizeProperty, TextureHelper.GetTextureTexelSize(width, height));

                // Max with 1 keeps every level at least one texel wide and high for small inputs.
                width = UnityEngine.Mathf.Max(width / 2, 1);
                height = UnityEngine.Mathf.Max(height / 2, 1);

                commandBuffer.SetComputeVectorParam(_computeShader, Uniforms.OutputTexelSizeProperty, TextureHelper.GetTextureTexelSize(width, height));
                // Temporary mip i-1 has the size just computed, which is also the size of blur mip
                // i.
                _kernel.SetComputeTextureParam(commandBuffer, Uniforms.OutputTexProperty, Uniforms.TemporaryTexProperty, i - 1);
                _kernel.CeilDispatch(commandBuffer, width, height, 1);
                // Copying back fills blur mip i, which the next pass reads as its input.
                commandBuffer.CopyTexture(Uniforms.TemporaryTexProperty, 0, i - 1, Uniforms.GlobalUIBlurTexProperty, 0, i);
            }

            // Only the temporary is released; the blur texture stays allocated for the global
            // binding and the output.
            RenderTextureAllocator.ReleaseTemporaryRT(commandBuffer, Identifier, Uniforms.TemporaryTexProperty);

            // Binds the texture under its own name so any shader can sample it as
            // drasario_GlobalUIBlurTex.
            commandBuffer.SetGlobalTexture(Uniforms.GlobalUIBlurTexProperty, Uniforms.GlobalUIBlurTexProperty);

            commandBuffer.EndSample("UIBlur");

            // The output uses desc0, so it describes the quarter-size level with its full mip
            // chain.
            RenderTextureData output    = new RenderTextureData(Uniforms.GlobalUIBlurTexProperty, desc0, false);
            outputs[0] = CreateData(in moduleParams, output, commandBufferData);

            return true;
        }
        //---------------------------------------------------------------------
        // COMMAND BUFFER PROPERTIES
        protected override void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count) { graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
            // The texture input and the command buffer input are registered here; execution reads
            // the command buffer from index 1.
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
        }
        /// <summary>
        /// One render-texture output, filled only when the blur runs.
        /// </summary>
        protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count) { graphicsDataTypes[count++] = GraphicsDataType.RenderTexture; }

        //---------------------------------------------------------------------
        // SHADER PROPERTIES
        private static class Uniforms
        {
            public static readonly int GlobalUIBlurTexProperty = Shader.PropertyToID("drasario_GlobalUIBlurTex");

            public static readonly int OutputTexProperty = Shader.PropertyToID("_Output");
            public static readonly int OutputTexelSizeProperty = Shader.PropertyToID("_OutputTexelSize");

            public static readonly int InputTexProperty = Shader.PropertyToID("_InputTex");
            public static readonly int InputTexelSizeProperty = Shader.PropertyToID("_InputTexelSize");
            public static readonly int InputMipIDProperty = Shader.PropertyToID("_InputMipID");
            
            public static readonly int TemporaryTexProperty = Shader.PropertyToID("_Temporary");
        }
    }
}

/*
 * Runs DLSS through the Streamline plugin, using a compute shader to move data in and out. Create
 * resolves the two kernels and keywords on a Data instance, IsValid confirms them, and Destroy
 * releases the kernels. Create must run before ExecuteInternal, because kernels and keywords
 * aren't serialized. Each frame, ExecuteInternal checks the inputs, acquires a Streamline
 * viewport, and copies color, motion vectors, depth and any ray-reconstruction guides into the
 * plugin's textures at the current render size. It then evaluates DLSS and moves the result into a
 * temporary output-size texture, with a raw copy or a conversion kernel.
 */
using System;
using Unity.Burst;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics.AntiAliasing
{
    public static class DLSS
    {
        /// <summary>
        /// Tag passed to RenderTextureAllocator when the output texture is requested.
        /// </summary>
        static readonly string _Identifier = "DLSS";
        /// <summary>
        /// Property IDs are resolved once, and the same IDs serve both kernels, whichever is
        /// dispatched.
        /// </summary>
        static class Uniforms
        {
            public static readonly int TexelSize = Shader.PropertyToID("_TexelSize");
            public static readonly int InputColor = Shader.PropertyToID("_InputColor");
            public static readonly int OutputColor = Shader.PropertyToID("_OutputColor");
            public static readonly int InputMotionVectors = Shader.PropertyToID("_InputMotionVectors");
            public static readonly int OutputMotionVectors = Shader.PropertyToID("_OutputMotionVectors");
            public static readonly int InputDepth = Shader.PropertyToID("_InputDepth");
            public static readonly int OutputDepth = Shader.PropertyToID("_OutputDepth");
            public static readonly int OutputReactiveMask = Shader.PropertyToID("_OutputReactiveMask");
            public static readonly int AlbedoProperty = Shader.PropertyToID("_Albedo");
            public static readonly int RWAlbedoProperty = Shader.PropertyToID("_RWAlbedo");
            public static readonly int SpecularAlbedoProperty = Shader.PropertyToID("_SpecularAlbedo");
            public static readonly int RWSpecularAlbedoProperty = Shader.PropertyToID("_RWSpecularAlbedo");
            public static readonly int NormalRoughnessProperty = Shader.PropertyToID("_NormalRoughness");
            public static readonly int RWNormalRoughnessProperty = Shader.PropertyToID("_RWNormalRoughness");
            public static readonly int SpecularHitDistanceProperty = Shader.PropertyToID("_SpecularHitDistance");
            public static readonly int RWSpecularHitDistanceProperty = Shader.PropertyToID("_RWSpecularHitDistance");
            public static readonly int DLSSResult = Shader.PropertyToID("_DLSSResult");
        }

        /// <summary>
        /// Must match the kernel names declared in the compute shader, or ComputeKernel.TryCreate
        /// produces kernels that fail IsValid.
        /// </summary>
        static class KernelNames
        {
            public static readonly string CopyInput = "CopyInput";
            public static readonly string CopyOutput = "CopyOutput";
        }

        /// <summary>
        /// A class, not a struct, so Create can bind the keywords in place through ref. IsValid
        /// treats a null instance as not created.
        /// </summary>
        public class Keywords
        {
            public ShaderLocalKeyword EnableReactiveMask = new("ENABLE_REACTIVE_MASK");
            public ShaderLocalKeyword UseRayReconstruction = new("USE_RAY_RECONSTRUCTION");
        }

        /// <summary>
        /// Per-asset DLSS settings read through AntiAliasingQuality.DLSSQuality.
        /// </summary>
        [Serializable]
        public struct Quality
        {
            public Streamline.StreamlinePlugin.DLSSMode mode;
            [Tooltip("Default: lets Streamline pick the default preset for the current mode\nCNN_PresetF: deprecated since SL 2.12, kept for compatibility\nTransformer_PresetJ: similar to preset K, might exhibit slightly less ghosting at the cost of extra flickering; K is generally recommended over J\nTransformer_PresetK: default preset for DLAA/Balanced/Quality modes, transformer based; best image quality at a higher performance cost\nRR_Default: Ray Reconstruction, lets Streamline pick the default model\nRR_Transformer_PresetD: Ray Reconstruction default model (transformer)\nRR_Transformer_PresetE: Ray Reconstruction latest transformer model (must use if DoF guide is needed)\nTransformer_PresetL: default preset for UltraPerformance mode; sharper, more stable image with less ghosting than J/K but more expensive\nTransformer_PresetM: default preset for Performance mode; similar image quality improvements as L but closer in speed to J/K")]
            public Streamline.StreamlinePlugin.DLSSPreset preset;
            public bool useReactiveMask;

            /// <summary>
            /// Balanced mode, Streamline's default preset, reactive mask off. Used as the field
            /// default in AntiAliasingQuality.
            /// </summary>
            public static Quality Default { get { return new Quality { mode = Streamline.StreamlinePlugin.DLSSMode.Balanced, preset = Streamline.StreamlinePlugin.DLSSPreset.Default, useReactiveMask = false, }; } }
        }

        /// <summary>
        /// Only the shader is saved with the asset. Kernels and keywords are rebuilt by Create at
        /// runtime.
        /// </summary>
        [Serializable]
        public struct Data
        {
            public ComputeShader shader;
            [NonSerialized]
            public Kernels kernels;
            [NonSerialized]
            public Keywords keywords;
        }

        /// <summary>
        /// Every texture must match the color texture's size and dynamic-scale flag. The four guide
        /// textures after motion vectors are checked only when the preset uses ray reconstruction.
        /// </summary>
        public struct InputTexture
        {
            public RenderTextureData colorRenderTexture;
            public RenderTextureData depthRenderTexture;
            public RenderTextureData motionVectors;
            public RenderTextureData albedoRT;
            public RenderTextureData specularAlbedoRT;
            public RenderTextureData normalRoughnessRT;
            public RenderTextureData specularHitDistanceRT;
        }

        public struct Kernels
        {
            public ComputeKernel CopyInput;
            public ComputeKernel CopyOutput;
        }

        /// <summary>
        /// True only after a successful Create on an assigned shader.
        /// </summary>
        public static bool IsValid(in Data data)
        {
            return data.shader != null &&
                ComputeKernel.IsValid(data.kernels.CopyInput) &&
                ComputeKernel.IsValid(data.kernels.CopyOutput) &&
                data.keywords != null;
        }

        /// <summary>
        /// Builds the kernels and keywords, then reports through IsValid. A null shader or missing
        /// kernel gives false rather than an exception here.
        /// </summary>
        public static bool Create(ref Data data)
        {
            data.kernels.CopyInput = ComputeKernel.TryCreate(data.shader, KernelNames.CopyInput);
            data.kernels.CopyOutput = ComputeKernel.TryCreate(data.shader, KernelNames.CopyOutput);
            data.keywords = new Keywords();
            ShaderLocalKeyword.Create(ref data.keywords.EnableReactiveMask, data.shader);
            ShaderLocalKeyword.Create(ref data.keywords.UseRayReconstruction, data.shader);
            return IsValid(data);
        }

        /// <summary>
        /// Releases the kernels only. The keywords object is left as it is.
        /// </summary>
        public static void Destroy(ref Data data)
        {
            ComputeKernel.Dispose(ref data.kernels.CopyInput);
            ComputeKernel.Dispose(ref data.kernels.CopyOutput);
        }

        /// <summary>
        /// Returns false when setup or required inputs are invalid. Returns true with bypass set
        /// when Streamline gives no viewport; aaColorRenderTexture then stays Invalid. Returns true
        /// with a valid aaColorRenderTexture when DLSS ran.
        /// </summary>
        public static bool ExecuteInternal(int width, int height, in Data data, AntiAliasingQuality quality, ref GraphicsModuleParams moduleParams, CommandBuffer cmdBuffer, in InputTexture input,
            out RenderTextureData aaColorRenderTexture, out bool bypass)
        {
            aaColorRenderTexture = RenderTextureData.Invalid;
            bypass = false;
            // The outputs are already set before this early return, so callers always see defined
            // values.
            if (!IsValid(data))
                return false;
            // Depth and motion vectors are mandatory. A size or dynamic-scale mismatch with color
            // aborts the pass instead of running on misaligned data.
            if (!RenderTextureIsValid(input.depthRenderTexture, input.colorRenderTexture) ||
                !RenderTextureIsValid(input.motionVectors, input.colorRenderTexture))
                return false;
            // DLSSQuality returns a struct copy, so the preset downgrade below changes only this
            // frame's request, not the asset.
            var dlssQuality = quality.DLSSQuality;
            // Ray-reconstruction presets need all four guide textures. If any is missing or
            // mismatched, the preset drops to Default.
            if (Streamline.StreamlinePlugin.UseRayReconstruction(dlssQuality.preset))
            {
                if (!RenderTextureIsValid(input.albedoRT, input.colorRenderTexture) ||
                    !RenderTextureIsValid(input.specularAlbedoRT, input.colorRenderTexture) ||
                    !RenderTextureIsValid(input.normalRoughnessRT, input.colorRenderTexture) ||
                    !RenderTextureIsValid(input.specularHitDistanceRT, input.colorRenderTexture))
                {
                    dlssQuality.preset = Streamline.StreamlinePlugin.DLSSPreset.Default; // attempt to execute the default
                }
            }
            // Streamline returns the current render size, the output size and the textures it will
            // read and write.
            if (Streamline.StreamlinePlugin.AcquireViewport(cmdBuffer, width, height, input.colorRenderTexture.Descriptor, moduleParams.srpCamera, dlssQuality, out var viewportHandle,
                out var resolution, out var effectTextures))
            {
                // Marks the camera as temporally anti-aliased.
                moduleParams.srpCamera.EnableFeature(DrasarioSRPCamera.FeatureFlags.TemporalAntiAliasing);
                cmdBuffer.BeginSample("DLSS");
                // Checked again after the possible downgrade, so the keyword and guide bindings
                // follow the preset actually sent to Streamline.
                var rayReconstruction = Streamline.StreamlinePlugin.UseRayReconstruction(dlssQuality.preset);
                // The keyword is set on every call, in either state, so a value from an earlier
                // frame can't carry over.
                cmdBuffer.SetKeyword(data.shader, data.keywords.EnableReactiveMask, dlssQuality.useReactiveMask);
                if (dlssQuality.useReactiveMask)
                {
                    data.kernels.CopyInput.SetComputeTextureParam(cmdBuffer, Uniforms.OutputReactiveMask, effectTextures.reactiveMask.rt);
                }
                cmdBuffer.SetKeyword(data.shader, data.keywords.UseRayReconstruction, rayReconstruction);
                // Texel size and dispatch use Streamline's current width and height, not the width
                // and height arguments.
                cmdBuffer.SetComputeVectorParam(data.shader, Uniforms.TexelSize, TextureHelper.GetTextureTexelSize((int)resolution.currentWidth, (int)resolution.currentHeight));
                data.kernels.CopyInput.SetComputeTextureParam(cmdBuffer, Uniforms.InputColor, input.colorRenderTexture.RenderTargetID);
                data.kernels.CopyInput.SetComputeTextureParam(cmdBuffer, Uniforms.OutputColor, effectTextures.colorIn.rt);
                data.kernels.CopyInput.SetComputeTextureParam(cmdBuffer, Uniforms.InputMotionVectors, input.motionVectors.RenderTargetID);
                data.kernels.CopyInput.SetComputeTextureParam(cmdBuffer, Uniforms.OutputMotionVectors, effectTextures.mvec.rt);
                data.kernels.CopyInput.SetComputeTextureParam(cmdBuffer, Uniforms.InputDepth, input.depthRenderTexture.RenderTargetID);
                data.kernels.CopyInput.SetComputeTextureParam(cmdBuffer, Uniforms.OutputDepth, effectTextures.depth.rt);
                if (rayReconstruction)
                {
                    data.kernels.CopyInput.SetComputeTextureParam(cmdBuffer, Uniforms.AlbedoProperty, input.albedoRT.RenderTargetID);
                    data.kernels.CopyInput.SetComputeTextureParam(cmdBuffer, Uniforms.RWAlbedoProperty, effectTextures.albedo.rt);
                    data.kernels.CopyInput.SetComputeTextureParam(cmdBuffer, Uniforms.SpecularAlbedoProperty, input.specularAlbedoRT.RenderTargetID);
                    data.kernels.CopyInput.SetComputeTextureParam(cmdBuffer, Uniforms.RWSpecularAlbedoProperty, effectTextures.specularAlbedo.rt);
                    data.kernels.CopyInput.SetComputeTextureParam(cmdBuffer, Uniforms.NormalRoughnessProperty, input.normalRoughnessRT.RenderTargetID);
                    data.kernels.CopyInput.SetComputeTextureParam(cmdBuffer, Uniforms.RWNormalRoughnessProperty, effectTextures.normalRoughness.rt);
                    data.kernels.CopyInput.SetComputeTextureParam(cmdBuffer, Uniforms.SpecularHitDistanceProperty, input.specularHitDistanceRT.RenderTargetID);
                    data.kernels.CopyInput.SetComputeTextureParam(cmdBuffer, Uniforms.RWSpecularHitDistanceProperty, effectTextures.specularHitDistance.rt);
                }
                // The copy into Streamline's textures is recorded before Execute, so DLSS reads
                // the filled inputs.
                data.kernels.CopyInput.CeilDispatch(cmdBuffer, (int)resolution.currentWidth, (int)resolution.currentHeight, 1);
                Streamline.StreamlinePlugin.Execute(cmdBuffer, viewportHandle);
                // The output descriptor copies the color texture's format and settings but takes
                // the DLSS output size.
                var outputDesc = input.colorRenderTexture.Descriptor;
                outputDesc.width = (int)resolution.outputWidth;
                outputDesc.height = (int)resolution.outputHeight;
                // Dynamic scale is off because the result is already at output size. Random write
                // is on because CopyOutput writes it from a compute kernel.
                outputDesc.useDynamicScale = false;
                outputDesc.enableRandomWrite = true;
                RenderTextureAllocator.GetTemporaryRT(cmdBuffer, _Identifier, Uniforms.DLSSResult, outputDesc, false);
                // A direct CopyTexture needs matching formats. Otherwise the CopyOutput kernel
                // converts while it copies.
                if (outputDesc.graphicsFormat == effectTextures.colorOut.rt.graphicsFormat)
                {
                    cmdBuffer.CopyTexture(effectTextures.colorOut.rt, 0, 0, 0, 0, (int)resolution.outputWidth, (int)resolution.outputHeight, Uniforms.DLSSResult, 0, 0, 0, 0);
                }
                else
                {
                    // Texel size is reset to the output size, because the input copy left it at
                    // the render size.
                    cmdBuffer.SetComputeVectorParam(data.shader, Uniforms.TexelSize, TextureHelper.GetTextureTexelSize((int)resolution.outputWidth, (int)resolution.outputHeight));
                    data.kernels.CopyOutput.SetComputeTextureParam(cmdBuffer, Uniforms.InputColor, effectTextures.colorOut.rt);
                    data.kernels.CopyOutput.SetComputeTextureParam(cmdBuffer, Uniforms.OutputColor, Uniforms.DLSSResult);
                    data.kernels.CopyOutput.CeilDispatch(cmdBuffer, (int)resolution.outputWidth, (int)resolution.outputHeight, 1);
                }
                // The returned texture refers to the temporary DLSSResult target allocated above,
                // described by the output descriptor.
                aaColorRenderTexture = new RenderTextureData(Uniforms.DLSSResult, outputDesc, false);
                cmdBuffer.EndSample("DLSS");
            }
            else
            {
                // No viewport means no work was recorded. The caller must use the unprocessed
                // color.
                bypass = true;
            }
            return true;
        }

        /// <summary>
        /// Example: color at 1280x720 with dynamic scale on and depth at 1280x720 with it off is
        /// rejected. The same holds for any width or height mismatch, or an invalid texture.
        /// </summary>
        static bool RenderTextureIsValid(RenderTextureData rt, RenderTextureData colorRT)
        {
            if (!rt.IsValid || rt.Descriptor.useDynamicScale != colorRT.Descriptor.useDynamicScale ||
                rt.Descriptor.width != colorRT.Descriptor.width || rt.Descriptor.height != colorRT.Descriptor.height)
            {
                return false;
            }
            return true;
        }
    }
}

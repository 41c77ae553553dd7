/*
 * Records GPU compute work that reduces a radiance texture holding sampled directions per probe
 * into spherical harmonics coefficients, then can render one probe's coefficients back into a
 * texture. Create looks up two kernels by name in one compute shader, and IsValid requires both.
 * Resolve fills the SH and validity buffers from the radiance texture, Evaluate reads the SH
 * buffer back into an output texture for one probe, and Execute chains the two. Every call only
 * records commands into the CommandBuffer, so nothing runs until the buffer is executed.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    public struct IrradianceProbeResolveFromTexture
    {
        // Default compute shader name
        public const string DefaultComputeShaderName = "IrradianceProbeResolve";

        /// <summary>
        /// Describes one resolve pass: the radiance texture is the input, shBuffer and
        /// validityBuffer receive results, and the same shBuffer is read again by evaluation.
        /// </summary>
        public struct Settings
        {
            public uint probeCount;
            public uint shSampleCount;

            public RenderTextureData radianceTex;
            public GraphicsBuffer shBuffer;
            public GraphicsBuffer validityBuffer;
        }

        public static class Uniforms
        {
            public static readonly int SampleDirectionCountPerProbeProperty = Shader.PropertyToID("_SampleDirectionCountPerProbe");
            public static readonly int ProbeCountProperty = Shader.PropertyToID("_ProbeCount");
            public static readonly int TempRadianceTextureProperty = Shader.PropertyToID("_TempRadianceTexture");
            public static readonly int TempRadianceTexture_TexelSizeProperty = Shader.PropertyToID("_TempRadianceTexture_TexelSize");
            public static readonly int RWValidityBufferProperty = Shader.PropertyToID("_RWValidityBuffer");
            public static readonly int RWSphericalHarmonicsBufferProperty = Shader.PropertyToID("_RWSphericalHarmonicsBuffer");
            public static readonly int SphericalHarmonicsBufferProperty = Shader.PropertyToID("_SphericalHarmonicsBuffer");
            public static readonly int RWTempRadianceTextureProperty = Shader.PropertyToID("_RWTempRadianceTexture");
            public static readonly int ProbeIndexProperty = Shader.PropertyToID("_ProbeIndex");
        }

        public static class KernelNames
        {
            public const string SHResolve = "SHResolve";
            public const string SHEvaluate = "SHEvaluate";
        }

        /// <summary>
        /// Both kernels stay default until Create assigns them; Dispose returns them to default.
        /// </summary>
        public ComputeKernel resolveKernel;
        public ComputeKernel evaluateKernel;

        public static IrradianceProbeResolveFromTexture Create(ComputeShader computeShader)
        {
            return new IrradianceProbeResolveFromTexture
            {
                evaluateKernel = ComputeKernel.TryCreate(computeShader, KernelNames.SHEvaluate),
                resolveKernel = ComputeKernel.TryCreate(computeShader, KernelNames.SHResolve)
            };
        }

        /// <summary>
        /// Each kernel is disposed and then reset, so the struct no longer holds the released
        /// kernels.
        /// </summary>
        public static void Dispose(ref IrradianceProbeResolveFromTexture resolve)
        {
            ComputeKernel.Dispose(ref resolve.evaluateKernel);
            resolve.evaluateKernel = default;
            ComputeKernel.Dispose(ref resolve.resolveKernel);
            resolve.resolveKernel = default;
        }

        public static bool IsValid(in IrradianceProbeResolveFromTexture resolve)
        {
            return ComputeKernel.IsValid(resolve.evaluateKernel) && ComputeKernel.IsValid(resolve.resolveKernel);
        }

        /// <summary>
        /// Sets the probe count, samples per probe and radiance texel size, binds the texture as
        /// input and both buffers as writable outputs, then dispatches along x over probeCount.
        /// </summary>
        public static void Resolve(in IrradianceProbeResolveFromTexture resolve, CommandBuffer cmdBuffer, in Settings settings)
        {
            var kernel = resolve.resolveKernel;

            cmdBuffer.SetComputeIntParam(kernel.ComputeShader, Uniforms.ProbeCountProperty, (int)settings.probeCount);
            cmdBuffer.SetComputeIntParam(kernel.ComputeShader, Uniforms.SampleDirectionCountPerProbeProperty, (int)settings.shSampleCount);
            cmdBuffer.SetComputeVectorParam(kernel.ComputeShader, Uniforms.TempRadianceTexture_TexelSizeProperty, TextureHelper.GetTextureTexelSize(settings.radianceTex.Descriptor));

            kernel.SetComputeTextureParam(
                cmdBuffer,
                Uniforms.TempRadianceTextureProperty,
                settings.radianceTex.RenderTargetID);

            kernel.SetComputeBufferParam(cmdBuffer, Uniforms.RWSphericalHarmonicsBufferProperty, settings.shBuffer);
            kernel.SetComputeBufferParam(cmdBuffer, Uniforms.RWValidityBufferProperty, settings.validityBuffer);

            kernel.CeilDispatch(cmdBuffer, (int)settings.probeCount, 1, 1);
        }

        /// <summary>
        /// Writes the reconstruction of probe probeIndex into output, with texel size taken from
        /// output rather than from the radiance texture.
        /// </summary>
        public static void Evaluate(
            in IrradianceProbeResolveFromTexture resolve, CommandBuffer cmdBuffer, in Settings settings,
            RenderTextureData output, int probeIndex)
        {
            var kernel = resolve.evaluateKernel;
            cmdBuffer.SetComputeIntParam(
                kernel.ComputeShader, Uniforms.ProbeIndexProperty, probeIndex);
            cmdBuffer.SetComputeVectorParam(kernel.ComputeShader, Uniforms.TempRadianceTexture_TexelSizeProperty, TextureHelper.GetTextureTexelSize(output.Descriptor));
            kernel.SetComputeBufferParam(
                cmdBuffer, Uniforms.SphericalHarmonicsBufferProperty, settings.shBuffer);
            kernel.SetComputeTextureParam(
                cmdBuffer, Uniforms.RWTempRadianceTextureProperty, output.RenderTargetID);
            // The dispatch spans output's width by height, so the kernel works per output pixel.
            kernel.CeilDispatch(cmdBuffer, output.Descriptor.width, output.Descriptor.height, 1);
        }

        /// <summary>
        /// A negative probeIndex, the default of -1, runs only the resolve; otherwise the chosen
        /// probe is evaluated into settings.radianceTex, overwriting the radiance it was resolved
        /// from.
        /// </summary>
        public static void Execute(
            in IrradianceProbeResolveFromTexture resolve, CommandBuffer cmdBuffer, in Settings settings, int probeIndex = -1)
        {
            // Resolve is recorded first so the SH buffer is filled before evaluation reads it. Its
            // texel-size vector, set on the whole compute shader, is also what the evaluate kernel
            // sees here, since this branch does not set it again.
            Resolve(resolve, cmdBuffer, settings);
            if (probeIndex >= 0)
            {
                var kernel = resolve.evaluateKernel;
                cmdBuffer.SetComputeIntParam(
                    kernel.ComputeShader, Uniforms.ProbeIndexProperty, probeIndex);
                kernel.SetComputeBufferParam(
                    cmdBuffer, Uniforms.SphericalHarmonicsBufferProperty, settings.shBuffer);
                kernel.SetComputeTextureParam(
                    cmdBuffer, Uniforms.RWTempRadianceTextureProperty, settings.radianceTex.RenderTargetID);
                kernel.CeilDispatch(cmdBuffer, settings.radianceTex.Descriptor.width, settings.radianceTex.Descriptor.height, 1);
            }
        }
    }
}

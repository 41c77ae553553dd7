/*
 * Blurs a 3D grid of spherical-harmonics irradiance probes on the GPU with a separable Gaussian,
 * then runs a final pass that compares the blurred probes against the originals. PostProcessBlur
 * checks its inputs and uploads the sources into the first of two ping-pong compute buffers. It
 * builds normalized 1D weights with ComputeGaussianKernel1D and records up to three axis passes
 * into one command buffer, swapping source and destination after each pass. The final pass is
 * bound to the original probes and to the blurred buffer, and a counter buffer it fills is read
 * back and logged. The command buffer runs synchronously before the results are read back, so the
 * whole call blocks until the GPU finishes.
 */
using System;
using Drasario.Common;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    public static class IrradianceProbeGaussianBlurPostProcess
    {
        public const string DefaultShaderName = "IrradianceProbeGaussianBlurPostProcess";

        /// <summary>
        /// Selects which axis passes run. Everything is -1, so it sets every bit and enables all
        /// three passes.
        /// </summary>
        [Flags]
        public enum Flags
        {
            None = 0,
            BlurX = 1 << 0,
            BlurY = 1 << 1,
            BlurZ = 1 << 2,
            Everything = -1
        }

        /// <summary>
        /// kernelSize must be odd, and the kernel names are looked up in shader.
        /// revertBlurKernelName names the pass that runs after the blur.
        /// </summary>
        [Serializable]
        public struct Settings
        {
            public ComputeShader shader;
            public int kernelSize;
            public float kernelSigma;
            public string blurXKernelName;
            public string blurYKernelName;
            public string blurZKernelName;
            public Flags flags;
            public float maxThresholdRatio;
            public string revertBlurKernelName;
        }

        /// <summary>
        /// Property IDs are hashed once here, not on every call. The strings must match the names
        /// in the compute shader.
        /// </summary>
        public static class Uniforms
        {
            public static readonly int MaxThresholdRatioProperty =
                Shader.PropertyToID("_MaxThresholdRatio");

            public static readonly int DimensionsProperty = Shader.PropertyToID("_Dimensions");
            public static readonly int ProbeCountProperty = Shader.PropertyToID("_ProbeCount");
            public static readonly int KernelRadiusProperty = Shader.PropertyToID("_KernelRadius");
            public static readonly int KernelBufferProperty = Shader.PropertyToID("_KernelBuffer");
            public static readonly int SourceBufferProperty = Shader.PropertyToID("_SourceBuffer");
            public static readonly int DestBufferProperty = Shader.PropertyToID("_DestBuffer");

            public static readonly int ThresholdOverflowProbeCountProperty =
                Shader.PropertyToID("_ThresholdOverflowProbeCount");
        }

        /// <summary>
        /// Returns null when the input is rejected, otherwise a new array of the same length as
        /// sources. The input array is not changed. Dispatch sizes come from resolution, which is
        /// not checked against sources.Length.
        /// </summary>
        public unsafe static SphericalHarmonicsL2[] PostProcessBlur(in Settings settings, in Vector3Int resolution,
            SphericalHarmonicsL2[] sources)
        {
            if (sources == null)
            {
                IDrasarioLogger.LogError<GraphicsLogTag>("IrradianceProbePostProcessBlur", "Source SHs not specified.");
                return null;
            }

            // An even size has no center tap. An odd size gives a radius, for example kernelSize 5
            // gives halfKernelSize 2.
            if (settings.kernelSize % 2 == 0)
            {
                IDrasarioLogger.LogError<GraphicsLogTag>("IrradianceProbePostProcessBlur",
                    "Kernel size should be an odd number.");
                return null;
            }

            // Only the three axis bits are tested, so other bits set in flags do not count as a
            // blur.
            if ((settings.flags & (Flags.BlurX | Flags.BlurY | Flags.BlurZ)) == Flags.None)
            {
                IDrasarioLogger.LogWarning<GraphicsLogTag>("IrradianceProbePostProcessBlur",
                    "No Blur specified in Flags.");
                return null;
            }

            // Buffers Setup
            ComputeBuffer[] buffers =
            {
                new ComputeBuffer(sources.Length, UnsafeUtility.SizeOf<SphericalHarmonicsL2>(), ComputeBufferType.Structured),
                new ComputeBuffer(sources.Length, UnsafeUtility.SizeOf<SphericalHarmonicsL2>(), ComputeBufferType.Structured)
            };
            buffers[0].name = "SphericalHarmonicsBuffer0";
            buffers[1].name = "SphericalHarmonicsBuffer1";
            // Only buffer 0 starts with data. Buffer 1 is first written by whichever pass runs
            // first.
            buffers[0].SetData(sources);

            // Constants Setup
            var Tx = resolution.x;
            var Ty = resolution.y;
            var Tz = resolution.z;

            var halfKernelSize = (settings.kernelSize - 1) / 2;

            var kernel0 = ComputeKernel.TryCreate(settings.shader, settings.blurXKernelName);
            var kernel1 = ComputeKernel.TryCreate(settings.shader, settings.blurYKernelName);
            var kernel2 = ComputeKernel.TryCreate(settings.shader, settings.blurZKernelName);
            ComputeKernel[] kernels = { kernel0, kernel1, kernel2 };

            // Empty Buffer for Kernel
            var kernelBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, settings.kernelSize,
                sizeof(float));
            kernelBuffer.name = "GaussianBlurKernelBuffer";

            // Kernels Setup
            using var kernelWeights = new NativeArray<float>(settings.kernelSize, Allocator.TempJob);
            // The weights are computed on the CPU. The NativeArray is freed when the method
            // returns, because of the using declaration.
            ComputeGaussianKernel1D(kernelWeights.GetUnsafePtr(), (uint)settings.kernelSize, settings.kernelSigma);
            kernelBuffer.SetData(kernelWeights);

            // Exec
            var commandBuffer = new CommandBuffer()
            {
                name = "IrradianceProbePostProcessBlur",
            };

            // The weight buffer is bound to all three kernels, even those whose pass is disabled.
            foreach (var kernel in kernels)
            {
                kernel.SetComputeBufferParam(commandBuffer, Uniforms.KernelBufferProperty, kernelBuffer);
            }

            // Radius and dimensions are set on the shader, not on a single kernel, so every kernel
            // in it sees them.
            commandBuffer.SetComputeIntParam(settings.shader, Uniforms.KernelRadiusProperty, halfKernelSize);
            commandBuffer.SetComputeVectorParam(settings.shader, Uniforms.DimensionsProperty,
                new Vector3(Tx, Ty, Tz));

            // Tracks which buffer holds the latest result. For example, with X and Z enabled, X
            // reads 0 and writes 1, the swap follows, and Z reads 1 and writes 0, which leaves src
            // at 0.
            var bufferIndices = (src: 0, dst: 1);
            
            // BlurX
            if ((settings.flags & Flags.BlurX) > 0)
            {
                // Ceiling division covers partial thread groups. For example, Tx 10 with a group
                // width of 8 gives 2 groups.
                var kernel0Thread = new Vector3Int
                {
                    x = (Tx + kernel0.X - 1) / kernel0.X,
                    y = (Ty + kernel0.Y - 1) / kernel0.Y,
                    z = (Tz + kernel0.Z - 1) / kernel0.Z
                };

                kernel0.SetComputeBufferParam(commandBuffer, Uniforms.SourceBufferProperty, buffers[bufferIndices.src]);
                kernel0.SetComputeBufferParam(commandBuffer, Uniforms.DestBufferProperty, buffers[bufferIndices.dst]);
                kernel0.Dispatch(commandBuffer, kernel0Thread);

                (bufferIndices.src, bufferIndices.dst) = (bufferIndices.dst, bufferIndices.src);
            }

            // BlurY
            if ((settings.flags & Flags.BlurY) > 0)
            {
                // Same as the X pass, with this kernel's own thread-group sizes.
                var kernel1Thread = new Vector3Int
                {
                    x = (Tx + kernel1.X - 1) / kernel1.X,
                    y = (Ty + kernel1.Y - 1) / kernel1.Y,
                    z = (Tz + kernel1.Z - 1) / kernel1.Z
                };

                kernel1.SetComputeBufferParam(commandBuffer, Uniforms.SourceBufferProperty, buffers[bufferIndices.src]);
                kernel1.SetComputeBufferParam(commandBuffer, Uniforms.DestBufferProperty, buffers[bufferIndices.dst]);
                kernel1.Dispatch(commandBuffer, kernel1Thread);

                (bufferIndices.src, bufferIndices.dst) = (bufferIndices.dst, bufferIndices.src);
            }

            // BlurZ
            if ((settings.flags & Flags.BlurZ) > 0)
            {
                var kernel2Thread = new Vector3Int
                {
                    x = (Tx + kernel2.X - 1) / kernel2.X,
                    y = (Ty + kernel2.Y - 1) / kernel2.Y,
                    z = (Tz + kernel2.Z - 1) / kernel2.Z
                };

                kernel2.SetComputeBufferParam(commandBuffer, Uniforms.SourceBufferProperty, buffers[bufferIndices.src]);
                kernel2.SetComputeBufferParam(commandBuffer, Uniforms.DestBufferProperty, buffers[bufferIndices.dst]);
                kernel2.Dispatch(commandBuffer, kernel2Thread);

                (bufferIndices.src, bufferIndices.dst) = (bufferIndices.dst, bufferIndices.src);
            }

            // Revert Blur
            var threshold = new int[1];
            var thresholdBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 1, sizeof(int));
            thresholdBuffer.name = "ThresholdOverflowProbeCount";
            thresholdBuffer.SetData(threshold);
            
            // With two buffers, (src + 1) % 2 picks the buffer that does not hold the blurred
            // result. That buffer is overwritten with the original sources when the command buffer
            // runs, after the blur passes recorded above.
            var bufferIndex = (src: bufferIndices.src, dest: (bufferIndices.src + 1) % buffers.Length);
            commandBuffer.SetBufferData(buffers[bufferIndex.dest], sources);

            var thresholdOperator = ComputeKernel.TryCreate(settings.shader, settings.revertBlurKernelName);
            commandBuffer.SetComputeFloatParam(settings.shader, Uniforms.MaxThresholdRatioProperty, settings.maxThresholdRatio);
            commandBuffer.SetComputeIntParam(settings.shader, Uniforms.ProbeCountProperty, sources.Length);
            
            // A one-dimensional dispatch over the probe count, rounded up to whole thread groups.
            Vector3Int thresholdOpThreads = new Vector3Int
            {
                x = (sources.Length + thresholdOperator.X - 1) / thresholdOperator.X,
                y = 1,
                z = 1
            };
            
            thresholdOperator.SetComputeBufferParam(commandBuffer, Uniforms.SourceBufferProperty, buffers[bufferIndex.dest]);
            // The destination is the buffer holding the blurred probes, so the final result stays
            // in buffers[bufferIndex.src], which is the buffer read back below.
            thresholdOperator.SetComputeBufferParam(commandBuffer, Uniforms.DestBufferProperty, buffers[bufferIndex.src]);
            thresholdOperator.SetComputeBufferParam(commandBuffer, Uniforms.ThresholdOverflowProbeCountProperty, thresholdBuffer);
            thresholdOperator.Dispatch(commandBuffer, thresholdOpThreads);

            // ExecuteCommandBuffer runs the commands immediately. The GetData calls that follow
            // wait for the GPU results.
            UnityEngine.Graphics.ExecuteCommandBuffer(commandBuffer);
            commandBuffer.Dispose();
            thresholdBuffer.GetData(threshold);
            thresholdBuffer.Dispose();

            // The percentage is relative to Tx*Ty*Tz, not to sources.Length.
            IDrasarioLogger.Log<GraphicsLogTag>("IrradianceProbeBlurPostProcess",
                $"Found {threshold[0]}/{Tx * Ty * Tz} pixels to undo. {(float)threshold[0] / (Tx * Ty * Tz) * 100f:###.##}%");
            
            // Finishing Touches
            var output = new SphericalHarmonicsL2[sources.Length];
            buffers[bufferIndex.src].GetData(output);

            for (var i = 0; i < buffers.Length; i++)
            {
                buffers[i].Dispose();
            }

            kernelBuffer.Dispose();
            return output;
        }

        /// <summary>
        /// Evaluates the normalized Gaussian exp(-x²/2σ²)/sqrt(2πσ²). Its constant factor cancels
        /// once ComputeGaussianKernel1D divides the weights by their sum.
        /// </summary>
        private static float GetGaussian(float x, float sigma)
        {
            var a = 2 * sigma * sigma;
            var k = math.exp(-(x * x) / a) / math.sqrt(math.PI * a);
            return k;
        }

        /// <summary>
        /// dest must hold size floats. Tap i gets offset i - size/2, so size 5 gives offsets -2 to
        /// 2. The second loop divides by the sum so the weights add up to 1.
        /// </summary>
        private unsafe static void ComputeGaussianKernel1D(void* dest, uint size, float sigma)
        {
            float sum = 0;

            for (var i = 0; i < size; i++)
            {
                var k = GetGaussian(i - (int)(size / 2), sigma);
                ((float*)dest)[i] = k;
                sum += k;
            }

            for (var i = 0; i < size; i++)
            {
                ((float*)dest)[i] /= sum;
            }
        }

        public struct Uint3
        {
            public uint x;
            public uint y;
            public uint z;

        }
    }
}

/*
 * Records the first GPU step of placing instances for one layer. Create builds two kernels plus
 * two small buffers that the step owns: a single-uint layer count and one set of indirect dispatch
 * arguments. Each Execute binds the shared constant buffer, then dispatches a one-group reset
 * kernel on those buffers and the caller's instance count buffer. It then dispatches the ordered
 * dithering kernel over a discretizationStep × discretizationStep grid, with values read from the
 * per-layer CPU entry. ProceduralPlacementComputeMatrix later reuses the layer count and the args
 * buffer, so the args written here size its indirect dispatch.
 */
using System.Runtime.CompilerServices;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Rendering;
using static Drasario.Graphics.ProceduralPlacement.ProceduralPlacementDiscretize.Uniforms;

namespace Drasario.Graphics.ProceduralPlacement
{
    /// <summary>
    /// Settings provided to the execution of the <see cref="ProceduralPlacementDiscretize"/> kernel.
    /// </summary>
    public struct ProceduralPlacementDiscretize
    {
        public ComputeShader shader;
        public ComputeKernel orderedDitheringKernel;
        public ComputeKernel resetBufferKernel;
        /// <summary>
        /// A structured buffer holding one uint, set to 0 at creation. It is bound as writable to
        /// both kernels and later read by the compute-matrix pass.
        /// </summary>
        public GraphicsBuffer layerCount;
        /// <summary>
        /// One IndirectDispatchArguments record (12 bytes) used as the indirect args for the
        /// compute-matrix dispatch.
        /// </summary>
        public GraphicsBuffer layerIndirectArgsBuffer;
        /// <summary>
        /// Stored at creation and not read by Execute. ProceduralPlacementPopulate copies the same
        /// seed into the shared constant buffer.
        /// </summary>
        public int seed;

        /// <summary>
        /// Create the procedural placement discretizer settings
        /// </summary>
        /// <param name="shader">Compute shader to use</param>
        /// <param name="kernels">Kernel names</param>
        /// <param name="seed">Seed to use</param>
        /// <returns>Output ProceduralPlacementDiscretize</returns>
        public static ProceduralPlacementDiscretize Create(ComputeShader shader, in Kernels kernels, int seed)
        {
            // The buffers are created with a count of one each, so a single instance of this
            // struct serves one dispatch chain at a time.
            ProceduralPlacementDiscretize discretizePositions = new ProceduralPlacementDiscretize
            {
                shader = shader,
                orderedDitheringKernel = ComputeKernel.TryCreate(shader, kernels.orderedDiterhing),
                resetBufferKernel = ComputeKernel.TryCreate(shader, kernels.resetBuffer),
                layerCount = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 1, sizeof(uint)),
                layerIndirectArgsBuffer = new GraphicsBuffer(GraphicsBuffer.Target.IndirectArguments, 1, UnsafeUtility.SizeOf<ProceduralPlacementComputeMatrix.IndirectDispatchArguments>()),
                seed = seed,
            };

            // Starts the counter at 0, so the buffer holds a defined value before any kernel has
            // run.
            discretizePositions.layerCount.SetData(new uint[1] { 0u });
            // Starting with 1, 1, 1 gives a valid one-group dispatch if the compute-matrix pass
            // reads the args before any kernel has written them. Zeroed args would instead run no
            // groups.
            discretizePositions.layerIndirectArgsBuffer.SetData(new ProceduralPlacementComputeMatrix.IndirectDispatchArguments[1] { new ProceduralPlacementComputeMatrix.IndirectDispatchArguments { threadGroupX = 1, threadGroupY = 1, threadGroupZ = 1 } });
            discretizePositions.layerCount.name = "layerCount";
            discretizePositions.layerIndirectArgsBuffer.name = "layerIndirectArgsBuffer";
            return discretizePositions;
        }

        /// <summary>
        /// Execute the command list
        /// </summary>
        /// <param name="discretizePositions">Compute parameters</param>
        /// <param name="cmdBuffer">Rendering command list</param>
        /// <param name="inputData">Command parameters</param>
        public static unsafe void Execute(in ProceduralPlacementDiscretize discretizePositions, CommandBuffer cmdBuffer,
            in InputData inputData)
        {
            uint constantBufferByteStride = (uint)SystemInfo.constantBufferOffsetAlignment;
            ComputeShader shader = discretizePositions.shader;

            // The same constant buffer that ProceduralPlacementComputeMatrix binds.
            // ProceduralPlacementPopulate uploads it once per Execute before both passes.
            cmdBuffer.SetComputeConstantBufferParam(shader, ProceduralPlacementConstantBufferProperty,
                inputData.constantBuffer, 0, inputData.constantBuffer.stride * inputData.constantBuffer.count);

            // Dispatched with one group before the dithering kernel in the same command buffer, so
            // its writes to the layer count, args and instance count buffers come first for each
            // layer.
            ComputeKernel resetBufferKernel = discretizePositions.resetBufferKernel;
            resetBufferKernel.SetComputeBufferParam(cmdBuffer, RWLayerCountProperty, discretizePositions.layerCount);
            resetBufferKernel.SetComputeBufferParam(cmdBuffer, RWLayerIndirectArgsProperty, discretizePositions.layerIndirectArgsBuffer);
            resetBufferKernel.SetComputeBufferParam(cmdBuffer, RWInstanceCountBufferProperty, inputData.instanceCountBuffer);
            resetBufferKernel.CeilDispatch(cmdBuffer, 1, 1, 1);

            // Binds the same layer count and args buffers as the reset kernel, plus the layer
            // descriptions and the caller's instance buffers.
            ComputeKernel orderedDitheringKernel = discretizePositions.orderedDitheringKernel;
            orderedDitheringKernel.SetComputeBufferParam(cmdBuffer, LayerDescriptionsProperty, inputData.layerDescriptionBuffer);
            orderedDitheringKernel.SetComputeBufferParam(cmdBuffer, RWInstanceBufferProperty, inputData.instanceBuffer);
            orderedDitheringKernel.SetComputeBufferParam(cmdBuffer, RWInstanceCountBufferProperty, inputData.instanceCountBuffer);
            orderedDitheringKernel.SetComputeBufferParam(cmdBuffer, RWLayerCountProperty, discretizePositions.layerCount);
            orderedDitheringKernel.SetComputeBufferParam(cmdBuffer, RWLayerIndirectArgsProperty, discretizePositions.layerIndirectArgsBuffer);

            // The entry at layerIndex must be written before this call, because its fields are
            // read on the CPU to set shader parameters. ProceduralPlacementPopulate.Execute writes
            // it immediately before calling here.
            ProceduralPlacementLayerConstantBuffer* layerConstantBuffer =
                inputData.perLayerConstantBufferData + inputData.layerIndex;
            cmdBuffer.SetComputeIntParam(shader, LayerIndexProperty, (int)layerConstantBuffer->layerIndex);
            // A one-hot mask chosen from the layer's density map channel. For example, channel 2
            // gives (0, 0, 1, 0).
            cmdBuffer.SetComputeVectorParam(shader, DensityMapFilterProperty, layerConstantBuffer->densityMapFilter);
            // Both the step and its reciprocal are sent. For example, a step of 32 gives 0.03125.
            cmdBuffer.SetComputeFloatParam(shader, RcpDiscretizationStepProperty, layerConstantBuffer->rcpDiscretizationStep);
            cmdBuffer.SetComputeIntParam(shader, DiscretizationStepProperty, (int)layerConstantBuffer->discretizationStep);

            // The dispatch size is the step on X and Y. For example, a step of 32 covers a 32 × 32
            // grid, which is 1024 cells.
            orderedDitheringKernel.CeilDispatch(cmdBuffer,
                (int)layerConstantBuffer->discretizationStep, (int)layerConstantBuffer->discretizationStep, 1);
        }

        /// <summary>
        /// Cleanup allocated memory for the procedural placement discretizer settings.
        /// </summary>
        /// <param name="discretizePositions">Procedural placement discretizer settings</param>
        public static void Dispose(ref ProceduralPlacementDiscretize discretizePositions)
        {
            // Both kernels are disposed here.
            ComputeKernel.Dispose(ref discretizePositions.orderedDitheringKernel);
            ComputeKernel.Dispose(ref discretizePositions.resetBufferKernel);
            // Each buffer is set to null after disposal, so a second Dispose skips it.
            if (discretizePositions.layerCount != null)
            {
                discretizePositions.layerCount.Dispose();
                discretizePositions.layerCount = null;
            }
            if (discretizePositions.layerIndirectArgsBuffer != null)
            {
                discretizePositions.layerIndirectArgsBuffer.Dispose();
                discretizePositions.layerIndirectArgsBuffer = null;
            }
        }

        /// <summary>
        /// Shader uniform for this operation on the compute shader
        /// </summary>
        public static class Uniforms
        {
            /// <summary>
            /// IDs are cached once. Names shared with ProceduralPlacementComputeMatrix.Uniforms
            /// resolve to the same values.
            /// </summary>
            public static readonly int LayerDescriptionsProperty = Shader.PropertyToID("_LayerDescriptions");
            public static readonly int RWInstanceBufferProperty = Shader.PropertyToID("_RWInstanceBuffer");
            public static readonly int RWInstanceCountBufferProperty = Shader.PropertyToID("_RWInstanceCountBuffer");
            public static readonly int RWLayerCountProperty = Shader.PropertyToID("_RWLayerCount");
            public static readonly int RWLayerIndirectArgsProperty = Shader.PropertyToID("_RWLayerIndirectArgs");
            public static readonly int ProceduralPlacementConstantBufferProperty = Shader.PropertyToID("_ProceduralPlacementConstantBuffer");
            public static readonly int LayerIndexProperty = Shader.PropertyToID("_LayerIndex");
            public static readonly int DensityMapFilterProperty = Shader.PropertyToID("_DensityMapFilter");
            public static readonly int RcpDiscretizationStepProperty = Shader.PropertyToID("_RcpDiscretizationStep");
            public static readonly int DiscretizationStepProperty = Shader.PropertyToID("_DiscretizationStep");
        }

        /// <summary>
        /// Built per call by ProceduralPlacementPopulate.Execute. The instance and instance count
        /// buffers come from its caller, and the rest come from the populate struct.
        /// </summary>
        public struct InputData
        {
            public Bounds bounds;
            public GraphicsBuffer instanceBuffer;
            public GraphicsBuffer instanceCountBuffer;
            public GraphicsBuffer layerDescriptionBuffer;
            /// <summary>
            /// CPU memory indexed by layerIndex. It is read during recording to fill layer index,
            /// filter and step parameters.
            /// </summary>
            public unsafe ProceduralPlacementLayerConstantBuffer* perLayerConstantBufferData;
            public GraphicsBuffer constantBuffer;
            public uint layerIndex;
        }

        /// <summary>
        /// Each name is resolved by Create into its own kernel.
        /// </summary>
        public struct Kernels
        {
            public string resetBuffer;
            public string orderedDiterhing;
        }
    }
}

/*
 * Records the GPU commands for the pass that runs after discretization. Create resolves one kernel
 * from the shader. Execute binds the shared constant buffer and the instance, layer, prefab,
 * weight and description buffers to that kernel, sets the layer index and the culling distance,
 * and dispatches indirectly, so the thread group count comes from a GPU buffer rather than from
 * the CPU. Execute reads the layer index through a CPU pointer, so the caller must fill that
 * per-layer entry before recording. Dispose releases the kernel.
 */
using Unity.Burst;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Rendering;
using Random = Unity.Mathematics.Random;
using static Drasario.Graphics.ProceduralPlacement.ProceduralPlacementComputeMatrix.Uniforms;

namespace Drasario.Graphics.ProceduralPlacement
{
    /// <summary>
    /// Settings provided to the execution of the <see cref="ProceduralPlacementComputeMatrix"/> kernel.
    /// </summary>
    public struct ProceduralPlacementComputeMatrix
    {
        public ComputeShader shader;
        /// <summary>
        /// Created by Create from the name in Kernels.computeMatrices. Its X value is also read by
        /// ProceduralPlacementPopulate.Create to fill numThreadsPerGroup in the constant buffer.
        /// </summary>
        public ComputeKernel computeMatricesKernel;

        /// <summary>
        /// Create the procedural placement compute matrix settings
        /// </summary>
        /// <param name="shader">Compute shader to use</param>
        /// <param name="kernels">Kernel names</param>
        /// <param name="layerCount">Number of layer calculated per thread groups</param>
        /// <returns>Output ProceduralPlacementComputeMatrix</returns>
        public static ProceduralPlacementComputeMatrix Create(ComputeShader shader, in Kernels kernels, uint layerCount)
        {
            // The struct only holds the shader and the resolved kernel. Every GPU buffer comes in
            // through InputData at each Execute, so the same settings can be reused across layers
            // and instances.
            ProceduralPlacementComputeMatrix computeMatrix = new ProceduralPlacementComputeMatrix
            {
                shader = shader,
                computeMatricesKernel = ComputeKernel.TryCreate(shader, kernels.computeMatrices)
            };
            return computeMatrix;
        }

        /// <summary>
        /// Execute the command list
        /// </summary>
        /// <param name="computeMatrix">Compute parameters</param>
        /// <param name="cmdBuffer">Rendering command list</param>
        /// <param name="inputData">Command parameters</param>
        /// <param name="layerDistance">Distance from where layer should be hidden</param>
        public static unsafe void Execute(in ProceduralPlacementComputeMatrix computeMatrix, CommandBuffer cmdBuffer,
            in InputData inputData, float layerDistance)
        {
            ComputeShader shader = computeMatrix.shader;

            // Binds the whole constant buffer from offset 0, sized stride × count bytes. With the
            // single-element buffer built by ProceduralPlacementPopulate, this is exactly one
            // ProceduralPlacementConstantBuffer.
            cmdBuffer.SetComputeConstantBufferParam(shader, ProceduralPlacementConstantBufferProperty,
                inputData.constantBuffer, 0, inputData.constantBuffer.stride * inputData.constantBuffer.count);

            ComputeKernel computeMatrices = computeMatrix.computeMatricesKernel;
            // The layer count buffer and the indirect args buffer are the ones owned by
            // ProceduralPlacementDiscretize, which its dithering kernel binds as writable.
            // Recording this pass after the discretize pass in the same command buffer puts those
            // writes first.
            computeMatrices.SetComputeBufferParam(cmdBuffer, LayerCount, inputData.layerCountBuffer);
            computeMatrices.SetComputeBufferParam(cmdBuffer, RWInstanceBufferProperty, inputData.instanceBuffer);
            computeMatrices.SetComputeBufferParam(cmdBuffer, LayersProperty, inputData.layerBuffer);
            computeMatrices.SetComputeBufferParam(cmdBuffer, LayersWeightDistributionProperty, inputData.layersWeightDistributionBuffer);
            computeMatrices.SetComputeBufferParam(cmdBuffer, LayerDescriptionsProperty, inputData.layerDescriptionsBuffer);
            computeMatrices.SetComputeBufferParam(cmdBuffer, PrefabsProperty, inputData.prefabBuffer);
            // The pointer is offset by layerIndex, so perLayerConstantBufferData must hold at
            // least layerIndex + 1 entries. The value is read on the CPU while recording, so the
            // entry must already be written.
            ProceduralPlacementLayerConstantBuffer* layerConstantBuffer =
                inputData.perLayerConstantBufferData + inputData.layerIndex;
            cmdBuffer.SetComputeIntParam(shader, LayerIndexProperty, (int)layerConstantBuffer->layerIndex);
            // ProceduralPlacementPopulate passes the layer quality's maxDistanceRatio here.
            cmdBuffer.SetComputeFloatParam(shader, LayerCullingDistanceProperty, layerDistance);
            // The X, Y and Z group counts are read from the first 12 bytes (offset 0) of the args
            // buffer when the GPU runs the command. The CPU never needs to know how many cells
            // survived discretization.
            computeMatrices.DispatchIndirect(cmdBuffer, inputData.layerIndirectArgsBuffer, 0u);
        }

        /// <summary>
        /// Cleanup allocated memory for the procedural placement compute matrix settings.
        /// </summary>
        /// <param name="computeMatrix">Procedural placement compute matrix settings</param>
        public static void Dispose(ref ProceduralPlacementComputeMatrix computeMatrix)
        {
            // Only the kernel is released. The shader asset and all InputData buffers belong to
            // the caller.
            ComputeKernel.Dispose(ref computeMatrix.computeMatricesKernel);
        }

        /// <summary>
        /// Shader uniform for this operation on the compute shader
        /// </summary>
        public static class Uniforms
        {
            /// <summary>
            /// Property IDs are looked up once, when the class is initialized. The names for the
            /// constant buffer, instance buffer, layer descriptions and layer index match the ones
            /// in ProceduralPlacementDiscretize.Uniforms, so both kernels see shared data under the
            /// same identifiers.
            /// </summary>
            public static readonly int PrefabsProperty = Shader.PropertyToID("_Prefabs");
            public static readonly int LayersProperty = Shader.PropertyToID("_Layers");
            public static readonly int LayerDescriptionsProperty = Shader.PropertyToID("_LayerDescriptions");
            public static readonly int LayersWeightDistributionProperty = Shader.PropertyToID("_LayersWeightDistribution");
            public static readonly int LayerCount = Shader.PropertyToID("_LayerCount");
            public static readonly int RWInstanceBufferProperty = Shader.PropertyToID("_RWInstanceBuffer");
            public static readonly int ProceduralPlacementConstantBufferProperty = Shader.PropertyToID("_ProceduralPlacementConstantBuffer");
            public static readonly int LayerIndexProperty = Shader.PropertyToID("_LayerIndex");
            public static readonly int LayerCullingDistanceProperty = Shader.PropertyToID("_LayerCullingDistance");
        }

        /// <summary>
        /// Indirect dispatch arguments struct.
        /// </summary>
        public struct IndirectDispatchArguments
        {
            /// <summary>
            /// Three consecutive uints match the thread-group X, Y, Z layout that an indirect
            /// dispatch reads. ProceduralPlacementDiscretize sizes its args buffer with this struct
            /// and seeds it with 1, 1, 1.
            /// </summary>
            public uint threadGroupX;
            public uint threadGroupY;
            public uint threadGroupZ;
        }

        /// <summary>
        /// Filled per call by ProceduralPlacementPopulate.Execute. Most buffers here are owned by
        /// that struct or by its discretize step, and instanceBuffer comes from the caller.
        /// </summary>
        public struct InputData
        {
            public GraphicsBuffer instanceBuffer;
            public GraphicsBuffer layerCountBuffer;
            public GraphicsBuffer layersWeightDistributionBuffer;
            public GraphicsBuffer prefabBuffer;
            public GraphicsBuffer layerBuffer;
            public GraphicsBuffer layerDescriptionsBuffer;
            public GraphicsBuffer layerIndirectArgsBuffer;
            /// <summary>
            /// Points at CPU memory, not a GPU buffer. Only the entry at layerIndex is read.
            /// </summary>
            public unsafe ProceduralPlacementLayerConstantBuffer* perLayerConstantBufferData;
            public GraphicsBuffer constantBuffer;
            public uint layerIndex;
        }

        /// <summary>
        /// Only computeMatrices is resolved by Create.
        /// </summary>
        public struct Kernels
        {
            public string setupIndirectArgs;
            public string computeMatrices;
        }
    }
}

/*
 * Sets up and records procedural placement for one layer of one instance. Create turns the
 * caller's layer descriptions, layers and prefabs into GPU buffers and keeps a CPU copy of the
 * descriptions. It also builds one alias table per layer from the prefab frequency weights,
 * packing the bins into one buffer. Execute fills the shared constant buffer and the layer's
 * constant entry, then records ProceduralPlacementDiscretize followed by
 * ProceduralPlacementComputeMatrix in that order, and the second reads buffers written by the
 * first. Dispose releases everything Create made, including both sub-steps.
 */
using System;
using System.Runtime.CompilerServices;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics.ProceduralPlacement
{
    /// <summary>
    /// Settings provided to the execution of the <see cref="ProceduralPlacementPopulate"/> operation.
    /// </summary>
    public struct ProceduralPlacementPopulate
    {
        public GraphicsBuffer layerDescriptionBuffer;
        public GraphicsBuffer layerBuffer;
        public GraphicsBuffer prefabBuffer;
        public GraphicsBuffer layersWeightDistributionBuffer;
        /// <summary>
        /// A one-element CPU staging array. Execute writes it through a pointer and then uploads it
        /// into constantBuffer.
        /// </summary>
        public NativeArray<ProceduralPlacementConstantBuffer> constantBufferData;
        public GraphicsBuffer constantBuffer;
        /// <summary>
        /// Persistent CPU array with one entry per layer. Execute writes the entry at the current
        /// layer index, and both sub-steps read it while recording.
        /// </summary>
        public unsafe ProceduralPlacementLayerConstantBuffer* perLayerConstantBufferData;
        /// <summary>
        /// A CPU copy of the caller's layer descriptions made in Create. Execute reads footprint
        /// and density channel from it without touching the caller's data.
        /// </summary>
        public unsafe ProceduralPlacementLayerDescription* layerDescriptions;
        public ProceduralPlacementDiscretize discretize;
        public ProceduralPlacementComputeMatrix computeMatrix;

        /// <summary>
        /// One populate request. bounds size X drives the grid step, and the instance buffer's
        /// count is sent to the GPU as maxInstanceCount.
        /// </summary>
        public struct InputData
        {
            public Bounds bounds;
            public GraphicsBuffer instanceBuffer;
            public GraphicsBuffer instanceCountBuffer;
            public uint instanceID;
            public uint layerIndex;
        }

        public struct Settings
        {
            public ComputeShader discretizeShader;
            public ComputeShader computeMatrixShader;

            /// <summary>
            /// Passed to ProceduralPlacementComputeMatrix.Create, which does not store it.
            /// </summary>
            public uint layerCountPerBatch;
            public int seed;

            public ProceduralPlacementComputeMatrix.Kernels computeKernels;
            public ProceduralPlacementDiscretize.Kernels discretizeKernels;
        }

        /// <summary>
        /// Create the procedural placement populate operation
        /// </summary>
        /// <param name="settings">Procedural placement operation settings</param>
        /// <param name="data">Procedural placement data</param>
        /// <param name="dataDesc">Procedural placement data description</param>
        /// <returns>Output ProceduralPlacementPopulate with allocated memory</returns>
        public static unsafe ProceduralPlacementPopulate Create(in Settings settings, in ProceduralPlacementData data, in ProceduralPlacementDataDescription dataDesc)
        {
            // Create properties
            ProceduralPlacementPopulate proceduralPlacementPopulate = new ProceduralPlacementPopulate
            {
                discretize = ProceduralPlacementDiscretize.Create(settings.discretizeShader, settings.discretizeKernels, settings.seed),
                computeMatrix = ProceduralPlacementComputeMatrix.Create(settings.computeMatrixShader, settings.computeKernels, settings.layerCountPerBatch),

                layerDescriptionBuffer = GraphicsUnsafeUtility.CreateBufferFromPtr(data.layerDescriptions, dataDesc.layerCount),
                layerBuffer = GraphicsUnsafeUtility.CreateBufferFromPtr(data.layers, dataDesc.layerCount),
                prefabBuffer = GraphicsUnsafeUtility.CreateBufferFromPtr(data.prefabs, dataDesc.prefabCount),

                layerDescriptions = GraphicsUnsafeUtility.Malloc<ProceduralPlacementLayerDescription>((uint)dataDesc.layerCount, Allocator.Persistent),
                constantBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Constant, GraphicsBuffer.UsageFlags.None, 1, UnsafeUtility.SizeOf<ProceduralPlacementConstantBuffer>()),
                constantBufferData = new NativeArray<ProceduralPlacementConstantBuffer>(1, Allocator.Persistent),

                perLayerConstantBufferData = GraphicsUnsafeUtility.Malloc<ProceduralPlacementLayerConstantBuffer>((uint)dataDesc.layerCount, Allocator.Persistent),
                layersWeightDistributionBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, GraphicsBuffer.UsageFlags.None,
                    dataDesc.prefabCount,
                    UnsafeUtility.SizeOf<AliasTableSampling.Bin>()),
            };

            // Names only label the buffers, for example in frame captures.
            proceduralPlacementPopulate.constantBuffer.name = "ProceduralPlacementConstantBuffer";
            proceduralPlacementPopulate.layersWeightDistributionBuffer.name = "LayersWeightDistributionBuffer";

            // Initialize buffers, most buffer are non persistent while change when
            // the object changes, while some are static
            proceduralPlacementPopulate.constantBufferData[0] = new ProceduralPlacementConstantBuffer
            {
                numThreadsPerGroup = (uint)proceduralPlacementPopulate.computeMatrix.computeMatricesKernel.X,
                seed = settings.seed,
                layerIndex = 0,
            };

            // This check only logs. Creation continues with the full prefab count whatever its
            // size.
            if (dataDesc.prefabCount > (uint)UInt16.MaxValue)
            {
                Common.IDrasarioLogger.LogError<GraphicsLogTag>(nameof(ProceduralPlacementPopulate), $"We should have less than 2^16 prefab Id, since it's pack on 16 bit on cluster custom data", null);
            }

            // Copies layerCount descriptions into the persistent array allocated above. After
            // this, Execute does not depend on data.layerDescriptions staying alive.
            UnsafeUtility.MemCpy(proceduralPlacementPopulate.layerDescriptions, data.layerDescriptions,
                UnsafeUtility.SizeOf<ProceduralPlacementLayerDescription>() * dataDesc.layerCount);

            // Runs last, because it writes into layersWeightDistributionBuffer created above.
            InitializeBin(ref proceduralPlacementPopulate, in data, in dataDesc);

            return proceduralPlacementPopulate;
        }

        /// <summary>
        /// Initialize the weighting bin for all the prefab instances.
        /// This bin system uses the Alias Table (<see cref="AliasTableSampling.Bin"/>) to get a O(1) sampling of a chosen prefab.
        /// </summary>
        /// <param name="populate">ProceduralPlacementPopulate settings with allocated data</param>
        /// <param name="data">ProceduralPlacementData</param>
        /// <param name="dataDesc">Data description of <paramref name="data"/></param>
        public static unsafe void InitializeBin(ref ProceduralPlacementPopulate populate, in ProceduralPlacementData data, in ProceduralPlacementDataDescription dataDesc)
        {
            // The running start index decides where each layer's bins go in the global array.
            // Layers are packed one after another, so layer prefab counts of 3 and 2 fill bins 0–2
            // and 3–4.
            int globalPrefabCount = dataDesc.prefabCount;
            int globalPrefabStartIndex = 0;
            int layerCount = dataDesc.layerCount;
            int maxPrefabCountPerLayer = 0;

            // The first pass only finds the largest layer, so a single weight scratch array can be
            // reused for every layer.
            for (int layerIndex = 0; layerIndex < layerCount; layerIndex++)
            {
                int layerPrefabCount = (int)data.layers[layerIndex].prefabCount;
                maxPrefabCountPerLayer = math.max(maxPrefabCountPerLayer, layerPrefabCount);
            }

            // We allocate the whole table
            NativeArray<float> prefabWeight = new NativeArray<float>(maxPrefabCountPerLayer, Allocator.Temp, NativeArrayOptions.UninitializedMemory);
            // Sized to prefabCount. The sum of all layers' prefabCount must not exceed it, or the
            // packed writes below run past the end.
            NativeArray<AliasTableSampling.Bin> globalBins = new NativeArray<AliasTableSampling.Bin>(globalPrefabCount, Allocator.Temp, NativeArrayOptions.UninitializedMemory);

            // Create the bin per blend of prefabs
            for (int layerIndex = 0; layerIndex < layerCount; layerIndex++)
            {
                // Only the first layerPrefabCount weights are written and handed to the alias
                // table. Uninitialized entries beyond that, or values left from a larger layer,
                // are not passed in.
                int layerPrefabCount = (int)data.layers[layerIndex].prefabCount;

                for (int prefabIndex = 0; prefabIndex < layerPrefabCount; prefabIndex++)
                {
                    // Which prefab are we current doing the weight for?
                    ProceduralPlacementPrefab* prefabData = data.prefabs + data.layers[layerIndex].firstPrefabIndex + prefabIndex;

                    // Weights are read starting at the layer's firstPrefabIndex, but the bins are
                    // stored at the running offset below. The bins line up with prefab entries
                    // only when layers' prefab ranges are contiguous and in layer order.
                    prefabWeight[prefabIndex] = prefabData->frequencyWeight;
                }

                // Create the bin
                AliasTableSampling localBins = AliasTableSampling.Create((float*)prefabWeight.GetUnsafePtr(), (uint)layerPrefabCount);

                // Bin indices inside each alias table are local to the layer (0 to
                // layerPrefabCount − 1). They are copied without change, so any shader lookup must
                // add the layer's own offset.
                for (int prefabIndex = 0; prefabIndex < layerPrefabCount; ++prefabIndex)
                {
                    // Since a blend of prefabs can be used on multiple layers
                    // We push the global prefab WITH blend only
                    globalBins[globalPrefabStartIndex + prefabIndex] = localBins.bins[prefabIndex];
                }

                // We move the global offset by the number of prefabs we just added
                globalPrefabStartIndex += layerPrefabCount;

                // Release the memory of the alias table
                AliasTableSampling.Dispose(ref localBins);
            }

            // Memory transfer
            populate.layersWeightDistributionBuffer.SetData(globalBins);

            // Memory cleanup
            prefabWeight.Dispose();
            // Both scratch arrays use Allocator.Temp. They are released here after SetData has
            // copied globalBins into the GPU buffer.
            globalBins.Dispose();
        }

        /// <summary>
        /// Execute the command list
        /// </summary>
        /// <param name="populate">Populate settings</param>
        /// <param name="cmdBuffer">Rendering command list</param>
        /// <param name="inputData">Populate parameters</param>
        /// <param name="layerQuality">Layer quality object scriptable</param>
        public static unsafe void Execute(in ProceduralPlacementPopulate populate, CommandBuffer cmdBuffer,
            in InputData inputData, Quality.ProceduralPlacementQuality.LayerQuality layerQuality)
        {
            // Samples are nested: Populate wraps Discretize and Compute Matrix, and each
            // BeginSample is closed by an EndSample with the same name.
            cmdBuffer.BeginSample($"Procedural Placement Populate");

            //////////////////////////////////////////
            // Discretize procedure
            cmdBuffer.BeginSample($"Procedural Placement Discretize");
            // Upload constant buffer for the batch
            ProceduralPlacementConstantBuffer* constantBufferData =
                (ProceduralPlacementConstantBuffer*)populate.constantBufferData.GetUnsafePtr();
            // The staging struct is filled field by field, so numThreadsPerGroup and seed from
            // Create are kept. SetBufferData then records the upload before either dispatch in
            // this command buffer.
            constantBufferData->requestID = inputData.instanceID;
            // Taken from the GPU buffer's element count, so it matches whatever instance buffer
            // the caller passes each time.
            constantBufferData->maxInstanceCount = (uint)inputData.instanceBuffer.count;
            constantBufferData->squaredBoundsMin = inputData.bounds.min;
            constantBufferData->squaredBoundsMax = inputData.bounds.max;
            constantBufferData->layerIndex = inputData.layerIndex;
            cmdBuffer.SetBufferData(populate.constantBuffer, populate.constantBufferData);

            // Upload the layer constant buffer
            ProceduralPlacementLayerDescription* layerDescription = populate.layerDescriptions + inputData.layerIndex;
            // The grid step is the bounds width divided by the scaled footprint, rounded up. For
            // example, width 64 with footprint 2 and scale 1 gives 32, and footprint 3 gives
            // ceil(21.33) = 22.
            int discretizationStep = Mathf.CeilToInt(inputData.bounds.size.x / (layerDescription->footprint * layerQuality.footprintScale));

            // densityMapChannel must be 0 to 3, since Vector4's indexer throws for any other
            // index.
            Vector4 densityMapFilter = Vector4.zero;
            densityMapFilter[(int)layerDescription->densityMapChannel] = 1.0f;

            *(populate.perLayerConstantBufferData + inputData.layerIndex) = new ProceduralPlacementLayerConstantBuffer
            {
                densityMapFilter = densityMapFilter,
                discretizationStep = (uint)discretizationStep,
                pad0 = 0,
                layerIndex = inputData.layerIndex,
                rcpDiscretizationStep = 1.0f / discretizationStep
            };

            // The per-layer entry is written just above, before this call, because both sub-steps
            // read it on the CPU while recording.
            ProceduralPlacementDiscretize.Execute(populate.discretize, cmdBuffer, new ProceduralPlacementDiscretize.InputData
            {
                bounds = inputData.bounds,
                instanceBuffer = inputData.instanceBuffer,
                instanceCountBuffer = inputData.instanceCountBuffer,
                layerDescriptionBuffer = populate.layerDescriptionBuffer,
                constantBuffer = populate.constantBuffer,
                perLayerConstantBufferData = populate.perLayerConstantBufferData,
                layerIndex = inputData.layerIndex,
            });
            cmdBuffer.EndSample($"Procedural Placement Discretize");

            //////////////////////////////////////////
            // Compute matrix for view
            cmdBuffer.BeginSample($"Procedural Placement Compute Matrix");

            // The layer count and indirect args come from the discretize step just recorded, so
            // its GPU output sets how many groups this dispatch runs.
            ProceduralPlacementComputeMatrix.Execute(populate.computeMatrix, cmdBuffer, new ProceduralPlacementComputeMatrix.InputData
            {
                layerCountBuffer = populate.discretize.layerCount,
                instanceBuffer = inputData.instanceBuffer,
                layerBuffer = populate.layerBuffer,
                prefabBuffer = populate.prefabBuffer,
                constantBuffer = populate.constantBuffer,
                perLayerConstantBufferData = populate.perLayerConstantBufferData,
                layersWeightDistributionBuffer = populate.layersWeightDistributionBuffer,
                layerIndex = inputData.layerIndex,
                layerIndirectArgsBuffer = populate.discretize.layerIndirectArgsBuffer,
                layerDescriptionsBuffer = populate.layerDescriptionBuffer,
            }, layerQuality.maxDistanceRatio);
            cmdBuffer.EndSample($"Procedural Placement Compute Matrix");

            cmdBuffer.EndSample($"Procedural Placement Populate");
        }

        /// <summary>
        /// Dispose the allocated buffers for the <see cref="Execute"/> operation.
        /// </summary>
        /// <param name="populate">ProceduralPlacementPopulate settings</param>
        public static unsafe void Dispose(ref ProceduralPlacementPopulate populate)
        {
            // Each resource is checked and then cleared after release, so calling Dispose twice
            // skips what is already freed.
            if (populate.layerDescriptionBuffer != null)
            {
                populate.layerDescriptionBuffer.Dispose();
                populate.layerDescriptionBuffer = null;
            }

            if (populate.layerBuffer != null)
            {
                populate.layerBuffer.Dispose();
                populate.layerBuffer = null;
            }

            if (populate.layersWeightDistributionBuffer != null)
            {
                populate.layersWeightDistributionBuffer.Dispose();
                populate.layersWeightDistributionBuffer = null;
            }

            if (populate.prefabBuffer != null)
            {
                populate.prefabBuffer.Dispose();
                populate.prefabBuffer = null;
            }

            if (populate.layerDescriptions != null)
            {
                GraphicsUnsafeUtility.Free(populate.layerDescriptions, Allocator.Persistent);
                populate.layerDescriptions = null;
            }

            // Reset to a default NativeArray, so IsCreated reads false on a later call.
            if (populate.constantBufferData.IsCreated)
            {
                populate.constantBufferData.Dispose();
                populate.constantBufferData = new NativeArray<ProceduralPlacementConstantBuffer>();
            }

            if (populate.perLayerConstantBufferData != null)
            {
                GraphicsUnsafeUtility.Free(populate.perLayerConstantBufferData, Allocator.Persistent);
                populate.perLayerConstantBufferData = null;
            }

            if (populate.constantBuffer != null)
            {
                populate.constantBuffer.Dispose();
                populate.constantBuffer = null;
            }

            // The sub-steps are released last. They release their own kernels and, for discretize,
            // the layer count and args buffers that Execute lent to the compute-matrix pass.
            ProceduralPlacementComputeMatrix.Dispose(ref populate.computeMatrix);
            ProceduralPlacementDiscretize.Dispose(ref populate.discretize);
        }
    }
}

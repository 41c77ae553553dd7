/*
 * Builds a per-frame GPU pass that turns the visible transparent clusters into 32-bit keys and
 * radix-sorts them, then returns the buffer holding the sorted keys. Create allocates the radix
 * sorter, two kernels from one compute shader, and fixed buffers sized for 65536 entries. Execute
 * records its work into a command buffer in this order: a constant upload, a one-group
 * SetupIndirectArgs dispatch that writes the entry counter and the dispatch arguments, an indirect
 * CreateSortedEntries dispatch sized by those arguments, and a radix sort on the upper 16 bits of
 * each key. Dispose releases the buffers and the staging array, and resets the sorter and kernel
 * fields to default.
 */
using System;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics.ClusterInstancing
{
    public struct ClusterInstancingTransparencySorting
    {
        public const string DefaultShaderName = "ClusterCreateSortedEntries";
        /// <summary>
        /// Capacity of sortedEntries and scratchSortedEntries and the sorter's maxEntryCount; the
        /// sorter reads the first buffer and writes the second, so all three must stay equal.
        /// </summary>
        const int MaxTransparentClusterCountPerShader = 65536;
        public GPURadixSort radix;
        public ComputeKernel setupIndirectArgsKernel;
        public ComputeKernel createSortedEntriesKernel;

        // Buffers for CreateSortedEntries
        public GraphicsBuffer indirectArgs;
        /// <summary>
        /// A single int written on the GPU by SetupIndirectArgs and used by the sorter as its
        /// counter at index 0, so the sort covers only the entries produced in this call.
        /// </summary>
        public GraphicsBuffer instanceCount;
        /// <summary>
        /// One uint key per visible transparent cluster, filled by CreateSortedEntries; the sort
        /// mask in Execute treats the upper 16 bits as the depth part.
        /// </summary>
        public GraphicsBuffer sortedEntries;
        /// <summary>
        /// Destination given to the sorter; Execute returns whichever buffer the sorter reports, so
        /// callers must not assume the result lands here.
        /// </summary>
        public GraphicsBuffer scratchSortedEntries;
        public GraphicsBuffer constantBuffer;
        /// <summary>
        /// One-element persistent staging copy of the constants, refilled on every Execute without
        /// reallocating; only Dispose frees it.
        /// </summary>
        public NativeArray<ConstantBuffer> constantBufferData;

        /// <summary>
        /// Shader property IDs, resolved once when the class is first used, so binding in Execute
        /// needs no string lookups.
        /// </summary>
        public static class Uniforms
        {
            public static readonly int CreateSortedEntriesConstantsProperty = Shader.PropertyToID("_CreateSortedEntriesConstants");
            public static readonly int IndirectArgsProperty = Shader.PropertyToID("_IndirectArgs");
            public static readonly int RWComputeIndirectArgsProperty = Shader.PropertyToID("_RWComputeIndirectArgs");
            public static readonly int RWInstanceCountProperty = Shader.PropertyToID("_RWInstanceCount");
            public static readonly int VisibleClustersProperty = Shader.PropertyToID("_VisibleClusters");
            public static readonly int ClusterInstancesProperty = Shader.PropertyToID("_ClusterInstances");
            public static readonly int ClusterCullingDatasProperty = Shader.PropertyToID("_ClusterCullingDatas");
            public static readonly int RWSortedEntriesProperty = Shader.PropertyToID("_RWSortedEntries");

            public static readonly int ClusterLocalTransformsProperty = Shader.PropertyToID("_ClusterLocalTransforms");
            public static readonly int ClusterLocalTransformIndicesProperty = Shader.PropertyToID("_ClusterLocalTransformIndices");
        }

        // CBs
        public struct ConstantBuffer
        {
            /// <summary>
            /// Uploaded byte for byte as one constant buffer: three 64-byte matrices plus the uint
            /// and three pads make 208 bytes, a whole number of 16-byte registers.
            /// </summary>
            public Matrix4x4 viewMatrix;
            public Matrix4x4 projectionMatrix;
            public Matrix4x4 viewProjectionMatrix;
            public uint indirectArgIndex;
            public uint pad0, pad1, pad2;
        }

        /// <summary>
        /// Buffers here are bound but not owned, so Dispose does not release them; indirectArgIndex
        /// reaches the GPU only through the constant buffer.
        /// </summary>
        public struct InputData
        {
            public GraphicsBuffer indirectArgs;
            public GraphicsBuffer visibleClusters;
            public GraphicsBuffer clusterInstances;
            public GraphicsBuffer clusterCullingDatas;
            public GraphicsBuffer clusterLocalTransforms;
            public GraphicsBuffer clusterLocalTransformIndices;
            public Matrix4x4 viewMatrix;
            public Matrix4x4 projMatrix;
            public Matrix4x4 viewProjectionMatrix;
            public uint indirectArgIndex;
        }

        public static class KernelNames
        {
            public const string SetupIndirectArgs = "SetupIndirectArgs";
            public const string CreateSortedEntries = "CreateSortedEntries";
        }

        /// <summary>
        /// Allocates GPU buffers and a persistent NativeArray, so every struct returned here must
        /// later be passed to Dispose.
        /// </summary>
        public static ClusterInstancingTransparencySorting Create(ComputeShader createEntryShader, ComputeShader radixSortShader)
        {
            ClusterInstancingTransparencySorting sort = new ClusterInstancingTransparencySorting();
            var radixDescription = new GPURadixSort.Description()
            {
                flags = GPURadixSort.Flags.DispatchIndirect,
                maxEntryCount = MaxTransparentClusterCountPerShader,
                shader = radixSortShader,
            };
            sort.radix = GPURadixSort.Create(radixDescription);
            sort.setupIndirectArgsKernel = ComputeKernel.TryCreate(createEntryShader, KernelNames.SetupIndirectArgs);
            sort.createSortedEntriesKernel = ComputeKernel.TryCreate(createEntryShader, KernelNames.CreateSortedEntries);

            // Holds one IndirectDispatchArguments entry, filled on the GPU by SetupIndirectArgs,
            // so the CPU never needs the visible cluster count.
            sort.indirectArgs = new GraphicsBuffer(GraphicsBuffer.Target.IndirectArguments, 1, UnsafeUtility.SizeOf<IndirectDispatchArguments>()) { name = nameof(indirectArgs) };
            sort.instanceCount = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 1, sizeof(int)) { name = nameof(instanceCount) };
            sort.sortedEntries = new GraphicsBuffer(GraphicsBuffer.Target.Structured, MaxTransparentClusterCountPerShader, sizeof(uint)) { name = nameof(sortedEntries) };
            sort.scratchSortedEntries = new GraphicsBuffer(GraphicsBuffer.Target.Structured, MaxTransparentClusterCountPerShader, sizeof(uint)) { name = nameof(scratchSortedEntries) };
            sort.constantBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Constant, 1, UnsafeUtility.SizeOf<ConstantBuffer>()) { name = "TransparencySortConstantBuffer" };
            sort.constantBufferData = new NativeArray<ConstantBuffer>(1, Allocator.Persistent);
            return sort;
        }

        /// <summary>
        /// Only records commands; the returned buffer holds sorted keys once the command buffer has
        /// run, and it belongs to this struct, so the next Execute overwrites it.
        /// </summary>
        public static GraphicsBuffer Execute(ref ClusterInstancingTransparencySorting sort, CommandBuffer cmdBuffer, in InputData inputs)
        {
            sort.constantBufferData[0] = new ConstantBuffer()
            {
                indirectArgIndex = inputs.indirectArgIndex,
                viewProjectionMatrix = inputs.viewProjectionMatrix,
                viewMatrix = inputs.viewMatrix,
                projectionMatrix = inputs.projMatrix
            };
            // The upload is recorded before the dispatches so they read this call's matrices.
            // Constants are bound on the shader rather than on one kernel, and Create takes both
            // kernels from createEntryShader, so this one binding serves both dispatches.
            cmdBuffer.SetBufferData(sort.constantBuffer, sort.constantBufferData);

            // Bind constants
            cmdBuffer.SetComputeConstantBufferParam(sort.createSortedEntriesKernel.ComputeShader,
                Uniforms.CreateSortedEntriesConstantsProperty,
                sort.constantBuffer,
                0, UnsafeUtility.SizeOf<ConstantBuffer>());

            // Setup args
            {
                var dp = sort.setupIndirectArgsKernel;
                dp.SetComputeBufferParam(cmdBuffer, Uniforms.IndirectArgsProperty, inputs.indirectArgs);
                dp.SetComputeBufferParam(cmdBuffer, Uniforms.RWInstanceCountProperty, sort.instanceCount);
                dp.SetComputeBufferParam(cmdBuffer, Uniforms.RWComputeIndirectArgsProperty, sort.indirectArgs);
                // One thread group. It must come before the indirect dispatch below, which reads
                // the arguments and counter this kernel writes.
                dp.Dispatch(cmdBuffer, 1, 1, 1);
            }

            // Create sorted entries
            {
                var dp = sort.createSortedEntriesKernel;
                dp.SetComputeBufferParam(cmdBuffer, Uniforms.IndirectArgsProperty, inputs.indirectArgs);
                dp.SetComputeBufferParam(cmdBuffer, Uniforms.VisibleClustersProperty, inputs.visibleClusters);
                dp.SetComputeBufferParam(cmdBuffer, Uniforms.ClusterInstancesProperty, inputs.clusterInstances);
                dp.SetComputeBufferParam(cmdBuffer, Uniforms.ClusterCullingDatasProperty, inputs.clusterCullingDatas);
                dp.SetComputeBufferParam(cmdBuffer, Uniforms.ClusterLocalTransformsProperty, inputs.clusterLocalTransforms);
                dp.SetComputeBufferParam(cmdBuffer, Uniforms.ClusterLocalTransformIndicesProperty, inputs.clusterLocalTransformIndices);
                dp.SetComputeBufferParam(cmdBuffer, Uniforms.RWSortedEntriesProperty, sort.sortedEntries);
                // Group counts are read from sort.indirectArgs at byte offset 0 when the GPU runs
                // the dispatch, so the work scales with the GPU-side count.
                dp.DispatchIndirect(cmdBuffer, sort.indirectArgs, 0);
            }

            // Sort transparent data
            {
                // Only bits 16 to 31 take part in ordering. For example, 0x00030007 and 0x00010009
                // are ordered by comparing 0x0003 with 0x0001 alone, and their low 16 bits play no
                // part.
                GPURadixSort.ComputeParameters radixParameters = new GPURadixSort.ComputeParameters()
                {
                    counterBuffer = sort.instanceCount,
                    counterBufferIndex = 0,
                    srcBuffer = sort.sortedEntries,
                    dstBuffer = sort.scratchSortedEntries,
                    mask = 0xFFFF0000 // Sort only depth bits
                };
                // Recorded after CreateSortedEntries on the same command buffer, so the sort reads
                // the keys written above and the counter written by SetupIndirectArgs.
                var radixResult = GPURadixSort.Execute(sort.radix, radixParameters, cmdBuffer);
                return radixResult.resultBuffer;
            }
        }

        /// <summary>
        /// Takes the struct by ref so the released fields are reset in the caller's copy as well.
        /// </summary>
        public static void Dispose(ref ClusterInstancingTransparencySorting sort)
        {
            GPURadixSort.Dispose(ref sort.radix); sort.radix = default;
            ComputeKernel.Dispose(ref sort.setupIndirectArgsKernel); sort.setupIndirectArgsKernel = default;
            ComputeKernel.Dispose(ref sort.createSortedEntriesKernel); sort.createSortedEntriesKernel = default;
            GraphicsHelper.ReleaseGraphicsBuffer(ref sort.indirectArgs);
            GraphicsHelper.ReleaseGraphicsBuffer(ref sort.instanceCount);
            GraphicsHelper.ReleaseGraphicsBuffer(ref sort.sortedEntries);
            GraphicsHelper.ReleaseGraphicsBuffer(ref sort.scratchSortedEntries);
            GraphicsHelper.ReleaseGraphicsBuffer(ref sort.constantBuffer);
            GraphicsHelper.ReleaseGraphicsBuffer(ref sort.indirectArgs);
            GraphicsHelper.DisposeNativeArray(ref sort.constantBufferData);
        }
    }

}

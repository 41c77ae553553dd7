using System.Runtime.CompilerServices;
using Drasario.Common;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Experimental.Rendering;
#if UNITY_EDITOR
        using UnityEditor;
#endif

namespace Drasario.Graphics.ClusterInstancing
{
    public struct ClusterInstanceUpdate
    {
        public static class Kernels
        {
            public const string UpdateInstanceTransforms = "UpdateInstanceTransforms";
            public const string UpdateInstanceLODGroupDescriptionIndices = "UpdateInstanceLODGroupDescriptionIndices";
            public const string UpdateLayerMask = "UpdateLayerMask";
        }

        public static class Uniforms
        {
            public static readonly int ClusterInstancesProperty = Shader.PropertyToID("_ClusterInstances");

            public static readonly int InstanceIndicesProperty = Shader.PropertyToID("_InstanceIndices");

            public static readonly int InstanceTransformsProperty = Shader.PropertyToID("_InstanceTransforms");

            public static readonly int InstanceLODGroupDescriptionIndicesProperty =
                Shader.PropertyToID("_InstanceLODGroupDescriptionIndices");

            public static readonly int InstanceCountProperty =
                Shader.PropertyToID("_InstanceCount");

            public static readonly int InstanceOffsetProperty =
                Shader.PropertyToID("_InstanceOffset");

            public static readonly int LayerToAddProperty =
                Shader.PropertyToID("_LayerToAdd");

            public static readonly int LayerToRemoveProperty =
                Shader.PropertyToID("_LayerToRemove");
        }

        public const string DefaultShaderName = "ClusterInstanceUpdate";

        public struct UpdatableData<T> where T : unmanaged
        {
            public uint count;
            public NativeArray<uint> indices;
            public NativeArray<T> values;

            public static UpdatableData<T> Create(uint maxInstanceCount)
            {
                return new UpdatableData<T>()
                {
                    count = 0,
                    indices =
                        new NativeArray<uint>((int)maxInstanceCount, Allocator.Persistent,
                            NativeArrayOptions.UninitializedMemory),
                    values = new NativeArray<T>((int)maxInstanceCount, Allocator.Persistent,
                        NativeArrayOptions.UninitializedMemory),
                };
            }

            public static void Reset(ref UpdatableData<T> data)
            {
                data.count = 0;
            }

            public static void Add(ref UpdatableData<T> data, in T mat, uint instanceIndex)
            {
                if (data.count < data.values.Length)
                {
                    var v = data.count++;
                    data.values[(int)v] = mat;
                    data.indices[(int)v] = instanceIndex;
                }
            }

            public static void Add(ref UpdatableData<T> data, in NativeArray<T> values, in NativeArray<uint> indices,
                int offset, int count)
            {
                if (data.count + count <= data.values.Length)
                {
                    uint v = data.count;
                    NativeArray<T>.Copy(values, offset, data.values, (int)v, count);
                    NativeArray<uint>.Copy(indices, offset, data.indices, (int)v, count);
                    data.count += (uint)count;
                }
            }

            public static void Dispose(ref UpdatableData<T> data)
            {
                GraphicsHelper.DisposeNativeArray(ref data.indices);
                GraphicsHelper.DisposeNativeArray(ref data.values);
            }
        }

        public struct UpdatableBatch
        {
            public uint index;
            public uint instanceOffset;
            public uint instanceCount;
            public uint layerToSet;
            public uint layerToRemove;
        }

        public const uint InvalidBatch = uint.MaxValue;

        public ComputeKernel updateInstanceTransformsKernel;
        public ComputeKernel updateInstanceLODGroupDescriptionIndicesKernel;
        public ComputeKernel updateLayerMaskKernel;

        public UpdatableData<Matrix4x4> transforms;
        public UpdatableData<uint> lodGroupDescriptions;

        public GraphicsBuffer instanceIndicesBuffer;
        public GraphicsBuffer instanceTransformsBuffer;
        public GraphicsBuffer instanceLODGroupDescriptionIndicesBuffer;

        public uint[] batchToUpdatesIndirection;
        public uint batchToUpdateCount;
        public UpdatableBatch[] batchToUpdates;

        public static ClusterInstanceUpdate Create(ComputeShader shader, uint maxBatchCount, uint maxInstanceCount)
        {
            var update = new ClusterInstanceUpdate()
            {
                updateInstanceTransformsKernel = ComputeKernel.TryCreate(shader, Kernels.UpdateInstanceTransforms),
                updateInstanceLODGroupDescriptionIndicesKernel = ComputeKernel.TryCreate(shader, Kernels.UpdateInstanceLODGroupDescriptionIndices),
                updateLayerMaskKernel = ComputeKernel.TryCreate(shader, Kernels.UpdateLayerMask),
                
                transforms = maxInstanceCount <= 0 ? default : UpdatableData<Matrix4x4>.Create(maxInstanceCount),
                lodGroupDescriptions = maxInstanceCount <= 0 ? default : UpdatableData<uint>.Create(maxInstanceCount),
                
                instanceIndicesBuffer = maxInstanceCount <= 0
                    ? null
                    : new GraphicsBuffer(GraphicsBuffer.Target.Structured, (int)maxInstanceCount, sizeof(uint)),
                instanceTransformsBuffer = maxInstanceCount <= 0
                    ? null
                    : new GraphicsBuffer(GraphicsBuffer.Target.Structured, (int)maxInstanceCount, sizeof(float) * 16),
                instanceLODGroupDescriptionIndicesBuffer = maxInstanceCount <= 0
                    ? null
                    : new GraphicsBuffer(GraphicsBuffer.Target.Structured, (int)maxInstanceCount, sizeof(uint)),

                batchToUpdatesIndirection = new uint[maxBatchCount],
                batchToUpdates = new UpdatableBatch[maxBatchCount],
                batchToUpdateCount = 0
            };

            if (update.instanceIndicesBuffer != null)
            {
                update.instanceIndicesBuffer.name = nameof(instanceIndicesBuffer);
            }

            if (update.instanceTransformsBuffer != null)
            {
                update.instanceTransformsBuffer.name = nameof(instanceTransformsBuffer);
            }

            if (update.instanceLODGroupDescriptionIndicesBuffer != null)
            {
                update.instanceLODGroupDescriptionIndicesBuffer.name = nameof(instanceLODGroupDescriptionIndicesBuffer);
            }

            for (var i = 0; i < update.batchToUpdatesIndirection.Length; ++i)
            {
                update.batchToUpdatesIndirection[i] = InvalidBatch;
            }

            return update;
        }

        public static void AddTransformToUpdate(ref ClusterInstanceUpdate update, Matrix4x4 transform,
            uint instanceIndex)
        {
            UpdatableData<Matrix4x4>.Add(ref update.transforms, transform, instanceIndex);
        }

        public static void AddTransformsToUpdate(ref ClusterInstanceUpdate update,
            in NativeArray<Matrix4x4> transforms, in NativeArray<uint> instanceIndices, int offset, int count)
        {
            UpdatableData<Matrix4x4>.Add(ref update.transforms, transforms, instanceIndices, offset, count);
        }

        public static void AddLodGroupToUpdate(ref ClusterInstanceUpdate update, uint lodGroupDescription,
            uint instanceIndex)
        {
            UpdatableData<uint>.Add(ref update.lodGroupDescriptions, lodGroupDescription, instanceIndex);
        }

        public static void AddLodGroupsToUpdate(ref ClusterInstanceUpdate update,
            in NativeArray<uint> lodGroupDescriptions, in NativeArray<uint> instanceIndices, int offset, int count)
        {
            UpdatableData<uint>.Add(ref update.lodGroupDescriptions, lodGroupDescriptions, instanceIndices, offset,
                count);
        }

        public static void UpdateLayerMask(ref ClusterInstanceUpdate update, uint index, uint instanceOffset,
            uint instanceCount, uint layerMask,
            bool set)
        {
            var updateIndex = update.batchToUpdatesIndirection[index];
            if (updateIndex == InvalidBatch)
            {
                if (update.batchToUpdateCount < update.batchToUpdates.Length)
                {
                    updateIndex = update.batchToUpdateCount++;

                    update.batchToUpdates[updateIndex] = new UpdatableBatch()
                    {
                        index = index,
                        instanceCount = instanceCount,
                        instanceOffset = instanceOffset,

                        layerToSet = set ? layerMask : 0,
                        layerToRemove = set ? 0 : layerMask
                    };
                    update.batchToUpdatesIndirection[index] = updateIndex;
                }
            }
            else
            {
                ref var b = ref update.batchToUpdates[updateIndex];
                if (b.index == index) //Same Batch
                {
                    b.layerToSet |= set ? layerMask : 0;
                    b.layerToRemove |= set ? 0 : layerMask;
                }
                else
                {
                    IDrasarioLogger.LogError<GraphicsLogTag>("Invalid Batch To update");
                }
            }
        }

        public static void Execute(ref ClusterInstanceUpdate update, CommandBuffer cmdBuffer,
            GraphicsBuffer instanceBuffer)
        {
            {
                ref var tupdate = ref update.transforms;
                if (tupdate.count > 0) //Transform Update
                {
                    cmdBuffer.BeginSample("Update Instance Transforms");
                    cmdBuffer.SetBufferData(update.instanceIndicesBuffer, tupdate.indices, 0, 0, (int)tupdate.count);
                    cmdBuffer.SetBufferData(update.instanceTransformsBuffer, tupdate.values, 0, 0, (int)tupdate.count);

                    ref var computeKernel = ref update.updateInstanceTransformsKernel;
                    cmdBuffer.SetComputeIntParam(computeKernel.ComputeShader,
                        ClusterInstanceUpdate.Uniforms.InstanceCountProperty, (int)tupdate.count);
                    computeKernel.SetComputeBufferParam(cmdBuffer,
                        ClusterInstanceUpdate.Uniforms.ClusterInstancesProperty, instanceBuffer);
                    computeKernel.SetComputeBufferParam(cmdBuffer,
                        ClusterInstanceUpdate.Uniforms.InstanceIndicesProperty,
                        update.instanceIndicesBuffer);
                    computeKernel.SetComputeBufferParam(cmdBuffer,
                        ClusterInstanceUpdate.Uniforms.InstanceTransformsProperty,
                        update.instanceTransformsBuffer);
                    computeKernel.CeilDispatch(cmdBuffer, (int)tupdate.count, 1, 1);
                    cmdBuffer.EndSample("Update Instance Transforms");
                }

                UpdatableData<Matrix4x4>.Reset(ref tupdate);
            }
            {
                ref var tupdate = ref update.lodGroupDescriptions;
                if (tupdate.count > 0) //LOD Group Description Indices
                {
                    cmdBuffer.BeginSample("Update Instance LOD Group Description Indices");
                    cmdBuffer.SetBufferData(update.instanceIndicesBuffer, tupdate.indices, 0, 0, (int)tupdate.count);
                    cmdBuffer.SetBufferData(update.instanceLODGroupDescriptionIndicesBuffer, tupdate.values, 0, 0, (int)tupdate.count);

                    ref var computeKernel = ref update.updateInstanceLODGroupDescriptionIndicesKernel;
                    cmdBuffer.SetComputeIntParam(computeKernel.ComputeShader,
                        ClusterInstanceUpdate.Uniforms.InstanceCountProperty, (int)tupdate.count);
                    computeKernel.SetComputeBufferParam(cmdBuffer,
                        ClusterInstanceUpdate.Uniforms.ClusterInstancesProperty, instanceBuffer);
                    computeKernel.SetComputeBufferParam(cmdBuffer,
                        ClusterInstanceUpdate.Uniforms.InstanceIndicesProperty,
                        update.instanceIndicesBuffer);
                    computeKernel.SetComputeBufferParam(cmdBuffer,
                        ClusterInstanceUpdate.Uniforms.InstanceLODGroupDescriptionIndicesProperty,
                        update.instanceLODGroupDescriptionIndicesBuffer);
                    computeKernel.CeilDispatch(cmdBuffer, (int)tupdate.count, 1, 1);
                    cmdBuffer.EndSample("Update Instance LOD Group Description Indices");
                }

                UpdatableData<uint>.Reset(ref tupdate);
            }

            if (update.batchToUpdateCount > 0) //Layer Update
            {
                ref var computeKernel = ref update.updateLayerMaskKernel;
                cmdBuffer.BeginSample("Update Instance LayerMask");
                for (var i = 0; i < update.batchToUpdateCount; ++i)
                {
                    ref var batch = ref update.batchToUpdates[i];
                    cmdBuffer.SetComputeIntParam(computeKernel.ComputeShader,
                        ClusterInstanceUpdate.Uniforms.InstanceCountProperty, (int)batch.instanceCount);
                    cmdBuffer.SetComputeIntParam(computeKernel.ComputeShader,
                        ClusterInstanceUpdate.Uniforms.InstanceOffsetProperty, (int)batch.instanceOffset);
                    cmdBuffer.SetComputeIntParam(computeKernel.ComputeShader,
                        ClusterInstanceUpdate.Uniforms.LayerToAddProperty, (int)batch.layerToSet);
                    cmdBuffer.SetComputeIntParam(computeKernel.ComputeShader,
                        ClusterInstanceUpdate.Uniforms.LayerToRemoveProperty, (int)batch.layerToRemove);
                    computeKernel.SetComputeBufferParam(cmdBuffer,
                        ClusterInstanceUpdate.Uniforms.ClusterInstancesProperty, instanceBuffer);
                    computeKernel.CeilDispatch(cmdBuffer, (int)batch.instanceCount, 1, 1);
                }

                cmdBuffer.EndSample("Update Instance LayerMask");
            }

            for (var i = 0; i < update.batchToUpdatesIndirection.Length; ++i)
            {
                update.batchToUpdatesIndirection[i] = InvalidBatch;
            }

            update.batchToUpdateCount = 0;
        }

        public static void Dispose(ref ClusterInstanceUpdate update)
        {
            ComputeKernel.Dispose(ref update.updateInstanceTransformsKernel);
            ComputeKernel.Dispose(ref update.updateInstanceLODGroupDescriptionIndicesKernel);
            ComputeKernel.Dispose(ref update.updateLayerMaskKernel);

            UpdatableData<Matrix4x4>.Dispose(ref update.transforms);
            UpdatableData<uint>.Dispose(ref update.lodGroupDescriptions);


            update.batchToUpdatesIndirection = null;
            update.batchToUpdates = null;


            update.batchToUpdateCount = 0;

            if (update.instanceIndicesBuffer != null)
            {
                update.instanceIndicesBuffer.Dispose();
                update.instanceIndicesBuffer = null;
            }

            if (update.instanceTransformsBuffer != null)
            {
                update.instanceTransformsBuffer.Dispose();
                update.instanceTransformsBuffer = null;
            }

            if (update.instanceLODGroupDescriptionIndicesBuffer != null)
            {
                update.instanceLODGroupDescriptionIndicesBuffer.Dispose();
                update.instanceLODGroupDescriptionIndicesBuffer = null;
            }
        }
    }
}

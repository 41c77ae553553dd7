/*
 * Groups the GPU buffers of cluster instancing into three sets: input data uploaded from
 * serialized cluster data, transient scratch buffers for visible clusters and selected-LOD
 * clusters, and output buffers for visible clusters and indirect draw and dispatch arguments. Each
 * set is a plain struct with static Create, IsValid and Dispose helpers that take the struct by
 * `in` or `ref`, so callers keep ownership of the value. ClusterComponent.Create copies the
 * serialized arrays into GPU buffers through raw pointers, allocates the transient set and builds
 * one material per shader and per visibility shader. ClusterComponent.Dispose destroys those
 * materials before releasing the input and transient buffers.
 */
using System;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using Drasario.Common;

namespace Drasario.Graphics.ClusterInstancing
{
    /// <summary>
    /// Read-only per-scene buffers created once in ClusterComponent.Create from pointers into
    /// serialized data; the optional members stay null when their source data is absent.
    /// </summary>
    public struct ClusterComponentInputData
    {
        /// <summary>
        /// instance里会存LODGroup的索引，这样有利于切换不同的LOD
        /// MAX_LODGROUP_COUNT * LODCount
        /// </summary>
        public GraphicsBuffer lodGroupDescriptions;
        /// <summary>
        /// MAX_CLUSTER_LODCount
        /// </summary>
        public GraphicsBuffer clusterLODs;
        /// <summary>
        /// MAX_CLUSTER_COUNT
        /// </summary>
        public GraphicsBuffer clusters;
        /// <summary>
        /// Raw uint payload, created only when the serialized pointer is non-null and
        /// customDataCount is above zero; IsValid does not require it.
        /// </summary>
        public GraphicsBuffer customClustersData;
        /// <summary>
        /// MAX_CLUSTER_COUNT
        /// </summary>
        public GraphicsBuffer clusterCullingDatas;
        /// <summary>
        /// One uint per cluster (sized by clusterCount), created together with
        /// clusterLocalTransforms only when the LocalTransforms flag is set.
        /// </summary>
        public GraphicsBuffer clusterLocalTransformIndices;
        /// <summary>
        /// MAX_CLUSTER_LOCALTRANSFORM_COUNT
        /// </summary>
        public GraphicsBuffer clusterLocalTransforms;
        /// <summary>
        /// One Vector3 element per spline point, created only when a non-empty spline array is
        /// passed to ClusterComponent.Create.
        /// </summary>
        public GraphicsBuffer clusterSplines;        

        /// <summary>
        /// Starts from the four buffers every component needs and then, when LocalTransforms is
        /// requested, also requires both local-transform buffers, so a flag/data mismatch reports
        /// false.
        /// </summary>
        public static bool IsValid(in ClusterComponentInputData input, ClusterComponentFlags flags)
        {
            bool valid = (input.lodGroupDescriptions != null) &&
                (input.clusterLODs != null) &&
                (input.clusters != null) &&
                (input.clusterCullingDatas != null);

            // The enum is tested with a bitwise AND, so any flag combination that includes
            // LocalTransforms takes this branch.
            if (((flags & ClusterComponentFlags.LocalTransforms) > 0))
            {
                valid &= input.clusterLocalTransformIndices != null && input.clusterLocalTransforms != null;
            }

            return valid;
        }

        /// <summary>
        /// Every field is passed by ref, including optional buffers that may never have been
        /// created, so the helper works on the struct's own fields rather than on copies.
        /// </summary>
        public static void Dispose(ref ClusterComponentInputData input)
        {
            GraphicsHelper.ReleaseGraphicsBuffer(ref input.lodGroupDescriptions);
            GraphicsHelper.ReleaseGraphicsBuffer(ref input.clusterLODs);
            GraphicsHelper.ReleaseGraphicsBuffer(ref input.clusters);
            GraphicsHelper.ReleaseGraphicsBuffer(ref input.clusterCullingDatas);
            GraphicsHelper.ReleaseGraphicsBuffer(ref input.customClustersData);

            GraphicsHelper.ReleaseGraphicsBuffer(ref input.clusterLocalTransformIndices);
            GraphicsHelper.ReleaseGraphicsBuffer(ref input.clusterLocalTransforms);
            GraphicsHelper.ReleaseGraphicsBuffer(ref input.clusterSplines);
        }
    }

    /// <summary>
    /// Buffers written and read during culling and LOD selection; their contents change each frame,
    /// but the buffers are sized once at creation.
    /// </summary>
    public struct ClusterComponentTransientData
    {
        /// <summary>
        /// MAX_VISIBLE_CLUSTER
        /// </summary>
        public GraphicsBuffer clusterInstanceDescriptions;
        /// <summary>
        /// Two uint counters in a structured buffer.
        /// </summary>
        public GraphicsBuffer globalClusterCount;
        public GraphicsBuffer globalSelectedLODClusterCount;
        /// <summary>
        /// Created with the IndirectArguments target so it can drive an indirect compute dispatch;
        /// it holds one IndirectDispatchArguments record.
        /// </summary>
        public GraphicsBuffer globalSelectedLODClusterCountDispatchArgs;
        /// <summary>
        /// MAX_TRANSIENT_CLUSTER
        /// </summary>
        public GraphicsBuffer clustersFromSelectedLOD;

        /// <summary>
        /// The uint capacities are cast to int for the GraphicsBuffer constructor; a value above
        /// int.MaxValue would turn negative after the cast.
        /// </summary>
        public static ClusterComponentTransientData Create(uint maxVisibleClusterCount, uint maxTransientClusterCount)
        {
            ClusterComponentTransientData transient = new ClusterComponentTransientData()
            {
                clusterInstanceDescriptions = new GraphicsBuffer(GraphicsBuffer.Target.Structured, (int)maxVisibleClusterCount, UnsafeUtility.SizeOf<ClusterInstanceDescription>()),
                globalClusterCount = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 2, sizeof(uint)),
                globalSelectedLODClusterCount = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 1, sizeof(uint)),
                globalSelectedLODClusterCountDispatchArgs = new GraphicsBuffer(GraphicsBuffer.Target.IndirectArguments, 1, UnsafeUtility.SizeOf<IndirectDispatchArguments>()),
                clustersFromSelectedLOD = new GraphicsBuffer(GraphicsBuffer.Target.Structured, (int)maxTransientClusterCount, sizeof(ulong))
            };

            // Debug names only; they let the buffers be told apart in GPU captures and profilers.
            transient.clusterInstanceDescriptions.name = $"ClusterTransient.ClusterInstanceDescriptions";
            transient.globalClusterCount.name = $"ClusterTransient.GlobalClusterCount";
            transient.globalSelectedLODClusterCount.name = $"ClusterTransient.GlobalSelectedLODClusterCount";
            transient.globalSelectedLODClusterCountDispatchArgs.name = $"ClusterTransient.SelectedLODCountDispatchArgs";
            transient.clustersFromSelectedLOD.name = $"ClusterTransient.ClustersFromSelectedLOD";           

            return transient;
        }

        /// <summary>
        /// Returns true only when all five buffers from Create exist.
        /// </summary>
        public static bool IsValid(in ClusterComponentTransientData transient, ClusterComponentFlags flags)
        {
            return (transient.clusterInstanceDescriptions != null) && 
                  (transient.globalClusterCount != null) &&
                  (transient.globalSelectedLODClusterCount != null) &&
                  (transient.globalSelectedLODClusterCountDispatchArgs != null) &&
                  (transient.clustersFromSelectedLOD != null);
        }

        public static void Dispose(ref ClusterComponentTransientData transient)
        {
            GraphicsHelper.ReleaseGraphicsBuffer(ref transient.clusterInstanceDescriptions);
            GraphicsHelper.ReleaseGraphicsBuffer(ref transient.globalClusterCount);
            GraphicsHelper.ReleaseGraphicsBuffer(ref transient.globalSelectedLODClusterCount);
            GraphicsHelper.ReleaseGraphicsBuffer(ref transient.globalSelectedLODClusterCountDispatchArgs);
            GraphicsHelper.ReleaseGraphicsBuffer(ref transient.clustersFromSelectedLOD);
        }
    }

    /// <summary>
    /// Culling results and the argument buffers that drive indirect draws and dispatches, with one
    /// argument slot per entry of the array passed to Create.
    /// </summary>
    public struct ClusterComponentOutputData
    {
        /// <summary>
        /// MAX_VISIBLE_CLUSTER
        /// </summary>
        public GraphicsBuffer visibleClusters;
        /// <summary>
        /// MAX_SHADER_COUNT
        /// </summary>
        public GraphicsBuffer shaderOffsetAndCount;
        /// <summary>
        /// MAX_SHADER_COUNT
        /// </summary>
        public GraphicsBuffer indirectArgs;
        /// <summary>
        /// Wrapped type with its own Create, IsValid and Dispose, sized to the same entry count as
        /// indirectArgs.
        /// </summary>
        public AsyncIndirectBuffer indexedIndirectArgs;
        public GraphicsBuffer dispatchIndirectArgs;

        /// <summary>
        /// Sizes everything from indirectArgs.Length (one entry per shader) and
        /// maxClusterCountPerFrame; only indirectArgs receives initial data.
        /// </summary>
        public static ClusterComponentOutputData Create(IndirectDrawArguments[] indirectArgs, uint maxClusterCountPerFrame)
        {
            ClusterComponentOutputData output = new ClusterComponentOutputData();
            output.visibleClusters = new GraphicsBuffer(GraphicsBuffer.Target.Structured, (int)maxClusterCountPerFrame, UnsafeUtility.SizeOf<VisibleCluster>());
            output.visibleClusters.name = $"ClusterOutput.VisibleClusters";
            // The dispatch buffer is a flat uint array: (struct size / 4) uints per entry, e.g. a
            // 12-byte struct and 3 entries give 9 uint elements, so the struct size must be a
            // multiple of 4 bytes.
            output.dispatchIndirectArgs = new GraphicsBuffer(GraphicsBuffer.Target.IndirectArguments, UnsafeUtility.SizeOf<IndirectDispatchArguments>() / sizeof(uint) * indirectArgs.Length, sizeof(uint));
            output.dispatchIndirectArgs.name = $"ClusterOutput.DispatchIndirectArgs";
            // One 8-byte element per shader entry.
            output.shaderOffsetAndCount = new GraphicsBuffer(GraphicsBuffer.Target.Structured, indirectArgs.Length, sizeof(ulong));
            output.shaderOffsetAndCount.name = $"ClusterOutput.ShaderOffsetAndCount";
            // Viewed as flat uints like the dispatch buffer, so SetData can copy the whole
            // IndirectDrawArguments array in; the byte sizes match when the struct size is a
            // multiple of 4.
            output.indirectArgs = new GraphicsBuffer(GraphicsBuffer.Target.IndirectArguments, UnsafeUtility.SizeOf<IndirectDrawArguments>() / sizeof(uint) * indirectArgs.Length, sizeof(uint));
            output.indirectArgs.SetData(indirectArgs);
            output.indirectArgs.name = $"ClusterOutput.IndirectArgs";
            // Sized with the same entry count as indirectArgs so that indices into both line up.
            output.indexedIndirectArgs = AsyncIndirectBuffer.Create((uint)indirectArgs.Length, AsyncIndirectBuffer.Type.DrawWithIndices);
            return output;
        }

        /// <summary>
        /// Also defers to AsyncIndirectBuffer.IsValid for the wrapped indexed-argument buffer.
        /// </summary>
        public static bool IsValid(in ClusterComponentOutputData output)
        {
            return (output.visibleClusters != null) &&
                  (output.indirectArgs != null) &&
                  (output.dispatchIndirectArgs != null) &&
                  AsyncIndirectBuffer.IsValid(output.indexedIndirectArgs) &&
                  (output.shaderOffsetAndCount != null);
        }

        /// <summary>
        /// Releases the four plain buffers and then the wrapped indexed-argument buffer.
        /// </summary>
        public static void Dispose(ref ClusterComponentOutputData output)
        {
            GraphicsHelper.ReleaseGraphicsBuffer(ref output.visibleClusters);
            GraphicsHelper.ReleaseGraphicsBuffer(ref output.indirectArgs);
            GraphicsHelper.ReleaseGraphicsBuffer(ref output.dispatchIndirectArgs);
            GraphicsHelper.ReleaseGraphicsBuffer(ref output.shaderOffsetAndCount);
            AsyncIndirectBuffer.Dispose(ref output.indexedIndirectArgs);
        }
    }

    /// <summary>
    /// One cluster-instancing dataset: its flags, input and transient buffers, and the materials
    /// used to draw and to render visibility.
    /// </summary>
    public struct ClusterComponent
    {
        public ClusterComponentFlags flags;
        public ClusterComponentInputData input;
        public ClusterComponentTransientData transient;

        public ClusterShader[] shaders;
        /// <summary>
        /// Index-aligned with the serialized visibility shader states when those exist; otherwise
        /// index-aligned with shaders.
        /// </summary>
        public ClusterShader[] visibilityShaders;

        /// <summary>
        /// Clamped to the range 1..2 in Create, e.g. 0.5 becomes 1.0 and 3.0 becomes 2.0.
        /// </summary>
        public float clusterCullingRatio;
        public uint maxVisibleClusterCount;

        /// <summary>
        /// Preconditions: each pointer in data must hold at least the matching count in dataDesc,
        /// and data.shaders must have at least shaderCount entries. `splines` may be null or empty,
        /// in which case no spline buffer is made.
        /// </summary>
        public static unsafe ClusterComponent Create(in ClusterSerializedData data, in ClusterSerializedDataDescription dataDesc, ClusterComponentFlags flags, uint maxVisibleClusterCount, uint maxTransientClusterCount, float clusterCullingRatio, Vector3[] splines)
        {
            ClusterComponentInputData input = new ClusterComponentInputData();
            // clusters and clusterCullingDatas are both sized by clusterCount, so cluster i has
            // its culling data at index i.
            input.lodGroupDescriptions = GraphicsUnsafeUtility.CreateBufferFromPtr<ClusterLODGroupDescription>(data.lodGroupDescriptions, dataDesc.lodGroupCount);
            input.clusterLODs = GraphicsUnsafeUtility.CreateBufferFromPtr<ClusterLOD>(data.clusterLODs, dataDesc.lodCount);
            input.clusters = GraphicsUnsafeUtility.CreateBufferFromPtr<PackedCluster>(data.clusters, dataDesc.clusterCount);
            input.clusterCullingDatas = GraphicsUnsafeUtility.CreateBufferFromPtr<ClusterCullingData>(data.clusterCullingData, dataDesc.clusterCount);
            if (data.customClustersData != null && dataDesc.customDataCount > 0)
            {
                input.customClustersData = GraphicsUnsafeUtility.CreateBufferFromPtr<uint>(data.customClustersData, dataDesc.customDataCount);
            }
            // The transforms are sized by localTransformCount, but the index buffer has one entry
            // per cluster, mapping each cluster to a transform.
            if (((flags & ClusterComponentFlags.LocalTransforms) > 0))
            {
                input.clusterLocalTransforms = GraphicsUnsafeUtility.CreateBufferFromPtr<PackedTransform>(data.clusterLocalTransforms, dataDesc.localTransformCount);
                input.clusterLocalTransformIndices = GraphicsUnsafeUtility.CreateBufferFromPtr<uint>(data.clusterLocalTransformIndices, dataDesc.clusterCount);
            }

            if (splines != null && splines.Length > 0)
            {
                // Pins the managed array so its address stays fixed while the buffer is filled
                // from the pointer; the pointer is used only inside this block.
                fixed (Vector3* ptr = splines)
                {
                    input.clusterSplines = GraphicsUnsafeUtility.CreateBufferFromPtr(ptr, splines.Length);
                }
            }

            // Separate visibility shaders are used only when the serialized pointer is non-null
            // and the count is positive; otherwise the visibility materials are built from the
            // main shader states.
            bool separateVisibilityShader = data.visibilityShaders != null && dataDesc.visibilityShaderCount > 0;

            // The transient set is always allocated here, while the output set is not part of this
            // struct.
            ClusterComponent component = new ClusterComponent()
            {
                flags = flags,
                input = input,
                transient = ClusterComponentTransientData.Create(maxVisibleClusterCount, maxTransientClusterCount),
                shaders = new ClusterShader[dataDesc.shaderCount],
                visibilityShaders = separateVisibilityShader ? new ClusterShader[dataDesc.visibilityShaderCount] : new ClusterShader[dataDesc.shaderCount],
                maxVisibleClusterCount = maxVisibleClusterCount,
                clusterCullingRatio = math.clamp(clusterCullingRatio, 1.0f, 2.0f)
            };

            {
                // Builds a fresh Material per entry, even when two entries share a pipeline state.
                int count = component.shaders.Length;
                for (int i = 0; i < count; i++)
                {
                    Material material = CreateMaterial(in data.shaders[i].pipelineState, data.shaderNameBuffer, data.keywordsBuffer, data.shaderKeywords);
                    component.shaders[i] = ClusterShader.Create(material);
                }
            }
            {
                int count = component.visibilityShaders.Length;
                for (int i = 0; i < count; i++)
                {
                    // In fallback mode visibilityShaders[i] gets its own material created from the
                    // same state as shaders[i].
                    var state = separateVisibilityShader ? data.visibilityShaders[i] : data.shaders[i].pipelineState;

                    Material material = CreateMaterial(in state, data.shaderNameBuffer, data.keywordsBuffer, data.shaderKeywords);
                    component.visibilityShaders[i] = ClusterShader.Create(material);
                }
            }

            return component;
        }

        /// <summary>
        /// Strings are slices of shared char buffers given by offset and length; the keyword
        /// handles for this state are a contiguous run starting at keywords.first.
        /// </summary>
        public static unsafe Material CreateMaterial(in ClusterInstancingPipelineState state, char* shaderStrBuffer, char* keywordsStrBuffer, ClusterInstancingStringHandle* keywordsHandle)
        {
            Material material = new Material(Shader.Find(new string(shaderStrBuffer, (int)state.shaderName.offset, (int)state.shaderName.length)));
            // The pipeline description sets material properties before keywords are enabled.
            ClusterInstancingPipelineDescription.SetProperties(ref material, in state.desc);

            for (ulong i = 0; i < state.keywords.count; i++)
            {
                // Element first + i of the handle table, e.g. first = 5 and count = 2 read handles
                // 5 and 6.
                ClusterInstancingStringHandle handle = *(keywordsHandle + (int)state.keywords.first + (int)i);
                string keyword = new string(keywordsStrBuffer, (int)handle.offset, (int)handle.length);
                material.EnableKeyword(keyword);
            }

            return material;
        }

        /// <summary>
        /// Checks the input and transient buffers only; the material arrays are not inspected.
        /// </summary>
        public static bool IsValid(in ClusterComponent component)
        {
            return ClusterComponentInputData.IsValid(component.input, component.flags) &&
                  ClusterComponentTransientData.IsValid(component.transient, component.flags);
        }

        /// <summary>
        /// The shader arrays are null-checked so a partly built or default component can be
        /// disposed.
        /// </summary>
        public static void Dispose(ref ClusterComponent component)
        {
            if (component.shaders != null)
            {
                for (uint i = 0; i < component.shaders.Length; i++)
                {
                    ClusterShader.Dispose(ref component.shaders[i]);
                }
            }

            if (component.visibilityShaders != null)
            {
                for (uint i = 0; i < component.visibilityShaders.Length; i++)
                {
                    ClusterShader.Dispose(ref component.visibilityShaders[i]);
                }
            }

            // Buffers are released after all materials have been destroyed.
            ClusterComponentInputData.Dispose(ref component.input);
            ClusterComponentTransientData.Dispose(ref component.transient);
        }
    }
}

namespace Drasario.Graphics.ClusterInstancing
{
    using Unity.Collections;
    using Unity.Collections.LowLevel.Unsafe;
    using NativeArrayUnsafeUtility = Unity.Collections.LowLevel.Unsafe.NativeArrayUnsafeUtility;
    using UnityEngine;
    using UnityEngine.Rendering;
    using Allocator = Unity.Collections.Allocator;
    using NativeArrayOptions = Unity.Collections.NativeArrayOptions;

    /// <summary>
    /// Represents a compute shader for populating cluster data.
    /// </summary>
    public struct ClusterPopulateCompute
    {
        /// <summary>
        /// Enumeration of possible instance count types.
        /// </summary>
        public enum InstanceCountType
        {
            /// <summary>
            /// Represents an unsigned integer.
            /// </summary>
            Uint,

            /// <summary>
            /// Represents a GraphicsBuffer instance.
            /// </summary>
            GraphicsBuffer,
        }

        /// <summary>
        /// Represents the names of Compute Kernels.
        /// </summary>
        public static class KernelNames
        {
            /// <summary>
            /// Cull and select cluster LODs.
            /// </summary>
            public const string CullAndSelectClusterLODs = "CullAndSelectClusterLODs";

            /// <summary>
            /// Select cluster LODs.
            /// </summary>
            public const string SelectClusterLODs = "SelectClusterLODs";

            /// <summary>
            /// Populate clusters.
            /// </summary>
            public const string PopulateClusters = "PopulateClusters";

            /// <summary>
            /// Clears the counter values for various compute buffers.
            /// </summary>
            public const string ClearCounters = "ClearCounters";

            /// <summary>
            /// Computes the base instance.
            /// </summary>
            public const string ComputeBaseInstance = "ComputeBaseInstance";

            /// <summary>
            /// Computes the visible clusters.
            /// </summary>
            public const string ComputeVisibleClusters = "ComputeVisibleClusters";
        }

        /// <summary>
        /// Represents the uniform structure.
        /// </summary>
        public static class Uniforms
        {
            /// <summary>
            /// Gets the shader property ID for the "ClusterGenerateConstants" buffer.
            /// </summary>
            public static readonly int ClusterGenerateConstantsProperty = Shader.PropertyToID("_ClusterGenerateConstants");

            /// <summary>
            /// Gets the ID of the "_FrustumPlanes" shader property.
            /// </summary>
            public static readonly int FrustumPlanesProperty = Shader.PropertyToID("_FrustumPlanes");

            /// <summary>
            /// Gets the ID of the "_AbsFrustumPlanes" shader property.
            /// </summary>
            public static readonly int AbsFrustumPlanesProperty = Shader.PropertyToID("_AbsFrustumPlanes");

            /// <summary>
            /// Gets the shader property ID for the instance count.
            /// </summary>
            public static readonly int InstanceCountProperty = Shader.PropertyToID("_InstanceCount");

            /// <summary>
            /// Property ID for the cluster LOD group count.
            /// </summary>
            public static readonly int ClusterLODGroupCountProperty = Shader.PropertyToID("_ClusterLODGroupCount");

            /// <summary>
            /// Gets the ID for the instances sent to the Cluster Instance shader.
            /// </summary>
            public static readonly int ClusterInstancesProperty = Shader.PropertyToID("_ClusterInstances");

            /// <summary>
            /// Gets the cluster LOD group descriptions property ID.
            /// </summary>
            public static readonly int ClusterLODGroupDescriptionsProperty = Shader.PropertyToID("_ClusterLODGroupDescriptions");

            /// <summary>
            /// Property ID for the cluster instance indices.
            /// </summary>
            public static readonly int ClusterInstanceIndicesProperty = Shader.PropertyToID("_ClusterInstanceIndices");

            /// <summary>
            /// Gets the cluster LODs property ID.
            /// </summary>
            public static readonly int ClusterLODsProperty = Shader.PropertyToID("_ClusterLODs");

            /// <summary>
            /// Gets the property ID for the cluster data.
            /// </summary>
            public static readonly int ClustersProperty = Shader.PropertyToID("_Clusters");

            /// <summary>
            /// Gets the culling datas property ID.
            /// </summary>
            public static readonly int ClusterCullingDatasProperty = Shader.PropertyToID("_ClusterCullingDatas");

            /// <summary>
            /// Property ID for the cluster instance count.
            /// </summary>
            public static readonly int ClusterInstanceCountProperty = Shader.PropertyToID("_ClusterInstanceCount");

            /// <summary>
            /// Gets the property ID for the cluster LOD local transforms.
            /// </summary>
            public static readonly int ClusterLocalTransformsProperty = Shader.PropertyToID("_ClusterLocalTransforms");

            /// <summary>
            /// Gets the property ID for the cluster LOD local transform indices.
            /// </summary>
            public static readonly int ClusterLocalTransformsIndicesProperty = Shader.PropertyToID("_ClusterLocalTransformIndices");

            /// <summary>
            /// Gets the ID for the HiZ Occlusion Texture shader property.
            /// </summary>
            public static readonly int HiZOcclusionTextureProperty = Shader.PropertyToID("_HiZOcclusionTexture");

            /// <summary>
            /// Gets the ID of the "_HiZOcclusionTextureSize" shader property.
            /// </summary>
            public static readonly int HiZOcclusionTextureSizeProperty = Shader.PropertyToID("_HiZOcclusionTextureSize");

            /// <summary>
            /// Gets the shader property ID for the instance count buffer.
            /// </summary>
            public static readonly int InstanceCountBufferProperty = Shader.PropertyToID("_InstanceCountBuffer");

            /// <summary>
            /// Gets the instance count indirect arguments property ID.
            /// </summary>
            public static readonly int InstanceCountIndirectArgsProperty = Shader.PropertyToID("_InstanceCountIndirectArgs");

            /// <summary>
            /// Gets the property ID for the cluster instance descriptions.
            /// </summary>
            public static readonly int ClusterInstanceDescriptionsProperty = Shader.PropertyToID("_ClusterInstanceDescriptions");

            /// <summary>
            /// Gets the property ID for visible cluster data.
            /// </summary>
            public static readonly int VisibleClustersProperty = Shader.PropertyToID("_VisibleClusters");

            /// <summary>
            /// Shader property ID for the indirect arguments buffer.
            /// </summary>
            public static readonly int IndirectArgsProperty = Shader.PropertyToID("_IndirectArgs");

            /// <summary>
            /// Gets the shader property ID for the global cluster count.
            /// </summary>
            public static readonly int GlobalClusterCountProperty = Shader.PropertyToID("_GlobalClusterCount");

            /// <summary>
            /// Gets the shader property ID for the global selected LOD cluster count.
            /// </summary>
            public static readonly int GlobalSelectedLODClusterCountProperty = Shader.PropertyToID("_GlobalSelectedLODClusterCount");

            /// <summary>
            /// ID for the shader property "_GlobalSelectedLODClusterCountIndirectArgs".
            /// </summary>
            public static readonly int GlobalSelectedLODClusterCountIndirectArgsProperty = Shader.PropertyToID("_GlobalSelectedLODClusterCountIndirectArgs");

            /// <summary>
            /// Gets the property ID for the clusters that have been selected from a LOD.
            /// </summary>
            public static readonly int ClustersFromSelectedLODProperty = Shader.PropertyToID("_ClustersFromSelectedLOD");

            /// <summary>
            /// ID for the "_ClusterLODGroupStates" shader property.
            /// </summary>
            public static readonly int ClusterLODGroupStatesProperty = Shader.PropertyToID("_ClusterLODGroupStates");

            /// <summary>
            /// ID for the shader property "_ClusterToMeshIndices".
            /// </summary>
            public static readonly int ClusterToMeshIndicesProperty = Shader.PropertyToID("_ClusterToMeshIndices");

            /// <summary>
            /// Gets the ID of the property for accessing the visibility of a specific cluster LOD (Level of Detail).
            /// </summary>
            public static readonly int ClusterLODVisibilityProperty = Shader.PropertyToID("_ClusterLODVisibility");

            /// <summary>
            /// ID for the shader property "_ClusterLODVisibilityCount".
            /// </summary>
            public static readonly int ClusterLODVisibilityCountProperty = Shader.PropertyToID("_ClusterLODVisibilityCount");

            /// <summary>
            /// Gets the shader property ID for the maximum cluster LOD visibility count.
            /// </summary>
            public static readonly int ClusterMaximumLODVisibilityCountProperty = Shader.PropertyToID("_ClusterMaximumLODVisibilityCount");
        }

        private static class Keywords
        {
            /// <summary>
            /// Indicates whether local transform will be used when populating Clusters.
            /// </summary>
            public static readonly GlobalKeyword DrasarioUseLocalTransform = GlobalKeyword.Create("DRASARIO_CLUSTER_USE_LOCAL_TRANSFORM");

            /// <summary>
            /// Gets the keyword to indicate whether the "Hi-Z Culling" is used.
            /// </summary>
            public static readonly GlobalKeyword DrasarioUseHiZOcclusionCulling = GlobalKeyword.Create("DRASARIO_USE_HIZ_OCCLUSION_CULLING");

            /// <summary>
            /// Gets the keyword as a global keyword indicating whether to use GPU instance count.
            /// </summary>
            public static readonly GlobalKeyword DrasarioUseGPUInstanceCount = GlobalKeyword.Create("DRASARIO_USE_GPU_INSTANCE_COUNT");

            /// <summary>
            /// Gets the keyword for enabling LOD streaming in Drasario.
            /// </summary>
            public static readonly GlobalKeyword DrasarioUseLODStreaming = GlobalKeyword.Create("DRASARIO_USE_LOD_STREAMING");
        }

        /// <summary>
        /// The default shader name.
        /// </summary>
        public const string DefaultShaderName = "ClusterPopulateCompute";

        /// <summary>
        /// The compute shader for populating cluster data.
        /// </summary>
        public ComputeShader shader;

        /// <summary>
        /// The compute kernel for culling and selecting cluster LODs.
        /// </summary>
        public ComputeKernel cullAndSelectClusterLODsKernel;

        /// <summary>
        /// Select cluster LODs compute kernel.
        /// </summary>
        public ComputeKernel selectClusterLODsKernel;

        /// <summary>
        /// Represents the kernel used for populating clusters.
        /// </summary>
        public ComputeKernel populateClustersKernel;

        /// <summary>
        /// Represents the clear counters kernel.
        /// </summary>
        public ComputeKernel clearCountersKernel;

        /// <summary>
        /// Compute kernel for computing the base instance.
        /// </summary>
        public ComputeKernel computeBaseInstanceKernel;

        /// <summary>
        /// Kernel for computing the visible clusters.
        /// </summary>
        public ComputeKernel computeVisibleClustersKernel;

        /// <summary>
        /// Represents the constant buffer data for shader constants.
        /// </summary>
        public NativeArray<ConstantBuffer> constantBufferData;

        /// <summary>
        /// Represents the constant buffer used for setting shader constants.
        /// </summary>
        public GraphicsBuffer constantBuffer;

        /// <summary>
        /// A buffer holding the indirect arguments used with GPU instanceCount.
        /// </summary>
        public GraphicsBuffer instanceCountIndirectArgsBuffer;

        /// <summary>
        /// Creates a new ClusterPopulateCompute instance with the specified compute shader.
        /// </summary>
        /// <param name="shader">The compute shader to use.</param>
        /// <returns>A new ClusterPopulateCompute instance.</returns>
        public static ClusterPopulateCompute Create(ComputeShader shader) => new ClusterPopulateCompute()
        {
            shader = shader,
            cullAndSelectClusterLODsKernel = ComputeKernel.TryCreate(shader, KernelNames.CullAndSelectClusterLODs),
            selectClusterLODsKernel = ComputeKernel.TryCreate(shader, KernelNames.SelectClusterLODs),
            populateClustersKernel = ComputeKernel.TryCreate(shader, KernelNames.PopulateClusters),
            clearCountersKernel = ComputeKernel.TryCreate(shader, KernelNames.ClearCounters),
            computeBaseInstanceKernel = ComputeKernel.TryCreate(shader, KernelNames.ComputeBaseInstance),
            computeVisibleClustersKernel = ComputeKernel.TryCreate(shader, KernelNames.ComputeVisibleClusters),
            constantBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Constant, 1, UnsafeUtility.SizeOf<ConstantBuffer>())
            {
                name = "ClusterPopulateConstantBuffer"
            },
            constantBufferData = new NativeArray<ConstantBuffer>(1, Allocator.Persistent, NativeArrayOptions.ClearMemory),
            instanceCountIndirectArgsBuffer = new GraphicsBuffer(GraphicsBuffer.Target.IndirectArguments, 1, UnsafeUtility.SizeOf<IndirectDispatchArguments>())
            {
                name = "instanceCountIndirectArgsBuffer"
            },
        };

        /// <summary>
        /// Disposes the specified ClusterPopulateCompute object and releases associated resources.
        /// </summary>
        /// <param name="populateCompute">The ClusterPopulateCompute object to dispose.</param>
        public static void Dispose(ref ClusterPopulateCompute populateCompute)
        {
            GraphicsHelper.ReleaseGraphicsBuffer(ref populateCompute.constantBuffer);
            GraphicsHelper.ReleaseGraphicsBuffer(ref populateCompute.instanceCountIndirectArgsBuffer);
            GraphicsHelper.DisposeNativeArray(ref populateCompute.constantBufferData);
        }

        /// <summary>
        /// Records the LOD selection, culling and cluster population passes for a cluster component.
        /// </summary>
        /// <param name="clusterPopulate">The cluster populate object.</param>
        /// <param name="cb">The constant buffer data.</param>
        /// <param name="component">The cluster component.</param>
        /// <param name="meshStreamer">The cluster mesh streamer.</param>
        /// <param name="instanceParams">The instance parameters.</param>
        /// <param name="outputData">The output data buffer.</param>
        /// <param name="frustumPlanes">The camera frustum in world space.</param>
        /// <param name="absFrustumPlanes">The camera abs frustum in world space.</param>
        /// <param name="occlusion">The occlusion parameters.</param>
        /// <param name="cmdBuffer">The command buffer.</param>
        public unsafe static void Execute(
            in ClusterPopulateCompute clusterPopulate,
            in ConstantBuffer cb,
            in ClusterComponent component,
            in ClusterMeshStreamer meshStreamer,
            in InstanceParams instanceParams,
            in ClusterComponentOutputData outputData,
            Vector4[] frustumPlanes,
            Vector4[] absFrustumPlanes,
            OcclusionParams occlusion,
            CommandBuffer cmdBuffer)
        {
            // Keywords are global, so every one is set on each call whether true or false; a
            // keyword left over from a previous component or camera would otherwise change which
            // shader variant the next dispatches use.
            cmdBuffer.SetKeyword(Keywords.DrasarioUseLocalTransform, (component.flags & ClusterComponentFlags.LocalTransforms) > 0);
            cmdBuffer.SetKeyword(Keywords.DrasarioUseHiZOcclusionCulling, occlusion.occlusionType == ClusterCullingResults.CameraOcclusionType.Depth);
            cmdBuffer.SetKeyword(Keywords.DrasarioUseGPUInstanceCount, instanceParams.instanceCountType == InstanceCountType.GraphicsBuffer);
            // LOD streaming is enabled for every preloading mode except All, where nothing is
            // streamed and the state checks can be compiled out.
            cmdBuffer.SetKeyword(Keywords.DrasarioUseLODStreaming, meshStreamer.preloadingMode != ClusterMeshStreamer.PreloadingMode.All);

            // Update constant buffer
            var cbPtr = (ConstantBuffer*)NativeArrayUnsafeUtility.GetUnsafePtr(clusterPopulate.constantBufferData);
            *cbPtr = cb;
            // The staging array has one element and is overwritten before each upload, so a single
            // persistent allocation serves every call; the command buffer copies it at record
            // time, so the next component can reuse it.
            cmdBuffer.SetBufferData(clusterPopulate.constantBuffer, clusterPopulate.constantBufferData);

            // Set shader constants
            cmdBuffer.SetComputeConstantBufferParam(clusterPopulate.shader, Uniforms.ClusterGenerateConstantsProperty, clusterPopulate.constantBuffer, 0, UnsafeUtility.SizeOf<ConstantBuffer>());

            // Both plane arrays are bound on every path, including the kernel that only selects
            // LODs, because each later kernel reads them through the same global shader state.
            cmdBuffer.SetComputeVectorArrayParam(clusterPopulate.shader, Uniforms.FrustumPlanesProperty, frustumPlanes);
            cmdBuffer.SetComputeVectorArrayParam(clusterPopulate.shader, Uniforms.AbsFrustumPlanesProperty, absFrustumPlanes);

            // The texel size is only uploaded when some occlusion is active; when it is None the
            // value bound last stays in place and the Hi-Z keyword is off, so it is not read.
            if (occlusion.occlusionType != ClusterCullingResults.CameraOcclusionType.None)
                cmdBuffer.SetComputeVectorParam(clusterPopulate.shader, Uniforms.HiZOcclusionTextureSizeProperty, occlusion.texelSize);

            // Reset counters
            cmdBuffer.BeginSample("Reset Cluster Populate");

            // The counters are cleared before any early return, so a frame with zero instances
            // still leaves zeroed draw arguments and counts instead of the previous frame's
            // values.
            ComputeKernel resetClusterKernel = clusterPopulate.clearCountersKernel;
            resetClusterKernel.SetComputeBufferParam(cmdBuffer, Uniforms.IndirectArgsProperty, outputData.indirectArgs);
            resetClusterKernel.SetComputeBufferParam(cmdBuffer, Uniforms.GlobalClusterCountProperty, component.transient.globalClusterCount);
            resetClusterKernel.SetComputeBufferParam(cmdBuffer, Uniforms.GlobalSelectedLODClusterCountProperty, component.transient.globalSelectedLODClusterCount);
            resetClusterKernel.SetComputeBufferParam(cmdBuffer, Uniforms.GlobalSelectedLODClusterCountIndirectArgsProperty, component.transient.globalSelectedLODClusterCountDispatchArgs);

            // With a GPU instance count the clear kernel also writes the indirect dispatch
            // arguments that the LOD selection kernels use later, derived from the instance count
            // buffer.
            if (instanceParams.instanceCountType == InstanceCountType.GraphicsBuffer)
            {
                resetClusterKernel.SetComputeBufferParam(cmdBuffer, Uniforms.InstanceCountBufferProperty, instanceParams.instanceCountBuffer);
                resetClusterKernel.SetComputeBufferParam(cmdBuffer, Uniforms.InstanceCountIndirectArgsProperty, clusterPopulate.instanceCountIndirectArgsBuffer);
            }

            // One thread per shader, rounded up to whole groups; for example 70 shaders with a
            // group size of 64 give (70 + 63) / 64 = 2 groups.
            int resetClusterGroups = (component.shaders.Length + resetClusterKernel.X - 1) / resetClusterKernel.X;
            resetClusterKernel.Dispatch(cmdBuffer, resetClusterGroups, 1, 1);

            cmdBuffer.EndSample("Reset Cluster Populate");

            // Only a CPU count can be known to be zero here; a GPU count of zero instead yields an
            // indirect dispatch with no groups, so all later passes still run.
            if (instanceParams.instanceCountType == InstanceCountType.Uint && instanceParams.instanceCount == 0)
                return;

            cmdBuffer.BeginSample("Cluster LOD Selection");

            // With the limiter enabled, culling takes place during LOD selection; without it,
            // every instance goes on to per cluster culling.
            if ((component.flags & ClusterComponentFlags.EnableLimiter) > 0)
            {
                ComputeKernel cullAndSelectClusterLODsKernel = clusterPopulate.cullAndSelectClusterLODsKernel;
                cullAndSelectClusterLODsKernel.SetComputeBufferParam(cmdBuffer, Uniforms.ClusterLODVisibilityProperty, meshStreamer.feedback.feedbackDataBuffer);
                cullAndSelectClusterLODsKernel.SetComputeBufferParam(cmdBuffer, Uniforms.ClusterLODVisibilityCountProperty, meshStreamer.feedback.feedbackDataCountBuffer);
                // The maximum count is a shader wide integer, not per kernel, so it is set on the
                // shader behind the kernel.
                cmdBuffer.SetComputeIntParam(cullAndSelectClusterLODsKernel.ComputeShader, Uniforms.ClusterMaximumLODVisibilityCountProperty, (int)meshStreamer.feedback.maximumInternalCount);

                // Both selection kernels receive the same feedback and LOD group state buffers; if
                // the bindings change in one branch, they must change in the other too.
                cullAndSelectClusterLODsKernel.SetComputeBufferParam(cmdBuffer, Uniforms.ClusterLODGroupStatesProperty, meshStreamer.lodGroupStatesBuffer);

                cullAndSelectClusterLODsKernel.SetComputeBufferParam(cmdBuffer, Uniforms.ClusterInstancesProperty, instanceParams.instanceBuffer);
                cullAndSelectClusterLODsKernel.SetComputeBufferParam(cmdBuffer, Uniforms.ClusterLODGroupDescriptionsProperty, component.input.lodGroupDescriptions);
                cullAndSelectClusterLODsKernel.SetComputeBufferParam(cmdBuffer, Uniforms.ClusterLODsProperty, component.input.clusterLODs);
                cullAndSelectClusterLODsKernel.SetComputeBufferParam(cmdBuffer, Uniforms.GlobalSelectedLODClusterCountProperty, component.transient.globalSelectedLODClusterCount);
                cullAndSelectClusterLODsKernel.SetComputeBufferParam(cmdBuffer, Uniforms.ClustersFromSelectedLODProperty, component.transient.clustersFromSelectedLOD);
                cullAndSelectClusterLODsKernel.SetComputeBufferParam(cmdBuffer, Uniforms.GlobalSelectedLODClusterCountIndirectArgsProperty, component.transient.globalSelectedLODClusterCountDispatchArgs);
                // The Hi-Z texture is only bound when an occlusion type is active, which covers
                // more than the Depth case that turns the keyword on.
                if (occlusion.occlusionType != ClusterCullingResults.CameraOcclusionType.None)
                    cullAndSelectClusterLODsKernel.SetComputeTextureParam(cmdBuffer, Uniforms.HiZOcclusionTextureProperty, occlusion.texture);

                if (instanceParams.instanceCountType == InstanceCountType.GraphicsBuffer)
                {
                    cullAndSelectClusterLODsKernel.SetComputeBufferParam(cmdBuffer, Uniforms.InstanceCountBufferProperty, instanceParams.instanceCountBuffer);
                    // Offset 0 reads the arguments the clear kernel just wrote, so that kernel
                    // must run before this one in the same command buffer.
                    cullAndSelectClusterLODsKernel.DispatchIndirect(cmdBuffer, clusterPopulate.instanceCountIndirectArgsBuffer, 0);
                }
                else
                {
                    // Instance and LOD group counts are only set on the CPU count path; on the GPU
                    // path the kernel reads the count from the bound buffer.
                    cmdBuffer.SetComputeIntParam(clusterPopulate.shader, Uniforms.InstanceCountProperty, (int)instanceParams.instanceCount);
                    cmdBuffer.SetComputeIntParam(clusterPopulate.shader, Uniforms.ClusterLODGroupCountProperty, component.input.lodGroupDescriptions.count);
                    // Rounded up to whole thread groups; for example 1000 instances with a group
                    // size of 64 give (1000 + 63) / 64 = 16 groups, the last one partly idle.
                    int cullAndSelectClusterLODsGroups = ((int)instanceParams.instanceCount + cullAndSelectClusterLODsKernel.X - 1) / cullAndSelectClusterLODsKernel.X;
                    cullAndSelectClusterLODsKernel.Dispatch(cmdBuffer, cullAndSelectClusterLODsGroups, 1, 1);
                }
            }
            else
            {
                // Same bindings as the culling variant except for the Hi-Z texture, which this
                // kernel never receives.
                ComputeKernel selectClusterLODsKernel = clusterPopulate.selectClusterLODsKernel;
                selectClusterLODsKernel.SetComputeBufferParam(cmdBuffer, Uniforms.ClusterLODVisibilityProperty, meshStreamer.feedback.feedbackDataBuffer);
                selectClusterLODsKernel.SetComputeBufferParam(cmdBuffer, Uniforms.ClusterLODVisibilityCountProperty, meshStreamer.feedback.feedbackDataCountBuffer);
                cmdBuffer.SetComputeIntParam(selectClusterLODsKernel.ComputeShader, Uniforms.ClusterMaximumLODVisibilityCountProperty, (int)meshStreamer.feedback.maximumInternalCount);

                selectClusterLODsKernel.SetComputeBufferParam(cmdBuffer, Uniforms.ClusterLODGroupStatesProperty, meshStreamer.lodGroupStatesBuffer);

                selectClusterLODsKernel.SetComputeBufferParam(cmdBuffer, Uniforms.ClusterInstancesProperty, instanceParams.instanceBuffer);
                selectClusterLODsKernel.SetComputeBufferParam(cmdBuffer, Uniforms.ClusterLODGroupDescriptionsProperty, component.input.lodGroupDescriptions);
                selectClusterLODsKernel.SetComputeBufferParam(cmdBuffer, Uniforms.ClusterLODsProperty, component.input.clusterLODs);
                selectClusterLODsKernel.SetComputeBufferParam(cmdBuffer, Uniforms.GlobalSelectedLODClusterCountProperty, component.transient.globalSelectedLODClusterCount);
                selectClusterLODsKernel.SetComputeBufferParam(cmdBuffer, Uniforms.ClustersFromSelectedLODProperty, component.transient.clustersFromSelectedLOD);
                selectClusterLODsKernel.SetComputeBufferParam(cmdBuffer, Uniforms.GlobalSelectedLODClusterCountIndirectArgsProperty, component.transient.globalSelectedLODClusterCountDispatchArgs);

                if (instanceParams.instanceCountType == InstanceCountType.GraphicsBuffer)
                {
                    selectClusterLODsKernel.SetComputeBufferParam(cmdBuffer, Uniforms.InstanceCountBufferProperty, instanceParams.instanceCountBuffer);
                    selectClusterLODsKernel.DispatchIndirect(cmdBuffer, clusterPopulate.instanceCountIndirectArgsBuffer, 0);
                }
                else
                {
                    cmdBuffer.SetComputeIntParam(clusterPopulate.shader, Uniforms.InstanceCountProperty, (int)instanceParams.instanceCount);
                    cmdBuffer.SetComputeIntParam(clusterPopulate.shader, Uniforms.ClusterLODGroupCountProperty, component.input.lodGroupDescriptions.count);
                    int selectClusterLODsGroups = ((int)instanceParams.instanceCount + selectClusterLODsKernel.X - 1) / selectClusterLODsKernel.X;
                    selectClusterLODsKernel.Dispatch(cmdBuffer, selectClusterLODsGroups, 1, 1);
                }
            }

            cmdBuffer.EndSample("Cluster LOD Selection");

            cmdBuffer.BeginSample("Per cluster culling");

            // Cull and populate the clusters
            ComputeKernel populateClustersKernel = clusterPopulate.populateClustersKernel;

            // Cluster data
            populateClustersKernel.SetComputeBufferParam(cmdBuffer, Uniforms.ClusterToMeshIndicesProperty, meshStreamer.clusterToMeshIndexBuffer);
            // The selected cluster list and its count come from the LOD selection pass, so this
            // pass has to be recorded after it.
            populateClustersKernel.SetComputeBufferParam(cmdBuffer, Uniforms.GlobalSelectedLODClusterCountProperty, component.transient.globalSelectedLODClusterCount);
            populateClustersKernel.SetComputeBufferParam(cmdBuffer, Uniforms.ClustersFromSelectedLODProperty, component.transient.clustersFromSelectedLOD);

            // Instance data.
            populateClustersKernel.SetComputeBufferParam(cmdBuffer, Uniforms.ClusterInstancesProperty, instanceParams.instanceBuffer);
            populateClustersKernel.SetComputeBufferParam(cmdBuffer, Uniforms.ClusterCullingDatasProperty, component.input.clusterCullingDatas);
            // Local transform buffers are only bound when the flag is set, matching the keyword
            // chosen at the top; with the flag clear, the component may have no such buffers.
            if ((component.flags & ClusterComponentFlags.LocalTransforms) > 0)
            {
                populateClustersKernel.SetComputeBufferParam(cmdBuffer, Uniforms.ClusterLocalTransformsProperty, component.input.clusterLocalTransforms);
                populateClustersKernel.SetComputeBufferParam(cmdBuffer, Uniforms.ClusterLocalTransformsIndicesProperty, component.input.clusterLocalTransformIndices);
            }

            // Occlusion can still be applied per cluster here even when selection ran without the
            // limiter.
            if (occlusion.occlusionType != ClusterCullingResults.CameraOcclusionType.None)
                populateClustersKernel.SetComputeTextureParam(cmdBuffer, Uniforms.HiZOcclusionTextureProperty, occlusion.texture);

            populateClustersKernel.SetComputeBufferParam(cmdBuffer, Uniforms.ClustersProperty, component.input.clusters);
            populateClustersKernel.SetComputeBufferParam(cmdBuffer, Uniforms.ClusterInstanceDescriptionsProperty, component.transient.clusterInstanceDescriptions);
            populateClustersKernel.SetComputeBufferParam(cmdBuffer, Uniforms.GlobalClusterCountProperty, component.transient.globalClusterCount);

            // Output data
            populateClustersKernel.SetComputeBufferParam(cmdBuffer, Uniforms.IndirectArgsProperty, outputData.indirectArgs);

            // One thread per selected cluster; the dispatch size comes from the arguments the
            // selection pass filled in on the GPU, so no readback is needed.
            populateClustersKernel.DispatchIndirect(cmdBuffer, component.transient.globalSelectedLODClusterCountDispatchArgs, 0);

            cmdBuffer.EndSample("Per cluster culling");

            // Compute the base instance
            cmdBuffer.BeginSample("Compute Base Instance");

            // The base instance pass reads the per shader cluster counts that population has
            // finished, and writes draw argument offsets that the visible cluster pass then uses.
            ComputeKernel computeBaseInstanceKernel = clusterPopulate.computeBaseInstanceKernel;
            computeBaseInstanceKernel.SetComputeBufferParam(cmdBuffer, Uniforms.GlobalClusterCountProperty, component.transient.globalClusterCount);
            computeBaseInstanceKernel.SetComputeBufferParam(cmdBuffer, Uniforms.IndirectArgsProperty, outputData.indirectArgs);

            // Rounded up to whole groups, one thread per shader, just like the clear pass.
            int computeClusterGroups = (component.shaders.Length + computeBaseInstanceKernel.X - 1) / computeBaseInstanceKernel.X;
            computeBaseInstanceKernel.Dispatch(cmdBuffer, computeClusterGroups, 1, 1);

            cmdBuffer.EndSample("Compute Base Instance");

            // Compute the visible clusters
            cmdBuffer.BeginSample("Compute Visible Clusters");

            // Must follow the base instance pass: it writes each visible cluster at a position
            // that relies on the base instances already written to the indirect arguments.
            ComputeKernel computeVisibleClustersKernel = clusterPopulate.computeVisibleClustersKernel;
            computeVisibleClustersKernel.SetComputeBufferParam(cmdBuffer, Uniforms.ClusterInstanceDescriptionsProperty, component.transient.clusterInstanceDescriptions);
            computeVisibleClustersKernel.SetComputeBufferParam(cmdBuffer, Uniforms.GlobalClusterCountProperty, component.transient.globalClusterCount);
            computeVisibleClustersKernel.SetComputeBufferParam(cmdBuffer, Uniforms.IndirectArgsProperty, outputData.indirectArgs);
            computeVisibleClustersKernel.SetComputeBufferParam(cmdBuffer, Uniforms.VisibleClustersProperty, outputData.visibleClusters);

            // The same dispatch arguments as population are reused, so both passes cover exactly
            // the selected clusters.
            computeVisibleClustersKernel.DispatchIndirect(cmdBuffer, component.transient.globalSelectedLODClusterCountDispatchArgs, 0);

            cmdBuffer.EndSample("Compute Visible Clusters");
        }

        /// <summary>
        /// Represents the parameters for cluster populate compute operation.
        /// </summary>
        public struct ConstantBuffer
        {
            /// <summary>
            /// Represents the matrix used for projecting the camera's view in 3D space.
            /// </summary>
            public Matrix4x4 prevCameraProjMatrix;

            /// <summary>
            /// Represents the matrix used for transforming vertices from world space to camera space.
            /// </summary>
            public Matrix4x4 prevCameraViewMatrix;

            /// <summary>
            /// Packs two values into one vector: the world space camera position in xyz and the
            /// culling ratio in w.
            /// </summary>
            public Vector4 cameraWorldSpacePosition_cullingRatio;

            /// <summary>
            /// Culling parameters of the camera.
            /// </summary>
            public Vector4 cameraCullingParameters;

            /// <summary>
            /// Represents the reciprocal of the screen view height for the camera.
            /// </summary>
            public float cameraOneOverScreenViewHeight;

            /// <summary>
            /// Absolute value of the orthographic size of the camera.
            /// </summary>
            public float cameraAbsOrthoSize;

            /// <summary>
            /// Represents the bias value for the level of detail.
            /// </summary>
            public float lodBias;

            /// <summary>
            /// The maximum LOD level for cluster rendering.
            /// </summary>
            public int maximumLODLevel;

            /// <summary>
            /// Squared maximum distance from camera in world space.
            /// </summary>
            public float maxDistanceSqr;

            /// <summary>
            /// The number of renderers.
            /// </summary>
            public int rendererCount;

            /// <summary>
            /// Represents the number of clusters used to determine visibility at the LOD level.
            /// </summary>
            public int maxVisibileClusterCount;

            /// <summary>
            /// Represents the maximum number of transient clusters.
            /// </summary>
            public int maxTransientClusterCount;

            /// <summary>
            /// The rendering flags.
            /// </summary>
            public uint renderingFlags;

            /// <summary>
            /// The shader rendering layers of the renderer.
            /// </summary>
            public uint renderingLayerMask;

            /// <summary>
            /// Pre-computed value for LOD distance calculation in orthographic projections.
            /// </summary>
            public float lodCameraAbsOrthoSize;
            /// <summary>
            /// Padding that keeps the struct size a multiple of 16 bytes, the alignment constant
            /// buffers expect; removing fields or changing their order shifts the layout the shader
            /// reads.
            /// </summary>
            public uint pad1;
        };

        /// <summary>
        /// Represents the parameters for populating instance data.
        /// </summary>
        public struct InstanceParams
        {
            /// <summary>
            /// Gets or sets the type of instance count used.
            /// </summary>
            public InstanceCountType instanceCountType;

            /// <summary>
            /// Represents a buffer used to store the count of GPU instance.
            /// </summary>
            public GraphicsBuffer instanceCountBuffer;

            /// <summary>
            /// CPU instance count.
            /// </summary>
            public uint instanceCount;

            /// <summary>
            /// Represents a buffer used to store the instance data.
            /// </summary>
            public GraphicsBuffer instanceBuffer;
        }

        /// <summary>
        /// Represents the parameters for occlusion culling.
        /// </summary>
        public struct OcclusionParams
        {
            /// <summary>
            /// Represents the occlusion type for a camera.
            /// </summary>
            public ClusterCullingResults.CameraOcclusionType occlusionType;

            /// <summary>
            /// Represents the Hi-Z occlusion texture.
            /// </summary>
            public RenderTargetIdentifier texture;

            /// <summary>
            /// Represents the texel size of the depth texture.
            /// </summary>
            public Vector4 texelSize;
        }
    }
}

using Drasario.Common;
using Drasario.Graphics.Shadow;
using Unity.Burst;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics.ClusterInstancing
{
    [CreateAssetMenu(fileName = "ClusterInstancingInstanceData", menuName = "Drasario/Graphics/ClusterInstancing/Data/ClusterInstancingInstanceData")]
    public class ClusterInstancingInstanceData : ScriptableObject
    {
        public ClusterInstance[] instances;
    }

    public static class ClusterInstancing
    {
        public static ClusterComponent component = default;
        public static ClusterInstanceUpdate instanceUpdate = default;
        public static ClusterInstancingRaytracing raytracing = default;
        public static ClusterTextureStreamer textureStreamer = default;
        public static ClusterMeshStreamer meshStreamer = default;
        public static ClusterMaterialStreamer materialStreamer = default;
        public static ClusterInstanceStreamer instanceStreamer = default;

        private static readonly ClusterShaderTagId ClusterShadowTagId = ClusterShaderTagId.Create("ShadowCaster");
        private static readonly ClusterCullingResultsUniqueID ShadowCullingID = ClusterCullingResultsUniqueID.Create("Shadows");

        public const int MaxCullingResultsPerFrame = 16;
        
        private struct ClusterCullingResultsPoolElement
        {
            public ClusterCullingResultsUniqueID uniqueID;
            public int lastFrameUsed;
            public uint countThisFrame;
        }

        public static AdditionalShadowRendererHandle shadowRendererHandle = AdditionalShadowRendererHandle.Invalid;
        public static ClusterInstancingTransparencySorting sortTransparency = default;
        public static ClusterGenerateDepthOccluder generateDepthOccluder = default; 
        
        private static ClusterPopulateCompute _populateCompute = default;
        private static ClusterCullingResults[] _cullingResults = null;
        private static ClusterCullingResultsPoolElement[] _cullingResultsPool = null;
        private static MaterialPropertyBlock _materialPropertyBlock = null;

        private static Plane[] _customCullingPlanes = null;
        private static IndirectDrawArguments[] _indirectDrawArgs = null;

        public static bool enableShadowOcclusionCulling = false;

        public static unsafe void Initialize(
            in ClusterSerializedData data,
            in ClusterSerializedDataDescription dataDesc,
            ClusterInstancingSetting settings,
            ClusterInstancingQuality.Settings clusterQuality,
            ClusterInstancingTextureQuality.Settings textureQuality,
            Vector3[] splines)
        {
            generateDepthOccluder = ClusterGenerateDepthOccluder.Create(
                settings.drawCubeOnDepthShader, 
                settings.shadowOcclusionCullingShader, 
                settings.generateHiZShader);
            
            var textureSettings = new Drasario.Graphics.StreamingVirtualTextures.StreamingVirtualTextureSettings()
            {
                clearBufferShader = settings.clearBufferShader,
                feedbackResolutionFactor = textureQuality.svtFeedbackResolutionFactor,
                maxFeedbackPerFrame = textureQuality.svtMaxFeedbackPerFrame,
                maxConcurrentUploadCount = textureQuality.svtMaxConcurrentUploadCount,
                maxCopyPerFrame = textureQuality.svtMaxCopyPerFrame,
                frameCountThreshold = textureQuality.svtFrameCountThreshold,
                uploadMemorySize = textureQuality.svtUploadMemorySize,
                radixSortShader = settings.radixSortShader,
                resolveFeedbackShader = settings.svtResolveFeedbackShader
            };
            
            var streamTextureSettings = new StreamingTextureArraySettings
            {
                anisoLevel = settings.anisoLevel
            };
            
            textureStreamer = ClusterTextureStreamer.Create(
                textureQuality.layout,
                in textureSettings,
                in streamTextureSettings,
                data.textures,
                dataDesc.textureCount,
                data.shaders,
                dataDesc.shaderCount,
                data.materials,
                dataDesc.materialCount,
                data.materialProperties,
                data.materialPropertiesData,
                dataDesc.materialPropertyDataSize);
            
            {
                var cmsSettings = new ClusterMeshStreamer.Settings()
                {
                    preloadingMode = settings.meshPreloadingMode,
                    minVisibilityValidityFrameCount = settings.minVisibilityValidityFrameCount,
                    maxOffsetUploadRequestsCount = settings.maxOffsetUploadRequestsCount,
                    shader = settings.meshStreamerShader,
                    buffer = new ClusterMeshStreamerAllocator.Settings
                    {
                        preloadAll = settings.meshPreloadingMode == ClusterMeshStreamer.PreloadingMode.All,
                        bufferSizeInBytes = settings.meshBufferSizeInBytes,
                        maxFragmentationPercentage = settings.maxFragmentationPercentage,
                        maxOffsetUploadRequestsCount = settings.maxOffsetUploadRequestsCount,
                    },
                    feedback = new ClusterMeshStreamerFeedback.Settings
                    {
                        maximumInternalCount = settings.maxLodInstancesVisibilityCount,
                        clearBufferShader = settings.lodFeedbackClearBufferShader,
                        radixSortShader = settings.lodFeedbackRadixSortShader
                    }
                };
                meshStreamer = ClusterMeshStreamer.Create(
                    data.meshesAssets,
                    (uint)dataDesc.meshCount,
                    data.vertexBufferStride,
                    data.clusterLODMeshes,
                    (uint)dataDesc.lodCount,
                    data.clusterLODMeshIDs,
                    data.lodGroupDescriptions,
                    (uint)dataDesc.lodGroupCount,
                    cmsSettings);

                materialStreamer = ClusterMaterialStreamer.Create(
                    in textureStreamer,
                    data.shaders,
                    dataDesc.shaderCount,
                    data.materials,
                    data.materialProperties,
                    data.materialPropertiesData,
                    dataDesc.materialPropertyDataSize);
            }
            
            component = ClusterComponent.Create(in data, in dataDesc, settings.flags, settings.maxVisibleClusterCount, settings.maxClusterFromInstanceInFrustumCount, settings.clusterRadiusCullingScale, splines);
            
            ApplyTextureToMaterials();
            
            if (ClusterComponent.IsValid(in component))
            {
                _populateCompute = ClusterPopulateCompute.Create(settings.populateShader);
                _materialPropertyBlock = new MaterialPropertyBlock();
                
                if (clusterQuality.enableShadows)
                {
                    EnableShadows();
                }
                
                _cullingResults = new ClusterCullingResults[MaxCullingResultsPerFrame];
                _cullingResultsPool = new ClusterCullingResultsPoolElement[MaxCullingResultsPerFrame];
                _customCullingPlanes = new Plane[ShadowSplitData.maximumCullingPlaneCount];

                _indirectDrawArgs = new IndirectDrawArguments[dataDesc.shaderCount];
                for (int s = 0; s < dataDesc.shaderCount; s++)
                {
                    _indirectDrawArgs[s] = new IndirectDrawArguments()
                    {
                        baseInstance = 0,
                        instanceCount = 0,
                        baseVertex = 0,
                        indexCount = data.shaders[s].indexCount,
                    };
                }
                
                var isSettings = new ClusterInstanceStreamerCPU.Settings()
                {
                    maxInstanceCount = settings.maxInstanceCount,
                    maxBatchCount = settings.maxStreamBatchCount,
                    asyncCommandBuffer = settings.asyncInstanceCommandBuffer,
                    computeShader = settings.updateInstanceShader
                };
                instanceStreamer = ClusterInstanceStreamer.Create(in isSettings, 2048, 128);
                instanceUpdate = ClusterInstanceUpdate.Create(settings.updateInstanceShader, settings.maxStreamBatchCount, settings.maxInstanceToUpdate);
                sortTransparency = ClusterInstancingTransparencySorting.Create(settings.sortShader, settings.radixSortShader);
                
                var raytracingInput = new ClusterInstancingRaytracing.Input
                {
                    lodGroups = data.lodGroupDescriptions,
                    lodGroupCount = (uint)dataDesc.lodGroupCount,
                    lods = data.clusterLODs,
                    lodCount = (uint)dataDesc.lodCount,
                    clusterLocalTransforms = data.clusterLocalTransforms,
                    clusterLocalTransformCount = (uint)dataDesc.localTransformCount,
                    clusterLocalTransformIndices = data.clusterLocalTransformIndices,
                    clusters = data.clusters,
                    clusterCount = (uint)dataDesc.clusterCount
                };
                
                if ((component.flags & ClusterComponentFlags.EnableRaytracing) > 0)
                {
                    var rSettings = new ClusterInstancingRaytracing.Settings()
                    {
                        instanceMaxCount = settings.maxInstanceCount,
                        rendererInstanceMaxCount = 32728,
                        maxGPUBatchRequestCount = 128
                    };
                    raytracing = ClusterInstancingRaytracing.Create(in raytracingInput, in rSettings);
                }
            }

            enableShadowOcclusionCulling = settings.enableShadowOcclusionCulling;
        }

        public static bool IsValid()
        {
            return ClusterComponent.IsValid(in component);
        }
        
        public static ClusterInstanceStreamerCPU.Feedback AddArrayInstanceBatchWithCount(in ClusterInstance[] instances, uint instanceCount)
            => ClusterInstanceStreamer.AddArrayInstanceBatch(ref instanceStreamer, in instances, 0, instanceCount);
        
        public static ClusterInstanceStreamerCPU.Feedback AddNativeArrayInstanceBatchWithCount(in NativeArray<ClusterInstance> instances, uint instanceCount)
            => ClusterInstanceStreamer.AddNativeArrayInstanceBatch(ref instanceStreamer, in instances, 0, instanceCount);

        public static ClusterInstanceStreamerCPU.Feedback AddNativeArrayInstanceBatch(in NativeArray<ClusterInstance> instances)
            => ClusterInstanceStreamer.AddNativeArrayInstanceBatch(ref instanceStreamer, in instances, 0, (uint)instances.Length);
        
        public static ClusterInstanceStreamerCPU.Feedback AddInstanceArrayBatch(in ClusterInstance[] instances)
            => ClusterInstanceStreamer.AddArrayInstanceBatch(ref instanceStreamer, in instances, 0, (uint)instances.Length);
        
        public static ClusterInstanceStreamerCPU.Feedback AddGraphicsBufferInstanceBatch(in ClusterInstanceStreamer.GPUBatchDescription desc, uint instanceCount)
            => ClusterInstanceStreamer.AddGraphicsBufferInstanceBatch(ref instanceStreamer, in desc, instanceCount);
        
        public static void RemoveInstanceBatch(in ClusterInstanceStreamerCPU.BatchHandle handle)
            => ClusterInstanceStreamer.RemoveInstanceBatch(ref instanceStreamer, handle);
        
        public static void SetLayerMaskToBatch(in ClusterInstanceStreamerCPU.BatchHandle handle, uint layerMask)
        {
            ClusterInstanceStreamerCPU.ComputeBatch(ref instanceStreamer.system, in handle,out var firstInstance, out var instanceCount);
            ClusterInstanceUpdate.UpdateLayerMask(ref instanceUpdate, handle.index ,firstInstance, instanceCount, layerMask, true);
        }
        
        public static void UnsetLayerMaskToBatch(in ClusterInstanceStreamerCPU.BatchHandle handle, uint layerMask)
        {
            ClusterInstanceStreamerCPU.ComputeBatch(ref instanceStreamer.system, in handle,out var firstInstance, out var instanceCount);
            ClusterInstanceUpdate.UpdateLayerMask(ref instanceUpdate, handle.index, firstInstance, instanceCount, layerMask, false);
        }
        
        public static void UpdateInstanceTransform(ClusterInstanceStreamerCPU.BatchHandle handle, uint indexInBatch, Matrix4x4 transform)
        {
            ClusterInstanceStreamerCPU.ComputeBatch(ref instanceStreamer.system, handle, out var firstInstance, out var instanceCount);
            ClusterInstanceUpdate.AddTransformToUpdate(ref instanceUpdate, transform, firstInstance+indexInBatch);
        }
        
        public static void UpdateInstances(CommandBuffer cmdBuffer)
        {
            ClusterInstanceUpdate.Execute(
                ref instanceUpdate, 
                cmdBuffer, 
                ClusterInstanceStreamerCPU.GetUnityVideoBuffer(instanceStreamer.system));
        }
        
        public static void OnClusterQualityChanged(ClusterInstancingQuality.Settings newSettings)
        {
            if(newSettings.enableShadows)
            {
                EnableShadows();
            }
            else
            {
                DisableShadows();
            }
        }
        
        public static unsafe void OnTextureQualityChanged(
            ClusterInstancingTextureQuality.Settings newSettings,
            ClusterInstancingSetting settings,
            ClusterSerializedData data,
            ClusterSerializedDataDescription dataDesc)
        {
            ClusterMaterialStreamer.Dispose(ref materialStreamer);
            ClusterTextureStreamer.Dispose(ref textureStreamer);
            
            var textureSettings = new Drasario.Graphics.StreamingVirtualTextures.StreamingVirtualTextureSettings()
            {
                clearBufferShader = settings.clearBufferShader,
                feedbackResolutionFactor = newSettings.svtFeedbackResolutionFactor,
                maxFeedbackPerFrame = newSettings.svtMaxFeedbackPerFrame,
                maxConcurrentUploadCount = newSettings.svtMaxConcurrentUploadCount,
                maxCopyPerFrame = newSettings.svtMaxCopyPerFrame,
                frameCountThreshold = newSettings.svtFrameCountThreshold,
                uploadMemorySize = newSettings.svtUploadMemorySize,
                radixSortShader = settings.radixSortShader,
                resolveFeedbackShader = settings.svtResolveFeedbackShader
            };
            
            var streamTextureSettings = new StreamingTextureArraySettings
            {
                anisoLevel = settings.anisoLevel
            };
            
            textureStreamer = ClusterTextureStreamer.Create(
                newSettings.layout,
                in textureSettings,
                in streamTextureSettings,
                data.textures,
                dataDesc.textureCount,
                data.shaders,
                dataDesc.shaderCount,
                data.materials,
                dataDesc.materialCount,
                data.materialProperties,
                data.materialPropertiesData,
                dataDesc.materialPropertyDataSize);
            
            materialStreamer = ClusterMaterialStreamer.Create(
                in textureStreamer,
                data.shaders,
                dataDesc.shaderCount,
                data.materials,
                data.materialProperties,
                data.materialPropertiesData,
                dataDesc.materialPropertyDataSize);
            
            ApplyTextureToMaterials();
        }
        
        private static unsafe void ApplyTextureToMaterials()
        {
            var shaderArgTable = GraphicsUnsafeHash<Hash128, int>.Create((uint)component.shaders.Length, (uint)component.shaders.Length, Allocator.Temp);
            
            for (int i = 0; i < component.shaders.Length; i++)
            {
                ClusterTextureStreamer.ApplyToMaterial(in textureStreamer, component.shaders[i].material, i);

                var shaderName = Hash128.Compute(component.shaders[i].material.shader.name);

                int* shaderIndex;
                GraphicsUnsafeHash<Hash128, int>.AddUniqueElement(ref shaderArgTable, &shaderName, out shaderIndex);
                *shaderIndex = i;
            }

            for (int i = 0; i < component.visibilityShaders.Length; i++)
            {
                var shaderName = Hash128.Compute(component.visibilityShaders[i].material.shader.name);

                int* visibilityShaderTableIndex;
                if(GraphicsUnsafeHash<Hash128, int>.TryGetUniqueElement(in shaderArgTable, &shaderName, out visibilityShaderTableIndex))
                {
                    ClusterTextureStreamer.ApplyToMaterial(in textureStreamer, component.visibilityShaders[i].material, *visibilityShaderTableIndex);
                }
            }
            
            GraphicsUnsafeHash<Hash128, int>.Dispose(ref shaderArgTable);
        }
        
        private static unsafe void EnableShadows()
        {
            if (shadowRendererHandle.index != AdditionalShadowRendererHandle.Invalid.index)
            {
                IDrasarioLogger.LogWarning<GraphicsLogTag>(nameof(ClusterInstancing), "Trying to register cluster shadow renderer twice !");
                return;
            }

            shadowRendererHandle = ShadowUtility.AddShadowRenderer(new AdditionalShadowRenderer()
            {
                prepareShadows = &PrepareShadow,
                drawShadows = &DrawShadow,
            });
        }
        
        private static void DisableShadows()
        {
            if (shadowRendererHandle.index != AdditionalShadowRendererHandle.Invalid.index)
            {
                ShadowUtility.RemoveShadowRenderer(shadowRendererHandle);
                shadowRendererHandle = AdditionalShadowRendererHandle.Invalid;
            }
        }
        
        private static void RegisterCullingResult(ClusterCullingResultsUniqueID uniqueID)
        {
            // Find if already registered this frame.
            for (int i = 0; i < _cullingResultsPool.Length; ++i)
            {
                ref var pool = ref _cullingResultsPool[i];
                if (ClusterCullingResultsUniqueID.AreEquals(pool.uniqueID, uniqueID))
                {
                    if (pool.lastFrameUsed != Time.renderedFrameCount)
                    {
                        pool.countThisFrame = 0;
                    }

                    pool.lastFrameUsed = Time.renderedFrameCount;
                    return;
                }
            }

            // Find first free entry
            for (int i = 0; i < _cullingResultsPool.Length; ++i)
            {
                if (!ClusterCullingResults.IsValid(_cullingResults[i]))
                {
                    _cullingResults[i] = ClusterCullingResults.Create(in component, in _indirectDrawArgs);
                    ref var pool = ref _cullingResultsPool[i];
                    pool.lastFrameUsed = Time.renderedFrameCount;
                    pool.uniqueID = uniqueID;
                    pool.countThisFrame = 0;
                    return;
                }
            }
        }   
        
        private static int2 GetCullingResultIndex(ClusterCullingResultsUniqueID uniqueID)
        {
            // Find if already registered this frame, take it.
            for (int i = 0; i < _cullingResultsPool.Length; ++i)
            {
                ref var pool = ref _cullingResultsPool[i];
                if (ClusterCullingResultsUniqueID.AreEquals(pool.uniqueID, uniqueID))
                {
                    return new int2(i, (int)(pool.countThisFrame++));
                }
            }

            // Find first free entry
            for (int i = 0; i < _cullingResultsPool.Length; ++i)
            {
                ref var pool = ref _cullingResultsPool[i];
                if (pool.lastFrameUsed != Time.renderedFrameCount)
                {
                    ClusterCullingResults.Dispose(ref _cullingResults[i]);
                    _cullingResults[i] = ClusterCullingResults.Create(in component, in _indirectDrawArgs);
                    pool.lastFrameUsed = Time.renderedFrameCount;
                    pool.uniqueID = uniqueID;
                    pool.countThisFrame = 0;
                    return new int2(i, (int)(pool.countThisFrame++));
                }
            }

            return new int2(-1);
        }   
        
        public static void PrepareCull(ClusterCullingResultsUniqueID uniqueID)
        {
            if (!ClusterComponent.IsValid(in component))
            {
                return;
            }
            RegisterCullingResult(uniqueID);
        }
        
        public static int Cull(CommandBuffer cmdBuffer, ClusterCullingResultsUniqueID uniqueID, ClusterCullingResults.CameraParameters camera, ClusterRenderingFlags renderingFlags, bool useVisibilityShaders, ComputeShader debugComputeShader = null)
        {
            if (!ClusterComponent.IsValid(in component))
            {
                return -1;
            }
            
            int i = GetCullingResultIndex(uniqueID).x;
            if (i != -1 )
            {
                 var instanceParam = new ClusterPopulateCompute.InstanceParams()
                {
                    instanceCountType = ClusterPopulateCompute.InstanceCountType.Uint,
                    instanceCount = instanceStreamer.system.instanceCount,
                    instanceCountBuffer = null,
                    instanceBuffer = ClusterInstanceStreamerCPU.GetUnityVideoBuffer(instanceStreamer.system)
                };

                ClusterCullingResults.Execute(ref _cullingResults[i], in _populateCompute, in instanceParam, in component, in meshStreamer, in camera, renderingFlags, useVisibilityShaders, cmdBuffer);
            }
            else
            {
                IDrasarioLogger.LogError<GraphicsLogTag>("ClusterComponentRenderer", "Too much culling requests.");
            }

            return i;
        }
        
        public static void Draw(CommandBuffer cmdBuffer, int cullResultIndex, ClusterShaderTagId shaderTagId, ClusterRenderingFlags renderingFlags, ClusterSortedMode sortedMode)
            => Draw(cmdBuffer, cullResultIndex, shaderTagId, renderingFlags, sortedMode, ClusterInstancingDepthState.Default);

        public static void Draw(CommandBuffer cmdBuffer, int cullResultIndex, ClusterShaderTagId shaderTagId, ClusterRenderingFlags renderingFlags, ClusterSortedMode sortedMode, ClusterInstancingDepthState depthState)
        {
            if (!ClusterComponent.IsValid(in component) || cullResultIndex == -1)
            {
                return;
            }
            
            _materialPropertyBlock.Clear();

            ClusterDrawMeshInstancedIndirect.Execute(in _cullingResults[cullResultIndex], in component, ClusterInstanceStreamerCPU.GetUnityVideoBuffer(instanceStreamer.system), shaderTagId, ref sortTransparency, renderingFlags, sortedMode, depthState, _materialPropertyBlock, cmdBuffer);
        }

        public static void PrepareShadow(CommandBuffer cmdbuffer, ShadowRenderParameters shadowParams)
        {
            if (!ClusterComponent.IsValid(in component))
            {
                return;
            }
            
            RegisterCullingResult(ShadowCullingID);
        }

        public static void DrawShadow(CommandBuffer cmdBuffer, ShadowRenderParameters shadowParams)
        {
            if (!ClusterComponent.IsValid(in component))
            {
                return;
            }
            
#if UNITY_EDITOR || DEVELOPMENT_BUILD
            if(shadowParams.objectFilter == ShadowObjectsFilter.RenderersOnly)
                return;
#endif

            { // Culling setup.

                for (int i = 0; i < shadowParams.splitData.cullingPlaneCount; ++i)
                {
                    var plane = shadowParams.splitData.GetCullingPlane(i);
                    _customCullingPlanes[i] = plane;
                }

                var cullingParamCustom = new ClusterCullingResults.CameraCullingParameters()
                {
                    planeCount = shadowParams.splitData.cullingPlaneCount,
                    planes = _customCullingPlanes,
                    maxDistanceSqr = float.PositiveInfinity,
                    renderingLayerMask = shadowParams.renderingLayerMask
                };

                var isOrthographic = shadowParams.cullingProjectionType == BatchCullingProjectionType.Orthographic;
                var orthoSize = isOrthographic && shadowParams.projectionMatrix.m11 != 0.0f ? Mathf.Abs(1.0f / shadowParams.projectionMatrix.m11) : 0.0f;

                var cameraParam = new ClusterCullingResults.CameraParameters()
                {
                    viewMatrix = shadowParams.viewMatrix,
                    prevViewMatrix = shadowParams.viewMatrix,
                    projectionMatrix = shadowParams.projectionMatrix,
                    prevProjectionMatrix = shadowParams.projectionMatrix,
                    wsPosition = shadowParams.camera.transform.position,
                    fieldOfView = shadowParams.camera.fieldOfView,
                    nearClipPlane = shadowParams.camera.nearClipPlane,
                    farClipPlane = shadowParams.camera.farClipPlane,
                    culling = cullingParamCustom,
                    occlusion = new ClusterCullingResults.CameraOcclusionParameters() {  },
                    isOrthographic = isOrthographic,
                    orthographicsSize = orthoSize,
                    lodCameraAbsOrthoSize = shadowParams.camera.orthographic ? Mathf.Abs(shadowParams.camera.orthographicSize) : 0.0f
                };
                
                int detailedCullingResultIndex;
                
                if (enableShadowOcclusionCulling && shadowParams.cameraDepth.IsValid && shadowParams.cameraDepth.Descriptor.width > 0 && shadowParams.cameraDepth.Descriptor.height > 0)
                {
                    ClusterGenerateDepthOccluder.BeginExecute(ref generateDepthOccluder, cmdBuffer, ref shadowParams);
                    
                    cameraParam.occlusion.occlusionType = ClusterCullingResults.CameraOcclusionType.Shadow;
                    cameraParam.occlusion.texture = generateDepthOccluder.reprojectedDepthHiZRT.RenderTargetID;
                    cameraParam.occlusion.textureDesc = generateDepthOccluder.reprojectedDepthHiZRT.Descriptor;
                    cameraParam.occlusion.texelSize = generateDepthOccluder.reprojectedDepthHiZRT.DRSTexelSize;

                    cmdBuffer.EnableKeyword(ref ClusterGenerateDepthOccluder.Keywords.DrasarioUseShadowCasterOcclusionCulling);
                    
                    detailedCullingResultIndex = Cull(cmdBuffer,ShadowCullingID, cameraParam, ClusterRenderingFlags.Shadow, true, null);
                    
                    cmdBuffer.DisableKeyword(ref ClusterGenerateDepthOccluder.Keywords.DrasarioUseShadowCasterOcclusionCulling);
                    
                    ClusterGenerateDepthOccluder.EndExecute(ref generateDepthOccluder, cmdBuffer, shadowParams.isLastShadowCascade);
                }
                else
                {
                    detailedCullingResultIndex = Cull(cmdBuffer, ShadowCullingID, cameraParam, ClusterRenderingFlags.Shadow, true, null);
                }
                
                Draw(cmdBuffer, detailedCullingResultIndex, ClusterShadowTagId, ClusterRenderingFlags.Shadow, ClusterSortedMode.None,ClusterInstancingDepthState.Default);
            }
        }
        
        public static void DrawVisibilityFullScreenMesh(CommandBuffer cmdBuffer, int cullResultIndex, in ClusterDrawVisibilityFullScreen.Description desc)
        {
            if (!ClusterComponent.IsValid(in component) || cullResultIndex == -1)
            {
                return;
            }
            
            _materialPropertyBlock.Clear();
            
            ClusterDrawVisibilityFullScreen.Execute(in _cullingResults[cullResultIndex], in component, in textureStreamer, _materialPropertyBlock, cmdBuffer, in desc);
        }
        
        public static ClusterCullingResults GetCullingResults(int cullResultIndex)
        {
            if (_cullingResults != null && cullResultIndex >= 0 && cullResultIndex < _cullingResults.Length)
            {
                return _cullingResults[cullResultIndex];
            }
            return default;
        }

        public static int GetValidCullingResultCount()
        {
            int count = 0;
            if (_cullingResultsPool != null && _cullingResults != null)
            {
                for(int i = 0; i < _cullingResultsPool.Length; ++i)
                {
                    if (ClusterCullingResults.IsValid(_cullingResults[i]))
                    {
                        ++count;
                    }
                }
            }
            return count;
        }
        
        public static int GetFirstValidClusterCullingResultIndex()
        {
            if (_cullingResultsPool != null && _cullingResults != null)
            {
                for (int i = 0; i < _cullingResultsPool.Length; ++i)
                {
                    if (ClusterCullingResults.IsValid(_cullingResults[i]))
                    {
                        return i;
                    }
                }
            }
            return -1;
        }
        
        public static uint GetCullingViewCount(int clusterCullingIndex)
        {
            uint count = 0;
            if (_cullingResultsPool != null && _cullingResults != null && ClusterCullingResults.IsValid(_cullingResults[clusterCullingIndex]))
            {
                count = _cullingResultsPool[clusterCullingIndex].countThisFrame;
            }
            return count;
        }

        public static void Reset()
        {
            DisableShadows();
            
            ClusterComponent.Dispose(ref component);
            ClusterInstancingRaytracing.Dispose(ref raytracing);
            ClusterTextureStreamer.Dispose(ref textureStreamer);
            ClusterMeshStreamer.Dispose(ref meshStreamer);
            ClusterMaterialStreamer.Dispose(ref materialStreamer);

            if (_cullingResults != null)
            {
                for (int i = 0; i < _cullingResults.Length; ++i)
                {
                    ClusterCullingResults.Dispose(ref _cullingResults[i]);
                }
            }
            
            ClusterPopulateCompute.Dispose(ref _populateCompute);
            ClusterInstanceStreamer.Dispose(ref instanceStreamer);
            ClusterInstanceUpdate.Dispose(ref instanceUpdate);
            ClusterInstancingTransparencySorting.Dispose(ref sortTransparency);
            ClusterGenerateDepthOccluder.Dispose(ref generateDepthOccluder);
        }
    }
}

/*
 * Each frame, culls opaque decal-mesh renderers near the camera into an acceleration structure
 * received as input. It also sets decal blend keywords and a depth offset as globals through the
 * command buffer. CreateInternal subscribes to quality changes only when ray tracing is enabled
 * and supported, and caches the quality asset that ExecuteInternal checks. DestroyInternal
 * unsubscribes and clears that cache. Execution falls back to the bypass path when ray tracing is
 * unavailable or the cached quality is missing or disabled.
 */
using Drasario.Common;
using Drasario.Common.Quality;
using Drasario.Graphics.Quality;
using Unity.Burst;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    public class RayTracingCullMeshDecalsAccelerationStructureModule : IGraphicsModule
    {
        public static class Uniforms
        {
            /// <summary>
            /// Written from the quality asset's DepthOffset on every non-bypassed execution.
            /// </summary>
            public static int DepthOffsetProperty = Shader.PropertyToID("_MeshDecalsDepthOffset");
        }

        private class Keywords
        {
            /// <summary>
            /// These three keywords follow the pipeline asset's decal blend settings and are reset
            /// on every execution.
            /// </summary>
            public static readonly GlobalKeyword AffectMetalness = GlobalKeyword.Create("DRASARIO_DEFERRED_DECALS_AFFECT_METALNESS");
            public static readonly GlobalKeyword AffectRougness = GlobalKeyword.Create("DRASARIO_DEFERRED_DECALS_AFFECT_ROUGHNESS");
            public static readonly GlobalKeyword AffectAO = GlobalKeyword.Create("DRASARIO_DEFERRED_DECALS_AFFECT_AO");
        }

        private static readonly string Identifier = "RayTracing/CullMeshDecalsAccelerationStructure";
        private RayTracingCullMeshDecalsAccelerationStructureQuality _quality;

        private RayTracingCullMeshDecalsAccelerationStructureModule() : base(2) { }

        /// <summary>
        /// The order matters: ExecuteInternal reads inputs[0] as the acceleration structure and
        /// inputs[1] as the command buffer.
        /// </summary>
        protected override unsafe void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.AccelerationStructure, true);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
        }

        protected override unsafe void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
        }

        /// <summary>
        /// Always reports created, whether or not the quality subscription was made.
        /// </summary>
        public override bool IsCreated()
        {
            return true;
        }

        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            // If ray tracing is unavailable at creation, no subscription is made and _quality
            // stays null. Every later execution then bypasses.
            if (GraphicsQuality.renderPipelineAsset.IsRayTracingEnabledAndSupported())
            {
                GraphicsQuality.qualityChangedEventHandlers += OnQualityChanged;
                // Called once directly so _quality is set before any quality change event arrives.
                OnQualityChanged();
            }
            return true;
        }

        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            GraphicsQuality.qualityChangedEventHandlers -= OnQualityChanged;
            _quality = null;
        }

        private void OnQualityChanged()
        {
            // ExecuteInternal treats a null result the same as a disabled quality and bypasses.
            _quality = GraphicsQuality.GetQuality<RayTracingCullMeshDecalsAccelerationStructureQuality>();
        }

        protected override bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            // Ray tracing support is checked again on every frame, not just at creation.
            if (!GraphicsQuality.renderPipelineAsset.IsRayTracingEnabledAndSupported() || _quality == null || !_quality.Enabled)
            {
                return ByPassInternal(ref context, in commandBufferDataPool, ref moduleParams, inputs, ref outputs);
            }

            var commandBufferData = GetCommandBuffer(in moduleParams, in inputs[1]);
            var commandBuffer = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, in commandBufferData);
            // A missing command buffer fails the module instead of bypassing it.
            if (commandBuffer == null)
            {
                return false;
            }

            // An invalid input is handled like a null structure: an error is logged and the module
            // fails.
            var accelerationStructure = inputs[0].valid ? GetManagedData<RayTracingAccelerationStructure>(in moduleParams, in inputs[0]) : null;
            if (accelerationStructure == null)
            {
                IDrasarioLogger.LogError<GraphicsLogTag>(GetType().Name, "Ray Tracing Acceleration Structure is null!");
                return false;
            }

            var cullingMask = moduleParams.camera.cullingMask;

            // Cull static instances into the acceleration structure.
            commandBuffer.BeginSample("Cull MeshDecalsRTAS");
            // Accepts only opaque materials on layers the camera renders. With ShadowCastingMode
            // Off=0, On=1, TwoSided=2 and ShadowsOnly=3, the mask is 2|4|8 = 14, so renderers with
            // shadow casting Off are excluded.
            var instanceTest = new RayTracingInstanceCullingTest[]
            {
                new RayTracingInstanceCullingTest
                {
                    allowTransparentMaterials = false,
                    allowOpaqueMaterials = true,
                    allowAlphaTestedMaterials = false,
                    layerMask = cullingMask,
                    shadowCastingModeMask = (1 << (int)ShadowCastingMode.On) | (1 << (int)ShadowCastingMode.TwoSided) | (1 << (int)ShadowCastingMode.ShadowsOnly),
                    instanceMask = 1
                }
            };

            // Only shaders whose RaytracingType tag equals DecalMesh pass.
            var materialTests = new RayTracingInstanceCullingMaterialTest
            {
                requiredShaderTags = new[]
                {
                    new RayTracingInstanceCullingShaderTagConfig
                    {
                        tagId = new ShaderTagId("RaytracingType"),
                        tagValueId = new ShaderTagId("DecalMesh")
                    }
                }
            };

            // The sphere is centred on the SRP camera, and its radius is the smaller of the far
            // clip plane and the quality cap. For example, a far plane of 3000 with a cap of 1000
            // gives radius 1000. The LOD parameters copy the camera's projection so decals choose
            // levels as they do on screen.
            var cullingConfig = new RayTracingInstanceCullingConfig
            {
                flags = RayTracingInstanceCullingFlags.EnableSphereCulling | RayTracingInstanceCullingFlags.IgnoreReflectionProbes,
                sphereCenter = moduleParams.srpCamera.transform.position,
                sphereRadius = Mathf.Min(moduleParams.camera.farClipPlane, _quality.MaxRTASDistance),
                lodParameters = new LODParameters
                {
                    isOrthographic = moduleParams.camera.orthographic,
                    orthoSize = moduleParams.camera.orthographicSize,
                    cameraPosition = moduleParams.srpCamera.transform.position,
                    fieldOfView = moduleParams.camera.fieldOfView,
                    cameraPixelHeight = moduleParams.camera.pixelHeight,
                },

                instanceTests = instanceTest,
                materialTest = materialTests,
                triangleCullingConfig = new RayTracingInstanceTriangleCullingConfig {},
                subMeshFlagsConfig = new RayTracingSubMeshFlagsConfig
                {
                    opaqueMaterials = RayTracingSubMeshFlags.Enabled | RayTracingSubMeshFlags.ClosestHitOnly,
                }
            };

            // Keywords are recorded into the command buffer, so they take effect when the buffer
            // executes, not immediately.
            moduleParams.SetKeyword(Keywords.AffectMetalness, GraphicsQuality.renderPipelineAsset.IsMetalnessDecalBlendAffected(), commandBuffer);
            moduleParams.SetKeyword(Keywords.AffectRougness, GraphicsQuality.renderPipelineAsset.IsRoughnessDecalBlendAffected(), commandBuffer);
            moduleParams.SetKeyword(Keywords.AffectAO, GraphicsQuality.renderPipelineAsset.IsAODecalBlendAffected(), commandBuffer);

            // Clearing first removes whatever the input structure already held, including the
            // previous frame's decals. CullInstances then refills it on the CPU right away,
            // outside the command buffer, and nothing here calls Build.
            accelerationStructure.ClearInstances();
            accelerationStructure.CullInstances(ref cullingConfig);
            // The offset reaches shaders only as a global set through this command buffer.
            commandBuffer.SetGlobalFloat(Uniforms.DepthOffsetProperty, _quality.DepthOffset);

            commandBuffer.EndSample("Cull MeshDecalsRTAS");
            return true;
        }
    }
}

/*
 * Three graph modules share one ray tracing acceleration structure. The create module makes it and
 * publishes it as its only output. The cull module refills its instances from renderers around the
 * camera. The build module records a build of it on the frame's command buffer. The structure
 * travels between modules as graph data, and only the create module disposes it. All three check
 * ray tracing support and the same quality setting on every execute and bypass when either is off;
 * they learn of quality changes through a shared static event that they join in CreateInternal and
 * leave in DestroyInternal.
 */
using Drasario.Common;
using Drasario.Graphics.Quality;
using System;
using Unity.Burst;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    /// <summary>
    /// Builds the structure on the frame's command buffer. Inputs: 0 structure, 1 optional build
    /// flag, 2 command buffer; no outputs.
    /// </summary>
    public class RayTracingBuildAccelerationStructureModule : IGraphicsModule
    {
        private static readonly string Identifier = "RayTracing/BuildAccelerationStructure";
        /// <summary>
        /// Cleared at the start of each execute and set only when a frame reaches the build step,
        /// so it holds this frame's structure or null.
        /// </summary>
        private RayTracingAccelerationStructure _accelerationStructure;
        /// <summary>
        /// Stays null unless ray tracing was supported when CreateInternal ran, since only then is
        /// OnQualityChanged hooked and called.
        /// </summary>
        private RayTracingCullAccelerationStructureQuality _quality;

        /// <summary>
        /// Serialized, so it can be set per module instance; true means every build is centred on
        /// the camera position instead of the world origin.
        /// </summary>
        [SerializeField] private bool _useRelativePos = true;

        /// <summary>
        /// Three inputs, matching GetInputTypesInternal.
        /// </summary>
        private RayTracingBuildAccelerationStructureModule() : base(3) { }

        /// <summary>
        /// The order here fixes the indices ExecuteInternal reads: 0 the structure, 1 the build
        /// flag, 2 the command buffer.
        /// </summary>
        protected override unsafe void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.AccelerationStructure, true);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.Boolean, true);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
        }

        /// <summary>
        /// No outputs; the module's whole effect is the commands it records on the buffer.
        /// </summary>
        protected override unsafe void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
        }

        /// <summary>
        /// Reports created even when the quality hook was skipped, so the module still runs and
        /// bypasses each frame.
        /// </summary>
        public override bool IsCreated()
        {
            return true;
        }

        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            // The quality handler is only hooked when ray tracing is available at creation;
            // otherwise _quality stays null and every frame bypasses.
            if (GraphicsQuality.renderPipelineAsset.IsRayTracingEnabledAndSupported())
            {
                // The handler is added first and then called once, so the current quality is
                // loaded now rather than on the next change event.
                GraphicsQuality.qualityChangedEventHandlers += OnQualityChanged;
                OnQualityChanged();
            }
            return true;
        }

        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            // Runs whether or not CreateInternal subscribed; removing a handler that was never
            // added leaves the delegate unchanged.
            GraphicsQuality.qualityChangedEventHandlers -= OnQualityChanged;
            _quality = null;
        }

        private void OnQualityChanged()
        {
            // Refetched on every change, so the Enabled test in ExecuteInternal sees the latest
            // setting.
            _quality = GraphicsQuality.GetQuality<RayTracingCullAccelerationStructureQuality>();
        }

        protected override bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            // Cleared first so a bypassed or failed frame leaves no structure from an earlier
            // frame.
            _accelerationStructure = null;
            // Support is checked again each frame as well as at creation; if any of the three
            // tests fails, the module bypasses, for example when support is on but the quality has
            // Enabled false.
            if (!GraphicsQuality.renderPipelineAsset.IsRayTracingEnabledAndSupported() || _quality == null || !_quality.Enabled)
            {
                return ByPassInternal(ref context, in commandBufferDataPool, ref moduleParams, inputs, ref outputs);
            }

            // Input 2 names the buffer and the pool supplies it; a missing buffer fails the frame
            // with false instead of bypassing.
            var commandBufferData = GetCommandBuffer(in moduleParams, in inputs[2]);
            var commandBuffer = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, in commandBufferData);
            if (commandBuffer == null)
            {
                return false;
            }

            // An invalid input, such as the create module's bypass output, gives null here, which
            // is logged and fails the frame.
            var accelerationStructure = inputs[0].valid ? GetManagedData<RayTracingAccelerationStructure>(in moduleParams, in inputs[0]) : null;
            if (accelerationStructure == null)
            {
                IDrasarioLogger.LogError<GraphicsLogTag>(GetType().Name, "Ray Tracing Acceleration Structure is null!");
                return false;
            }

            // A missing flag input means build.
            bool doBuild = inputs[1].valid ? GetData<bool>(in moduleParams, in inputs[1]) : true;

            // The profiler sample wraps only the build call, and the same name must be passed to
            // EndSample.
            commandBuffer.BeginSample("Build RTAS");
            // With relative positions on, the build always happens around the camera and the flag
            // is ignored; the flag only gates the world-origin build.
            if (_useRelativePos)
                commandBuffer.BuildRayTracingAccelerationStructure(accelerationStructure, moduleParams.camera.transform.position);
            else if (doBuild)
                commandBuffer.BuildRayTracingAccelerationStructure(accelerationStructure, Vector3.zero);
            commandBuffer.EndSample("Build RTAS");
            // Stored even when relative positions are off and the flag was false, so a non-null
            // value does not prove a build was recorded.
            _accelerationStructure = accelerationStructure;
            return true;
        }
    }

    /// <summary>
    /// Owns the single structure passed on to the cull and build modules; it exists only while ray
    /// tracing is supported and the quality enables it.
    /// </summary>
    public class RayTracingCreateAccelerationStructureModule : IGraphicsModule
    {
        private static readonly string Identifier = "RayTracing/CreateAccelerationStructure";
        /// <summary>
        /// The single structure, created lazily in OnQualityChanged and disposed there or in
        /// DestroyInternal.
        /// </summary>
        private RayTracingAccelerationStructure _accelerationStructure;
        /// <summary>
        /// Refreshed on every quality change; ExecuteInternal reads it to choose between publishing
        /// and bypassing.
        /// </summary>
        private RayTracingCullAccelerationStructureQuality _quality;

        /// <summary>
        /// No inputs and one output.
        /// </summary>
        private RayTracingCreateAccelerationStructureModule() : base(0, 1) { }

        protected override unsafe void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
        }

        protected override unsafe void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
            // The only output, slot 0, which both ExecuteInternal and ByPassInternal fill.
            graphicsDataTypes[count++] = GraphicsDataType.AccelerationStructure;
        }

        /// <summary>
        /// Always true; whether a structure actually exists depends on quality, not on creation.
        /// </summary>
        public override bool IsCreated()
        {
            return true;
        }

        /// <summary>
        /// Unlike the other modules, this one always subscribes, so the structure can be made or
        /// released when quality changes later.
        /// </summary>
        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            GraphicsQuality.qualityChangedEventHandlers += OnQualityChanged;
            // Called once right away, so the structure exists from the first frame if ray tracing
            // is already enabled.
            OnQualityChanged();
            return true;
        }

        private void OnQualityChanged()
        {
            _quality = GraphicsQuality.GetQuality<RayTracingCullAccelerationStructureQuality>();
            // Uses the same three tests as ExecuteInternal, so the structure is made or released
            // whenever the outcome of that check changes at a quality event.
            if (GraphicsQuality.renderPipelineAsset.IsRayTracingEnabledAndSupported() && _quality != null && _quality.Enabled)
            {
                // The structure is made only once and reused across frames; the empty Build leaves
                // it valid before its first cull.
                if (_accelerationStructure == null)
                {
                    // Manual mode means instances are added by code, here through CullInstances in
                    // the cull module, rather than taken from the scene; the layer mask
                    // int.MaxValue sets bits 0 to 30.
                    RayTracingAccelerationStructure.Settings settings = new RayTracingAccelerationStructure.Settings(
                        RayTracingAccelerationStructure.ManagementMode.Manual,
                        RayTracingAccelerationStructure.RayTracingModeMask.Everything, int.MaxValue);
                    _accelerationStructure = new RayTracingAccelerationStructure(settings);
                    _accelerationStructure.Build();
                }
            }
            else
            {
                // Disabling ray tracing quality disposes the structure so its GPU memory is
                // released.
                if (_accelerationStructure != null)
                {
                    // Nulling after Dispose lets a later re-enable pass the null test and build a
                    // fresh structure.
                    _accelerationStructure.Dispose();
                    _accelerationStructure = null;
                }
            }
        }

        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            // The structure is disposed before unsubscribing; both steps are needed, or a later
            // quality change could rebuild a structure after destruction.
            if (_accelerationStructure != null)
            {
                _accelerationStructure.Dispose();
                _accelerationStructure = null;
            }
            GraphicsQuality.qualityChangedEventHandlers -= OnQualityChanged;
            // Clearing the quality makes any later execute bypass.
            _quality = null;
        }

        protected override bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            // Checked per frame even though OnQualityChanged also gates creation, since support
            // may differ from what it was at the last quality event.
            if (!GraphicsQuality.renderPipelineAsset.IsRayTracingEnabledAndSupported() || _quality == null || !_quality.Enabled)
            {
                return ByPassInternal(ref context, in commandBufferDataPool, ref moduleParams, inputs, ref outputs);
            }
            // The same instance is published every frame, and the cull and build modules change it
            // in place.
            outputs[0] = CreateData(in moduleParams, _accelerationStructure);
            return true;
        }

        /// <summary>
        /// An invalid output tells later modules to skip, since they test valid before reading.
        /// </summary>
        protected override bool ByPassInternal(ref ScriptableRenderContext context, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            // The slot keeps the AccelerationStructure type, so it still matches the declared
            // output type while carrying no data.
            outputs[0] = new GraphicsData(GraphicsDataType.AccelerationStructure);
            return true;
        }
    }

    /// <summary>
    /// Refills the given structure each frame with renderers near the camera. Inputs: 0 structure,
    /// 1 command buffer.
    /// </summary>
    public class RayTracingCullAccelerationStructureModule : IGraphicsModule
    {
        private static readonly string Identifier = "RayTracing/CullAccelerationStructure";
        /// <summary>
        /// Set only when ray tracing was supported at creation; it supplies the Enabled flag and
        /// MaxRTASDistance.
        /// </summary>
        private RayTracingCullAccelerationStructureQuality _quality;

        /// <summary>
        /// Two inputs, matching GetInputTypesInternal.
        /// </summary>
        private RayTracingCullAccelerationStructureModule() : base(2) { }

        /// <summary>
        /// Unlike the build module, the command buffer is input 1 here, so the indices in
        /// ExecuteInternal differ between the two modules.
        /// </summary>
        protected override unsafe void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.AccelerationStructure, true);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
        }

        protected override unsafe void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
        }

        public override bool IsCreated()
        {
            return true;
        }

        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            // The hook is skipped when ray tracing is unavailable at creation, which leaves
            // _quality null so every frame bypasses.
            if (GraphicsQuality.renderPipelineAsset.IsRayTracingEnabledAndSupported())
            {
                GraphicsQuality.qualityChangedEventHandlers += OnQualityChanged;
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
            _quality = GraphicsQuality.GetQuality<RayTracingCullAccelerationStructureQuality>();
        }

        protected override bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            // Rechecked every frame, so a quality change takes effect on the next execute without
            // recreating the module.
            if (!GraphicsQuality.renderPipelineAsset.IsRayTracingEnabledAndSupported() || _quality == null || !_quality.Enabled)
            {
                return ByPassInternal(ref context, in commandBufferDataPool, ref moduleParams, inputs, ref outputs);
            }

            // A missing buffer returns false, and the structure is left as the previous frame
            // filled it, since ClearInstances has not run yet.
            var commandBufferData = GetCommandBuffer(in moduleParams, in inputs[1]);
            var commandBuffer = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, in commandBufferData);
            if (commandBuffer == null)
            {
                return false;
            }

            // An invalid input, as from the create module's bypass, gives null and fails the frame
            // with an error.
            var accelerationStructure = inputs[0].valid ? GetManagedData<RayTracingAccelerationStructure>(in moduleParams, in inputs[0]) : null;
            if (accelerationStructure == null)
            {
                IDrasarioLogger.LogError<GraphicsLogTag>(GetType().Name, "Ray Tracing Acceleration Structure is null!");
                return false;
            }

            // The camera's culling mask is the layer mask for both instance tests, so only layers
            // this camera renders enter the structure.
            var cullingMask = moduleParams.camera.cullingMask;

            // Cull static instances into the acceleration structure.
            commandBuffer.BeginSample("Cull RTAS");
            // Mask 1 takes shadow-casting geometry of any kind; mask 2 also takes shadows-only
            // casters but no transparents, so shaders can trace either set by instance mask.
            var instanceTest = new RayTracingInstanceCullingTest[]
            {
                new RayTracingInstanceCullingTest
                {
                    // The first test takes shadow casters of any material type but leaves out
                    // renderers whose shadows are Off or ShadowsOnly; the second takes ShadowsOnly
                    // casters too but refuses transparents.
                    allowTransparentMaterials = true,
                    allowOpaqueMaterials = true,
                    allowAlphaTestedMaterials = true,
                    layerMask = cullingMask,
                    shadowCastingModeMask = (1 << (int)ShadowCastingMode.On) | (1 << (int)ShadowCastingMode.TwoSided),
                    instanceMask = 1
                },
                new RayTracingInstanceCullingTest
                {
                    allowTransparentMaterials = false,
                    allowOpaqueMaterials = true,
                    allowAlphaTestedMaterials = true,
                    layerMask = cullingMask,
                    shadowCastingModeMask = (1 << (int)ShadowCastingMode.On) | (1 << (int)ShadowCastingMode.TwoSided) | (1 << (int)ShadowCastingMode.ShadowsOnly),
                    instanceMask = 2
                }
            };

            // Instances whose material has a DeferredDecal pass are denied, which keeps decal
            // projectors out of the structure.
            var materialTests = new RayTracingInstanceCullingMaterialTest
            {
                deniedShaderPasses = new[] { "DeferredDecal" },
            };

            // Radius is the smaller of the far plane and the quality limit, e.g. far 5000 and
            // limit 1000 gives 1000.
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
                    fieldOfView = moduleParams.camera.fieldOfView / (1f + QualitySettings.lodBias),
                    cameraPixelHeight = moduleParams.camera.pixelHeight,
                },

                instanceTests = instanceTest,
                materialTest = materialTests,
                triangleCullingConfig = new RayTracingInstanceTriangleCullingConfig
                {
                    optionalDoubleSidedShaderKeywords = new[] { "TWO_SIDED" }
                },
                alphaTestedMaterialConfig = new RayTracingInstanceMaterialConfig
                {
                    renderQueueLowerBound = (int)RenderQueue.AlphaTest - 50,
                    renderQueueUpperBound = (int)RenderQueue.AlphaTest + 49,
                },
                transparentMaterialConfig = new RayTracingInstanceMaterialConfig
                {
                    renderQueueLowerBound = (int)RenderQueue.GeometryLast + 1,
                    renderQueueUpperBound = (int)RenderQueue.Transparent + 999,
                },
                subMeshFlagsConfig = new RayTracingSubMeshFlagsConfig
                {
                    opaqueMaterials = RayTracingSubMeshFlags.Enabled | RayTracingSubMeshFlags.ClosestHitOnly,
                    alphaTestedMaterials = RayTracingSubMeshFlags.Enabled | RayTracingSubMeshFlags.ClosestHitOnly,
                    transparentMaterials = RayTracingSubMeshFlags.Enabled | RayTracingSubMeshFlags.ClosestHitOnly
                }
            };
            // Clear before culling so only this frame's instances remain.
            accelerationStructure.ClearInstances();
            // The LOD field of view is divided by 1 + lodBias, for example 60 / (1 + 1) = 30, so
            // objects look larger and finer LODs are chosen. The alpha-tested queue range is 2400
            // to 2499 (AlphaTest 2450), and the transparent range is 2501 to 3999 (GeometryLast
            // 2500 + 1 up to Transparent 3000 + 999). The results CullInstances returns are not
            // used.
            accelerationStructure.CullInstances(ref cullingConfig);

            // Ends the sample begun with the same name before the instance tests were built.
            commandBuffer.EndSample("Cull RTAS");
            // Success is reported without checking how many instances the cull added.
            return true;
        }
    }
}

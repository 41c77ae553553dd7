/*
 * Culls cluster instances into ray tracing acceleration structures around the rendering camera's
 * position. It uses the module's distance band, axis mask and decal shader, then turns the x and y
 * of the result into two boolean outputs. It runs only when cluster instancing is valid, ray
 * tracing is enabled and supported, and the ray tracing cull quality exists and is enabled;
 * otherwise it bypasses with empty boolean outputs. The quality is fetched at creation and
 * refreshed through the quality-changed event.
 */
using Drasario.Common;
using Drasario.Graphics.Quality;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics.ClusterInstancing
{
    public class ClusterRaytracingCullAccelerationStructureModule : IGraphicsModule
    {
        private static readonly string Identifier = "Cluster/Raytracing/CullAS";

        private const int INPUT_COUNT = 3;
        private const int OUTPUT_COUNT = 2;

        [SerializeField]
        private Shader _decalShader;

        [SerializeField]
        private float _distanceIn = 50f;

        [SerializeField]
        private float _distanceOut = 100f;

        [SerializeField]
        private Vector3 _supportedAxis = Vector3.one;

        /// <summary>
        /// Stays null until OnQualityChanged runs; a null value makes ExecuteInternal bypass.
        /// </summary>
        private RayTracingCullAccelerationStructureQuality _quality;

        /// <summary>
        /// INPUT_COUNT and OUTPUT_COUNT must match the entries written by GetInputTypesInternal and
        /// GetOutputTypesInternal.
        /// </summary>
        private ClusterRaytracingCullAccelerationStructureModule() : base(INPUT_COUNT, OUTPUT_COUNT)
        {

        }

        public override bool IsCreated()
        {
            return true;
        }

        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            if (GraphicsQuality.renderPipelineAsset.IsRayTracingEnabledAndSupported())
            {
                // The subscription happens only when ray tracing is available at creation;
                // removing a handler that was never added, in DestroyInternal, does nothing.
                GraphicsQuality.qualityChangedEventHandlers += OnQualityChanged;
                // Loads the quality now instead of waiting for the first change event.
                this.OnQualityChanged();
            }

            return true;
        }

        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            GraphicsQuality.qualityChangedEventHandlers -= OnQualityChanged;
            this._quality = null;
        }

        private void OnQualityChanged()
        {
            _quality = GraphicsQuality.GetQuality<RayTracingCullAccelerationStructureQuality>();
        }

        protected override bool ByPassInternal(ref ScriptableRenderContext context, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            // Both outputs become empty boolean data before the base bypass runs.
            outputs[0] = new GraphicsData(GraphicsDataType.Boolean);
            outputs[1] = new GraphicsData(GraphicsDataType.Boolean);
            return base.ByPassInternal(ref context, in commandBufferDataPool, ref moduleParams, inputs, ref outputs);
        }

        protected override bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            if(!ClusterInstancing.IsValid()
                || !GraphicsQuality.renderPipelineAsset.IsRayTracingEnabledAndSupported()
                || this._quality == null || !this._quality.Enabled)
            {
                // The result of the bypass is returned directly, so the caller sees the base
                // bypass's success value.
                return this.ByPassInternal(ref context, in commandBufferDataPool, ref moduleParams, inputs, ref outputs);
            }

            // Input 2 is the command buffer.
            CommandBufferData commandBufferData = GetCommandBuffer(moduleParams, inputs[2]);

            CommandBuffer cmdBuffer = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, commandBufferData);
            if(cmdBuffer == null)
            {
                return false;
            }

            // The main acceleration structure is required; if it is missing or null, the module
            // logs an error and returns false.
            var rtas = inputs[0].valid ? GetManagedData<RayTracingAccelerationStructure>(moduleParams, inputs[0]) : null;
            if(rtas == null)
            {
                IDrasarioLogger.LogError<GraphicsLogTag>(this.GetType().Name, "Ray Tracing Acceleration Structure is null!");
                return false;
            }

            // The decal structure is optional and is passed as null when its input is invalid.
            var decalRTAS = inputs[1].valid ? GetManagedData<RayTracingAccelerationStructure>(moduleParams, inputs[1]) : null;

            cmdBuffer.BeginSample("Cluster Build RTAS");
            // The shared cluster instancing state is passed by reference, so CullAS works on it in
            // place.
            var result = ClusterInstancingRaytracing.CullAS(ref ClusterInstancing.raytracing, rtas, decalRTAS, this._decalShader, moduleParams.camera.transform.position, this._supportedAxis, this._distanceIn, this._distanceOut, ref ClusterInstancing.component, ref ClusterInstancing.instanceStreamer, ref ClusterInstancing.meshStreamer, cmdBuffer);
            cmdBuffer.EndSample("Cluster Build RTAS");

            // Each output is true only when its result component is above zero.
            outputs[0] = CreateData(moduleParams, result.x > 0);
            outputs[1] = CreateData(moduleParams, result.y > 0);

            return true;
        }

        protected override void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            // Input indices: 0 is the main structure, 1 is the decal structure and 2 is the
            // command buffer.
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.AccelerationStructure, true);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.AccelerationStructure, true);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
        }

        protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
            graphicsDataTypes[count++] = GraphicsDataType.Boolean;
            graphicsDataTypes[count++] = GraphicsDataType.Boolean;
        }
    }
}

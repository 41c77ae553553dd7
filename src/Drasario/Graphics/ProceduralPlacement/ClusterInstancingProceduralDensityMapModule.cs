/*
 * Graphics module that, each time it executes for a camera, gives that camera's position and the
 * current procedural placement quality to ClusterInstancingProceduralDensityMapStreamer, which
 * launches, resolves and populates placement requests for nearby density map tiles. It takes one
 * command buffer input and produces no outputs. Creation builds the settings type and the request
 * type from the serialized container ID and subscribes to quality changes, and destruction
 * unsubscribes. When quality changes, the new layer qualities are compared with a snapshot of the
 * first four, and a difference makes the streamer drop and relaunch every request. Execution falls
 * back to the bypass path while quality, container ID, layer buffer, layer quality indices or the
 * registered tile streamer are not ready.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using Drasario.Common;
using Drasario.Graphics.Quality;
using Unity.Collections;
using Drasario.Graphics.ClusterInstancing;
using Unity.Mathematics;

namespace Drasario.Graphics.ProceduralPlacement
{
    public class ClusterInstancingProceduralDensityMapModule : IGraphicsModule
    {
        private static readonly string Identifier = "Cluster/Procedural/DensityMap (Tile)";

        public static class Keywords
        {
            /// <summary>
            /// Enabled on the command buffer only on the path that processes requests.
            /// </summary>
            public static readonly GlobalKeyword DrasarioProceduralEnabled = GlobalKeyword.Create("DRASARIO_PROCEDURAL_ENABLED");
        }

        private IGraphicsSettings.Type _type;
        /// <summary>
        /// Serialized key from which both the settings type and the request type are built; while
        /// it is empty, execution always bypasses.
        /// </summary>
        [SerializeField] private string _containerUniqueID = string.Empty;

        private ClusterInstancingProceduralPlacement.RequestType _requestType;

        private ProceduralPlacementQuality _quality;
        /// <summary>
        /// Snapshot of layers 0 to 3 taken at the last quality change, used only to detect a change
        /// in enabled, maxDistanceRatio or footprintScale.
        /// </summary>
        private ProceduralPlacementQuality.LayerQuality[] _layerQualities;

        /// <summary>
        /// One input, the command buffer to record into, and no outputs, matching
        /// GetInputTypesInternal and GetOutputTypesInternal.
        /// </summary>
        private ClusterInstancingProceduralDensityMapModule() : base(
            inputCount: 1,
            outputCount: 0)
        {
        }

        /// <summary>
        /// Always true: the module has no resources of its own to check.
        /// </summary>
        public override bool IsCreated()
        {
            return true;
        }

        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            _type = IGraphicsSettings.CreateType(_containerUniqueID);
            _requestType = ClusterInstancingProceduralPlacement.CreateRequestType(_containerUniqueID);

            // The first time this is called, it is actually before loading containers. So we need to wait for the first call in execute for them to be properly loaded
            OnQualityChanged();
            // Subscribed after the first direct call, and removed in DestroyInternal, so later
            // quality switches update the snapshot and may restart requests.
            GraphicsQuality.qualityChangedEventHandlers += OnQualityChanged;

            return true;
        }

        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            _type = default;
            _requestType = default;
            GraphicsQuality.qualityChangedEventHandlers -= OnQualityChanged;
            _quality = null;
            _layerQualities = null;
        }

        private static Vector4 GetCullingInfos(float minDistance, float maxDistance)
        {
            return new Vector4(minDistance, maxDistance, 0, 0);
        }

        private void OnQualityChanged()
        {
            _quality = GraphicsQuality.GetQuality<ProceduralPlacementQuality>();

            // If anything changed in the settings, refresh. Might not be 100% fool proof if nothing changed but the flag got invalidated but it's probably ok
            if (_quality != null && _layerQualities != null && _layerQualities.Length != 0)
            {
                // The snapshot's four entries are compared index by index with the new quality's
                // layers; the first mismatch refreshes every loaded tile once and ends the scan.
                // On the first call the snapshot is still null, so nothing is refreshed.
                int count = _layerQualities.Length;
                for (int i = 0; i < count; ++i)
                {
                    if (_layerQualities[i].enabled != _quality.layerQualities[i].enabled
                        || _layerQualities[i].maxDistanceRatio != _quality.layerQualities[i].maxDistanceRatio
                        || _layerQualities[i].footprintScale != _quality.layerQualities[i].footprintScale)
                    {
                        ClusterInstancingProceduralDensityMapStreamer.RefreshRequest();
                        break;
                    }
                }
            }

            if (_quality != null)
            {
                // Entries 0 to 3 of the new quality become the snapshot that the next call
                // compares against.
                _layerQualities = new ProceduralPlacementQuality.LayerQuality[]
                {
                    _quality.layerQualities[0],
                    _quality.layerQualities[1],
                    _quality.layerQualities[2],
                    _quality.layerQualities[3],
                };
            }
        }

        protected override bool ExecuteInternal
        (
            ref ScriptableRenderContext context,
            ref GraphicsCullingParams cullingParams,
            in CommandBufferDataPool commandBufferDataPool,
            ref GraphicsModuleParams moduleParams,
            GraphicsData[] inputs,
            ref GraphicsData[] outputs)
        {
            // Commands are recorded into the buffer given by input 0; without it neither execution
            // nor bypass can go on, and false is returned.
            var inputCommandBufferType = GetCommandBuffer(moduleParams, inputs[0]);
            var commandBuffer = CommandBufferDataPool.GetCommandBuffer(commandBufferDataPool, inputCommandBufferType);
            if (commandBuffer == null)
            {
                return false;
            }

            // Wait for serialization and the professionalization resource manager
            if (_quality == null || string.IsNullOrEmpty(_containerUniqueID) || ClusterInstancingProceduralPlacement.populate.layerBuffer == null)
            {
                return ByPassInternal(ref context, commandBufferDataPool, ref moduleParams, inputs, ref outputs);
            }

            // Each placement layer's QualityIndex is checked against the quality's layer array,
            // because ProcessRequests indexes that array with it without a check; a single bad
            // index skips the whole module for this execution.
            var layerCount = ClusterInstancingProceduralPlacement.populate.layerBuffer.count;
            var invalidLayerQualityIndex = false;
            for (int i = 0; i < layerCount; i++)
            {
                // Verify if layer quality is properly filled
                int qualityIndex = ClusterInstancingProceduralPlacement.layerParams[i].QualityIndex;
                if (qualityIndex < 0 || qualityIndex >= _quality.layerQualities.Length)
                {
                    invalidLayerQualityIndex = true;
                    break;
                }
            }
            if (invalidLayerQualityIndex)
            {
                IDrasarioLogger.LogError<GraphicsLogTag>(nameof(ClusterInstancingProceduralDensityMapModule), "Invalid clutter layer quality, skipping clutters");
                return ByPassInternal(ref context, commandBufferDataPool, ref moduleParams, inputs, ref outputs);
            }

            // The tile streamer is looked up by the type built from the container ID; if none is
            // registered yet, the module bypasses.
            var clusterInstancingModule = GraphicsSettingsContainer.Get<ClusterInstancingProceduralDensityMapStreamer.ITileStreamer>(_type);
            if (clusterInstancingModule == null)
            {
                return ByPassInternal(ref context, commandBufferDataPool, ref moduleParams, inputs, ref outputs);
            }

            // Set the keyword on the command buffer
            moduleParams.EnableKeyword(Keywords.DrasarioProceduralEnabled, commandBuffer);

            // Process requests
            float3 cameraPosition = moduleParams.camera.transform.position;
            // The camera instance ID identifies this camera in each tile layer's reference slots,
            // so several cameras can keep the same request alive.
            var callback = clusterInstancingModule.GetCallback();
            ClusterInstancingProceduralDensityMapStreamer.ProcessRequests(commandBuffer,
                in cameraPosition,
                in callback,
                clusterInstancingModule,
                in _requestType,
                (uint)layerCount,
                moduleParams.camera.GetInstanceID(),
                _quality.layerQualities);

            return true;
        }

        /// <summary>
        /// Bypass still needs the command buffer and returns false without it before handing over
        /// to the base implementation.
        /// </summary>
        protected override bool ByPassInternal
        (
            ref ScriptableRenderContext context,
            in CommandBufferDataPool commandBufferDataPool,
            ref GraphicsModuleParams moduleParams,
            GraphicsData[] inputs,
            ref GraphicsData[] outputs
        )
        {
            var inputCommandBufferType = GetCommandBuffer(moduleParams, inputs[0]);
            var commandBuffer = CommandBufferDataPool.GetCommandBuffer(commandBufferDataPool, inputCommandBufferType);

            if (commandBuffer == null)
            {
                return false;
            }

            return base.ByPassInternal(ref context, commandBufferDataPool, ref moduleParams, inputs, ref outputs);
        }

        protected override void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            // Declares the single command buffer input.
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
        }

        /// <summary>
        /// Declares nothing, matching the output count of 0.
        /// </summary>
        protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
        }
    }
}

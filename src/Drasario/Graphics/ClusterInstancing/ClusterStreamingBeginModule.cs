/*
 * At the start of cluster streaming for each camera, this module advances mesh streaming, updates
 * cluster instances and registers a streaming virtual texture view sized to the final render
 * resolution. Creation makes the profile marker, subscribes to quality changes and caches the
 * resolution-scaling and anti-aliasing quality. Destruction unsubscribes and drops that cache. Its
 * one input is the command buffer that receives all of this work.
 */
using Drasario.Common;
using Drasario.Graphics.AntiAliasing;
using Drasario.Graphics.Quality;
using Drasario.Graphics.StreamingVirtualTextures;
using UnityEngine;
using UnityEngine.Rendering;
namespace Drasario.Graphics.ClusterInstancing
{
    public partial class ClusterStreamingBeginModule : IGraphicsModule
    {
        private static readonly string Identifier = "Cluster/Streaming/Begin";

        private const int INPUT_COUNT = 1;

        public static class Keywords
        {
            public static readonly GlobalKeyword UseSVT = GlobalKeyword.Create("DRASARIO_USE_SVT");
        }

        private DrasarioSRPProfileMarker _marker;

        /// <summary>
        /// Cached by OnQualityChanged so each execute can size the view without looking the quality
        /// up again; null after destruction.
        /// </summary>
        ResolutionScalingQuality _resolutionScaling;
        AntiAliasingQuality _antiAliasingQuality;


        private ClusterStreamingBeginModule()
            : base(inputCount: INPUT_COUNT, outputCount: 0)
        {
        }

        public override bool IsCreated()
        {
            return DrasarioSRPProfileMarker.IsValid(_marker);
        }

        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            DrasarioSRPProfileMarker.Create(ref _marker, ClusterInstancingDebugger.MarkerStreamingName);
            GraphicsQuality.qualityChangedEventHandlers += OnQualityChanged;
            // Called once directly so the cached quality objects are filled before the first
            // execute instead of waiting for a change event.
            OnQualityChanged();
            return true;
        }
        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            DrasarioSRPProfileMarker.Destroy(ref _marker);
            // Unsubscribing here keeps a destroyed module from refilling the cache it clears on
            // the next two lines.
            GraphicsQuality.qualityChangedEventHandlers -= OnQualityChanged;
            _resolutionScaling = null;
            _antiAliasingQuality = null;
        }

        private void OnQualityChanged()
        {
            _resolutionScaling = GraphicsQuality.GetQuality<ResolutionScalingQuality>();
            _antiAliasingQuality = GraphicsQuality.GetQuality<AntiAliasingQuality>();
        }

        protected override bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            CommandBufferData commandBufferData = GetCommandBuffer(in moduleParams, in inputs[0]);
            CommandBuffer     cb                = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, in commandBufferData);
            if (cb == null)
            {
                return false;
            }

            // With cluster instancing unavailable there is nothing to stream, so the module
            // succeeds without recording commands.
            if (ClusterInstancing.IsValid() == false)
            {
                return true;
            }

            bool isEnabled = GraphicsModuleDebugger<ClusterInstancingDebugger>.IsEnabled();

            DrasarioSRPProfileMarker.Begin(ref _marker, cb);

            cb.BeginSample("Begin");
            {
                // The streamer is passed by reference, so its state stored in ClusterInstancing is
                // updated in place before the instances are updated.
                ClusterMeshStreamer.OnStreamingBegin(ref ClusterInstancing.meshStreamer, context, cb);
                ClusterInstancing.UpdateInstances(cb);

                // Final width and height come from the cached anti-aliasing and resolution-scaling
                // quality together with the camera and XR pass; the third output is discarded.
                RenderTextureResolutionHandler.GetResolution(_antiAliasingQuality, _resolutionScaling,
                    true, moduleParams.xrPass, true, 1f, moduleParams.camera, 0, 0,
                    out int finalWidth, out int finalHeight, out _);
                StreamingVirtualTextureRenderParams streamingParams = new()
                {
                   width = finalWidth,
                   height = finalHeight
                };
                // A failed add only logs an error; the sample is still closed and the module still
                // reports success.
                if (!StreamingVirtualTexture.AddView(cb, in streamingParams))
                {
                    IDrasarioLogger.LogError<GraphicsLogTag>(nameof(StreamingVirtualTexture), "Cannot add another view.");
                }
            }

            // Closes the sample opened with the same name, so the two names must stay matched.
            cb.EndSample("Begin");

            DrasarioSRPProfileMarker.End(ref _marker, cb);

            return true;
        }

        protected override void GetInputTypesInternal(ref Unity.Collections.NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
        }

        protected override void GetOutputTypesInternal(ref Unity.Collections.NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
        }
    }
}

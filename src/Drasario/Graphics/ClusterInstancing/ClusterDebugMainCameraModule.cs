/*
 * Renders a depth-only view of the scene's main camera inside another camera's pass. It culls
 * cluster instances against the main camera's frustum and draws them with the depth-prepass tag
 * into a temporary full-resolution depth target. PrepareInternal registers the debug culling slot,
 * and ExecuteInternal then culls and draws with that same ID. When HiZ occlusion is on, the cull
 * reads the previous pyramid stored in the rendering camera's history texture. After drawing, the
 * module builds a new half-resolution pyramid from the depth target into that history. The
 * incoming integer count is passed through whenever the debug cull is skipped.
 */
using Drasario.Common;
using Drasario.Graphics.Quality;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics.ClusterInstancing
{
    public class ClusterDebugMainCameraModule : IGraphicsModule
    {
        private static readonly string Identifier = "Cluster/DebugMainCamera";
        private static readonly string _DefaultDebugComputeShaderName = "ClusterDebugCompute";

        /// <summary>
        /// Pass tag that selects the depth-prepass shader pass when the culled instances are drawn.
        /// </summary>
        private static readonly ClusterShaderTagId DepthShaderTagId = ClusterShaderTagId.Create("DepthPrepass");

        /// <summary>
        /// PrepareInternal and ExecuteInternal must use this same ID, or Cull would write results
        /// into a slot that was never prepared.
        /// </summary>
        private static readonly ClusterCullingResultsUniqueID DebugCullingID = ClusterCullingResultsUniqueID.Create("DebugCullingPass_");

        [SerializeField]
        private ComputeShader _hizComputeShader;

        [SerializeField]
        private ComputeShader _debugComputeShader;

        [SerializeField]
        private bool _useHizOcclusion = true;

        [SerializeField]
        private bool _useVisibility = true;

        /// <summary>
        /// Shader property ID that names the temporary depth target, both when it is allocated and
        /// when it is bound.
        /// </summary>
        private static readonly int DebugMainCameraDepthRT = Shader.PropertyToID("_DebugMainCameraDepthRT");

        /// <summary>
        /// This is a key into the rendering camera's history textures, not a shader property ID; it
        /// must stay identical between the read at the start of the cull and the update after
        /// drawing.
        /// </summary>
        private static readonly int DebugMainCameraHistory = "DebugMainCameraHistoryTex".GetHashCode();

        /// <summary>
        /// Created in CreateInternal even when HiZ occlusion is disabled, because IsCreated
        /// requires it to be valid.
        /// </summary>
        private HiZBuffer _hiZBuffer;

        /// <summary>
        /// A six-entry buffer that is filled in place by ExtractFrustumPlanes on every execute, so
        /// no new array is allocated per frame.
        /// </summary>
        private Plane[] _frustumPlanes;

        private const string DefaultHiZShaderName = "HiZMipPyramidGeneration";

        /// <summary>
        /// Two inputs and one output, matching the descriptions written by GetInputTypesInternal
        /// and GetOutputTypesInternal.
        /// </summary>
        ClusterDebugMainCameraModule() : base(2, 1) { }

        public override bool IsCreated()
        {
            // Stays false until CreateInternal has run and the HiZ compute shader produced a valid
            // buffer.
            return HiZBuffer.IsValid(in _hiZBuffer) && _frustumPlanes != null;
        }

        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            _frustumPlanes = new Plane[6];

            _hiZBuffer = HiZBuffer.Create(_hizComputeShader);

            return true;
        }

        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
        }

        /// <summary>
        /// Returning false when there is no main camera leaves the debug culling slot unprepared
        /// for this frame.
        /// </summary>
        protected override bool PrepareInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, CommandBuffer cmdBuffer, DrasarioSRPCamera camera)
        {
            Camera mainCamera = Camera.main;
            if (mainCamera == null)
            {
                IDrasarioLogger.LogError<GraphicsLogTag>(this.GetType().Name, "Cannot find main camera in scene.");
                return false;
            }

            ClusterInstancing.PrepareCull(DebugCullingID);

            return true;
        }

        protected override bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            // Input 1 is the command buffer; input 0 is the visible count coming from an earlier
            // module.
            CommandBufferData cameraCommandBufferData = GetCommandBuffer(moduleParams, inputs[1]);

            CommandBuffer cmdBuffer = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, cameraCommandBufferData);
            if (cmdBuffer == null)
            {
                return false;
            }

            // The bypass still writes an output of -1, but this path reports false to the caller.
            if (!inputs[0].valid)
            {
                this.ByPassInternal(ref context, in commandBufferDataPool, ref moduleParams, inputs, ref outputs);
                return false;
            }

            int visibleCount = GetData<int>(moduleParams, inputs[0]);

            // -1 in the output marks that cluster instancing was unavailable, so no count exists.
            if (!ClusterInstancing.IsValid())
            {
                outputs[0] = CreateData(moduleParams, -1);
                return true;
            }

            Camera mainCamera = Camera.main;
            if (mainCamera == null)
            {
                // Passes the incoming count through but reports failure.
                outputs[0] = CreateData(moduleParams, visibleCount);
                return false;
            }

            // When the rendering camera is itself the main camera, the debug cull is skipped and
            // the incoming count is forwarded unchanged.
            if (mainCamera == moduleParams.camera)
            {
                outputs[0] = CreateData(moduleParams, visibleCount);
                return true;
            }

            // This assumes the main camera carries an DrasarioSRPCamera; its rendering layer mask
            // feeds the cull below.
            var rendererData = mainCamera.GetComponent<DrasarioSRPCamera>();
            // Everything lets the debug cull and draw cover all cluster categories, with no split
            // between static and dynamic.
            ClusterRenderingFlags cullingLayers = ClusterRenderingFlags.Everything;

            cmdBuffer.BeginSample("Cluster Debug Main Camera");

            // The target matches the main camera's pixel size with 32-bit depth, one sample and no
            // mips, so it can feed the pyramid build directly.
            RenderTextureDescriptor depthRTDesc = new RenderTextureDescriptor(mainCamera.pixelWidth, mainCamera.pixelHeight, RenderTextureFormat.Depth, 32)
            {
                useMipMap = false,
                useDynamicScale = false,
                enableRandomWrite = false,

                bindMS = false,
                msaaSamples = 1,

                sRGB = false
            };

            RenderTextureAllocator.GetTemporaryRT(
                cmdBuffer,
                Identifier,
                DebugMainCameraDepthRT,
                depthRTDesc,
                false,
                FilterMode.Trilinear
            );

            var depthRT = new RenderTargetIdentifier(DebugMainCameraDepthRT);

            // The default value means no occlusion, so the first frame, or any frame without a
            // stored history, culls without HiZ.
            var previousMainCameraOcclusion = new ClusterCullingResults.CameraOcclusionParameters();
            if (_useHizOcclusion)
            {
                // Uses the history of the camera being rendered (moduleParams.srpCamera), not a
                // history of the main camera.
                var historyRT = moduleParams.srpCamera.GetHistoryRenderTexture(DebugMainCameraHistory);
                if (historyRT != null)
                {
                    previousMainCameraOcclusion = new ClusterCullingResults.CameraOcclusionParameters()
                    {
                        occlusionType = ClusterCullingResults.CameraOcclusionType.Depth,
                        texture = new RenderTargetIdentifier(historyRT.previous),
                        textureDesc = historyRT.previous.descriptor,
                        texelSize = historyRT.previousTexelSize,
                    };
                }
            }

            // The planes come from the main camera, so visibility is judged from its viewpoint
            // rather than the rendering camera's.
            GraphicsHelper.ExtractFrustumPlanes(mainCamera, _frustumPlanes);

            // An infinite maximum distance disables distance culling; asuint reinterprets the
            // layer mask bits without converting the value.
            var debugCameraParams = new ClusterCullingResults.CameraCullingParameters()
            {
                planeCount = _frustumPlanes.Length,
                planes = _frustumPlanes,
                 maxDistanceSqr = float.PositiveInfinity,
                 renderingLayerMask = math.asuint(rendererData.RenderingLayerMask),
            };

            var clusterCameraParams = ClusterCullingResults.CameraParameters.Create(rendererData, debugCameraParams, previousMainCameraOcclusion);
            // The returned visible count drives the draw below and becomes this module's output.
            int debugMainCameraCount = ClusterInstancing.Cull(
                cmdBuffer,
                DebugCullingID, clusterCameraParams,
                cullingLayers,
                _useVisibility,
                _debugComputeShader
            );

            cmdBuffer.SetRenderTarget(depthRT);
            // Clears depth to 1 and leaves color untouched; the target holds depth only.
            cmdBuffer.ClearRenderTarget(true, false, Color.black, 1f);
            // Draws from the main camera's view and projection.
            cmdBuffer.SetViewProjectionMatrices(mainCamera.worldToCameraMatrix, mainCamera.projectionMatrix);

            ClusterInstancing.Draw(cmdBuffer, debugMainCameraCount, DepthShaderTagId, cullingLayers, ClusterSortedMode.None);

            GL.GetGPUProjectionMatrix(moduleParams.srpCamera.ProjectionMatrix, true);
            // Restores the rendering camera's matrices so later commands on this buffer draw from
            // that camera again.
            cmdBuffer.SetViewProjectionMatrices(moduleParams.camera.worldToCameraMatrix, moduleParams.camera.projectionMatrix);

            if (_useHizOcclusion)
            {
                // The pyramid is half the depth size with integer division; for example, 1920x1080
                // gives 960x540, and TextureHelper derives the mip count from that size.
                Vector2Int halfRTSize = new Vector2Int(depthRTDesc.width / 2, depthRTDesc.height / 2);
                int mipCount = TextureHelper.GetTextureMipmapsCount(halfRTSize.x, halfRTSize.y);
                // A two-channel half-float format with random write, so the HiZ compute shader can
                // write each mip itself, since automatic mip generation is off.
                RenderTextureDescriptor pyramidRTDesc = new RenderTextureDescriptor(halfRTSize.x, halfRTSize.y)
                {
                    useMipMap = true,
                    autoGenerateMips = false,
                    mipCount = mipCount,

                    enableRandomWrite = true,

                    depthBufferBits = 0,
                    colorFormat = RenderTextureFormat.RGHalf,
                    volumeDepth = 1,
                    msaaSamples = 1,
                    dimension = TextureDimension.Tex2D,
                    stencilFormat = UnityEngine.Experimental.Rendering.GraphicsFormat.None,
                    shadowSamplingMode = ShadowSamplingMode.None
                };

                // The new pyramid is written into current, while the cull above read previous from
                // the same history key.
                var pyramidRT = moduleParams.srpCamera.UpdateHistoryTexture(DebugMainCameraHistory, pyramidRTDesc);

                var depthRTData = new RenderTextureData(DebugMainCameraDepthRT, depthRTDesc, false);
                HiZBuffer.GenerateMipPyramid(
                    in _hiZBuffer,
                    cmdBuffer, depthRTData, pyramidRT.current
                );
            }

            cmdBuffer.EndSample("Cluster Debug Main Camera");

            // Outputs the debug main-camera count, replacing the incoming count.
            outputs[0] = CreateData(moduleParams, debugMainCameraCount);

            return true;
        }

        protected override bool ByPassInternal(ref ScriptableRenderContext context, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            // -1 is used unless input 0 is valid and holds a signed integer.
            int count = -1;
            if (inputs[0].valid && inputs[0].type == GraphicsDataType.SignedInteger)
            {
                count = GetData<int>(moduleParams, inputs[0]);
            }
            outputs[0] = CreateData(moduleParams, count);
            return true;
        }

        protected override void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            // The order fixes the input indices used in ExecuteInternal: 0 is the count and 1 is
            // the command buffer.
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.SignedInteger, false);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
        }

        protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
            graphicsDataTypes[count++] = GraphicsDataType.SignedInteger;
        }
    }
}

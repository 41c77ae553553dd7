/*
 * Records clustered-instancing draws into a graphics command buffer for one pass, chosen by the
 * serialized render mode. CreateInternal builds the shader tag id and profile marker, and
 * IsCreated reports whether the marker is valid, so creation must come before execution.
 * ExecuteInternal reads five inputs: a culling-results index, a visibility buffer, a
 * classified-shader tile texture with its row count, and the command buffer. From the mode it
 * picks the rendering flags and depth state. It then either draws the visibility buffer with a
 * full-screen mesh or issues a regular cluster draw, bracketed by the profile marker.
 */
using Drasario.Common;
using UnityEngine;
using UnityEngine.Rendering;
namespace Drasario.Graphics.ClusterInstancing
{
    public partial class ClusterRenderModule : IGraphicsModule
    {
        private static readonly string Identifier = "Cluster/Render";

        /// <summary>
        /// Selects the pass that ExecuteInternal records; every value except Transparent draws the
        /// opaque cluster sets.
        /// </summary>
        private enum RenderMode
        {
            DepthPrepass = 0,
            MotionVectors,
            Opaque,
            Transparent,
            VisilibityRaster,
            VisibilityFullScreenMesh
        }

        [SerializeField] private string            _shaderTag  = "ForwardBase";
        [SerializeField] private ClusterSortedMode _sortedMode;

        /// <summary>
        /// Picks the draw path, the rendering flags and whether _depthState applies; it also
        /// changes how input 1 is described.
        /// </summary>
        [SerializeField] private RenderMode                     _renderMode = RenderMode.Opaque;
        /// <summary>
        /// Honoured only in the Opaque, Transparent and MotionVectors modes; other regular draws
        /// use the default depth state.
        /// </summary>
        [SerializeField] private ClusterInstancingDepthState    _depthState = ClusterInstancingDepthState.Default;
        /// <summary>
        /// Built from _shaderTag in CreateInternal, so it is unset until the module has been
        /// created.
        /// </summary>
        private                  ClusterShaderTagId             _shaderTagId;
        private                  DrasarioSRPProfileMarker           _marker;

        private ClusterRenderModule()
            : base(inputCount: 5, outputCount: 0)
        {
        }

        /// <summary>
        /// The order written here fixes the inputs array indices that ExecuteInternal reads: 0
        /// culling index, 1 visibility buffer, 2 tile texture, 3 tile row count, 4 command buffer.
        /// </summary>
        protected override void GetInputTypesInternal(ref Unity.Collections.NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.SignedInteger);
            // The flag is false only in VisibilityFullScreenMesh mode, the single mode that reads
            // this visibility buffer.
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, _renderMode != RenderMode.VisibilityFullScreenMesh);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.SignedInteger, true);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
        }

        protected override void GetOutputTypesInternal(ref Unity.Collections.NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
        }

        public override bool IsCreated()
        {
            return DrasarioSRPProfileMarker.IsValid(_marker);
        }

        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            _shaderTagId = ClusterShaderTagId.Create(_shaderTag);
            DrasarioSRPProfileMarker.Create(ref _marker, ClusterInstancingDebugger.MarkerRenderName);
            return true;
        }

        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            DrasarioSRPProfileMarker.Destroy(ref _marker);
        }

        protected override bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            // Without a culling-results input nothing can be drawn, so this is reported as a
            // failure rather than a skip.
            if (inputs[0].valid == false)
            {
                return false;
            }

            CommandBufferData commandBufferData = GetCommandBuffer(in moduleParams, in inputs[4]);
            CommandBuffer     cb                = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, in commandBufferData);
            if (cb == null)
            {
                return false;
            }

            // A camera whose culling or rendering-layer mask is zero would draw nothing, so the
            // pass succeeds without recording any commands.
            if (moduleParams.camera.cullingMask == 0 || moduleParams.srpCamera.RenderingLayerMask == 0)
            {
                return true;
            }

            int cullingResultsIndex = GetData<int>(in moduleParams, in inputs[0]);
            // An index of -1 means no culling results are available for this camera; it is treated
            // as an empty pass, not an error.
            if (cullingResultsIndex == -1)
            {
                return true;
            }

            bool hasVisibilityBuffer = _renderMode == RenderMode.VisibilityFullScreenMesh;
            RenderTextureData visibilityBuffer = default;
            // Only the full-screen visibility mode needs this buffer, and there a missing or
            // invalid texture fails the module.
            if (hasVisibilityBuffer)
            {
                if (inputs[1].valid == false)
                {
                    return false;
                }

                visibilityBuffer = GetData<RenderTextureData>(in moduleParams, in inputs[1]);
                if (visibilityBuffer.IsValid == false)
                {
                    return false;
                }
            }

            RenderTextureData classifiedShadersTile = RenderTextureData.Invalid;
            int               tileRowCount          = 0;
            Vector4           tileTexelSize         = Vector4.zero;
            // Tile data is used only when both the texture and its row count are supplied;
            // otherwise the draw gets an invalid texture, zero rows and a zero texel size.
            if (inputs[2].valid && inputs[3].valid)
            {
                RenderTextureData temp = GetData<RenderTextureData>(in moduleParams, in inputs[2]);
                classifiedShadersTile = temp.IsValid ? temp : classifiedShadersTile;
                tileRowCount          = GetData<int>(in moduleParams, in inputs[3]);

                // Texel size follows the dynamically scaled size of the descriptor rather than its
                // full allocated size.
                Vector2Int drsSize = DynamicResolutionScaler.GetDRSSize(temp.Descriptor);
                tileTexelSize      = TextureHelper.GetTextureTexelSize(drsSize);
            }

            ClusterRenderingFlags flags = ClusterRenderingFlags.None;
            // Transparent selects only the transparent set; the other five modes share the static
            // and dynamic opaque sets.
            switch (_renderMode)
            {
                case RenderMode.DepthPrepass:
                case RenderMode.MotionVectors:
                case RenderMode.Opaque:
                case RenderMode.VisilibityRaster:
                case RenderMode.VisibilityFullScreenMesh:
                    flags = ClusterRenderingFlags.StaticOpaque | ClusterRenderingFlags.DynamicOpaque;
                    break;
                case RenderMode.Transparent:
                    flags = ClusterRenderingFlags.Transparent;
                    break;
            }

            bool isEnabled = GraphicsModuleDebugger<ClusterInstancingDebugger>.IsEnabled();

            // Begin and End wrap both draw paths in the same command buffer, so any early return
            // added between them would leave the sample unbalanced.
            DrasarioSRPProfileMarker.Begin(ref _marker, cb);

            if (_renderMode == RenderMode.VisibilityFullScreenMesh)
            {
                Vector2Int                                   visibilityBufferDRSSize = DynamicResolutionScaler.GetDRSSize(visibilityBuffer.Descriptor);
                ClusterDrawVisibilityFullScreen.Description  drawDescription         = new ClusterDrawVisibilityFullScreen.Description
                {
                    renderingFlags = flags,
                    shaderTagId = _shaderTagId,

                    classifiedShaderTileRowCount = tileRowCount,
                    classifiedShaderTile = classifiedShadersTile,
                    classifiedShaderTileTexelSize = tileTexelSize,

                    visibilityBufferTexelSize = TextureHelper.GetTextureTexelSize(visibilityBufferDRSSize),
                    visibilityBufferTex = visibilityBuffer,
                };

                ClusterInstancing.DrawVisibilityFullScreenMesh(cb, cullingResultsIndex, drawDescription);
            }
            else
            {
                // DepthPrepass and VisilibityRaster reach this branch too, but they are given the
                // default depth state instead of the configured one.
                ClusterInstancingDepthState depthState = _renderMode == RenderMode.Opaque || _renderMode == RenderMode.Transparent || _renderMode == RenderMode.MotionVectors
                    ? _depthState
                    : ClusterInstancingDepthState.Default;
                ClusterInstancing.Draw(cb, cullingResultsIndex, _shaderTagId, flags, _sortedMode, depthState);
            }

            DrasarioSRPProfileMarker.End(ref _marker, cb);

            return true;
        }
    }
}

/*
 * Culls cluster instances against the rendering camera's frustum, an optional squared distance
 * limit and a masked rendering-layer set, and outputs the visible count. When a depth texture and
 * its texel size are both supplied, they are also used for occlusion. The configured Type chooses
 * which cluster categories are culled and is appended to BaseCullingHash. Modules set to All,
 * Static and Dynamic therefore use separate culling slots. PrepareInternal and ExecuteInternal
 * must derive the same ID from the hash and the type.
 */
using Drasario.Common;
using Drasario.Graphics.Quality;
using System.Linq;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics.ClusterInstancing
{
    public class ClusterGenerateModule : IGraphicsModule
    {
        /// <summary>
        /// Base for the culling ID; the module type is appended to it in both PrepareInternal and
        /// ExecuteInternal.
        /// </summary>
        public static readonly Hash128 BaseCullingHash = Hash128.Compute("GenerateRender");

        private static readonly string _DefaultDebugComputeShaderName = "ClusterDebugCompute";

        /// <summary>
        /// Selects the rendering flags passed to Cull; it also separates culling results through
        /// the hash.
        /// </summary>
        public enum Type
        {
            All,
            Static,
            Dynamic
        }

        private static readonly string Identifier = "Cluster/Generate";

        [SerializeField]
        private Type _type = Type.All;

        [SerializeField]
        private ComputeShader _debugComputeShader;

        /// <summary>
        /// Squared before use; the default infinity stays infinite, so there is no limit, and 100
        /// becomes 10000.
        /// </summary>
        [SerializeField]
        private float _maxCullingDistance = float.PositiveInfinity;

        [SerializeField]
        private bool _useVisibility = true;

        /// <summary>
        /// int.MaxValue reinterpreted with asuint is 0x7FFFFFFF, so the highest rendering-layer bit
        /// is cleared by default.
        /// </summary>
        [SerializeField]
        private int _allowedRenderingLayers = int.MaxValue;

        private Plane[] _frustumPlanes;

        /// <summary>
        /// Three inputs and one output.
        /// </summary>
        ClusterGenerateModule() : base(3, 1) { }

        protected override void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            // Input indices used in ExecuteInternal: 0 is the occlusion depth texture, 1 is its
            // texel size and 2 is the command buffer.
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.Vector4, true);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
        }

        protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
            graphicsDataTypes[count++] = GraphicsDataType.SignedInteger;
        }

        public override bool IsCreated()
        {
            // Holds no resource that can fail to create, so it always reports true.
            return true;
        }

        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            this._frustumPlanes = new Plane[6];
            return true;
        }

        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {

        }

        protected override bool PrepareInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, CommandBuffer cmdBuffer, DrasarioSRPCamera srpCamera)
        {
            Hash128 hash = BaseCullingHash;
            // The enum's integer value (All 0, Static 1, Dynamic 2) is mixed into the hash, giving
            // each type its own slot.
            hash.Append((int)this._type);
            ClusterInstancing.PrepareCull(ClusterCullingResultsUniqueID.Create(hash));
            return true;
        }

        protected override bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            CommandBufferData cameraCommandBufferData = GetCommandBuffer(moduleParams, inputs[2]);

            CommandBuffer cmdBuffer = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, cameraCommandBufferData);
            if (cmdBuffer == null)
            {
                return false;
            }

            var occlusionCameraParameters = new ClusterCullingResults.CameraOcclusionParameters();
            // Occlusion needs both inputs; even then, the type falls back to None when the texture
            // data is invalid.
            if (inputs[0].valid && inputs[1].valid)
            {
                RenderTextureData occlusionRT = GetData<RenderTextureData>(moduleParams, inputs[0]);
                Vector4 occlusionTexelSize = GetData<Vector4>(moduleParams, inputs[1]);

                occlusionCameraParameters = new ClusterCullingResults.CameraOcclusionParameters()
                {
                    occlusionType = ((occlusionRT.IsValid) ? ClusterCullingResults.CameraOcclusionType.Depth : ClusterCullingResults.CameraOcclusionType.None),
                    texture = occlusionRT.RenderTargetID,
                    textureDesc = occlusionRT.Descriptor,
                    texelSize = occlusionTexelSize,
                };
            }

            GraphicsHelper.ExtractFrustumPlanes(moduleParams.camera, _frustumPlanes);

            var debugCameraParams = new ClusterCullingResults.CameraCullingParameters()
            {
                planeCount = this._frustumPlanes.Length,
                planes = this._frustumPlanes,
                maxDistanceSqr = this._maxCullingDistance * this._maxCullingDistance,
                renderingLayerMask = math.asuint(moduleParams.srpCamera.RenderingLayerMask) & math.asuint(this._allowedRenderingLayers),
            };

            var clusterCameraParams = ClusterCullingResults.CameraParameters.Create(moduleParams.srpCamera, debugCameraParams, occlusionCameraParameters);
            Hash128 hash = BaseCullingHash;
            hash.Append((int)this._type);
            var cullingId = ClusterCullingResultsUniqueID.Create(hash);

            // The default covers All, and the switch narrows it: Static adds Transparent to static
            // opaque, while Dynamic keeps only dynamic opaque.
            var cullingLayers = ClusterRenderingFlags.StaticOpaque | ClusterRenderingFlags.DynamicOpaque | ClusterRenderingFlags.Transparent;
            switch (this._type)
            {
                case Type.Static:
                    cullingLayers = ClusterRenderingFlags.StaticOpaque | ClusterRenderingFlags.Transparent;
                    break;
                case Type.Dynamic:
                    cullingLayers = ClusterRenderingFlags.DynamicOpaque;
                    break;
            }

            int visibleCount = ClusterInstancing.Cull(cmdBuffer, cullingId, clusterCameraParams, cullingLayers, this._useVisibility, this._debugComputeShader);

            outputs[0] = CreateData(moduleParams, visibleCount);
            return true;
        }

        protected override bool ByPassInternal(ref ScriptableRenderContext context, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            // Writes -1 as the count before deferring to the base bypass.
            outputs[0] = CreateData(moduleParams, -1);
            return base.ByPassInternal(ref context, in commandBufferDataPool, ref moduleParams, inputs, ref outputs);
        }

    }
}

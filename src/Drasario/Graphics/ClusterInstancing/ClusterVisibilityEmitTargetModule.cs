/*
 * Graphics module that draws one full-screen pass writing cluster visibility into a target. It
 * takes an instance data ID, a render texture and a command buffer as inputs, binds the global
 * cluster buffer, the visible clusters from that ID's culling results and the texture, then draws
 * a full-screen mesh with a single shader pass. CreateInternal builds the marker, mesh and
 * material that ExecuteInternal needs, and DestroyInternal releases them.
 */
using Drasario.Common;
using Unity.Collections;
using UnityEngine;

using UnityEngine.Rendering;
using Matrix4x4 = UnityEngine.Matrix4x4;

namespace Drasario.Graphics.ClusterInstancing
{
    public class ClusterVisibilityEmitTargetModule : IGraphicsModule
    {
        #region Constants

        public const string DefaultShaderName = "Hidden/ClusterVisibilityEmitTarget";

        #endregion

        #region Inputs

        [SerializeField] private Shader _shader;

        #endregion

        #region Constructor

        /// <summary>
        /// The base gets 3 and 0, matching the three inputs declared in GetInputTypesInternal and
        /// the empty output list.
        /// </summary>
        private ClusterVisibilityEmitTargetModule() : base(3, 0)
        {
        }

        #endregion
        
        #region Module Interface

        /// <inheritdoc />
        public override bool IsCreated()
        {
            // Material.FindPass returns -1 when the shader has no pass named _passName, so a wrong
            // name leaves the module reported as not created even though CreateInternal returned
            // true.
            return _material != null && _fullScreenMesh != null && _pass != -1 &&
                   DrasarioSRPProfileMarker.IsValid(_marker);
        }

        #endregion

        #region IGraphicsModule

        private static readonly string Identifier = $"Cluster/Visibility/Emit Target";

        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            // Create marker.
            DrasarioSRPProfileMarker.Create(ref _marker, ClusterInstancingDebugger.MarkerVisibilityName);
            
            _fullScreenMesh = GraphicsHelper.GetBlitMesh(true);
            
            // Requires _shader to be assigned; the material is owned here and freed in
            // DestroyInternal.
            _material = new Material(_shader);
            _pass = _material.FindPass(_passName);
            return true;
        }

        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            // Destroy marker.
            DrasarioSRPProfileMarker.Destroy(ref _marker);
            
            _fullScreenMesh = null;
            GraphicsHelper.DisposeMaterial(ref _material);
        }

        protected override bool ExecuteInternal(ref ScriptableRenderContext context,
            ref GraphicsCullingParams cullingParams,
            in CommandBufferDataPool commandBufferDataPool,
            ref GraphicsModuleParams moduleParams,
            GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            // Inputs follow the order in GetInputTypesInternal: 0 is the instance data ID, 1 the
            // render texture, 2 the command buffer.
            var cmdBufferData = GetCommandBuffer(in moduleParams, in inputs[2]);
            var cmdBuffer = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, in cmdBufferData);
            if (cmdBuffer == null)
            {
                return false;
            }

            var instanceDataID = GetData<int>(in moduleParams, in inputs[0]);
            // An ID of -1 means no instance data and counts as success with nothing drawn;
            // returning before the marker begins keeps Begin and End paired.
            if (instanceDataID == -1) return true;

            GraphicsModuleDebugger<ClusterInstancingDebugger>.IsEnabled();
            
            // Profiler marker.
            DrasarioSRPProfileMarker.Begin(ref _marker, cmdBuffer);
            
            var rt = GetData<RenderTextureData>(in moduleParams, in inputs[1]);
            var culling = ClusterInstancing.GetCullingResults(instanceDataID);
            cmdBuffer.BeginSample("Emit Target");
            {
                // ClusterVisibilityEmitTarget
                cmdBuffer.SetGlobalBuffer(Uniforms.ClustersProperty, ClusterInstancing.component.input.clusters);
                // Bound as globals, so these bindings stay set on the command buffer for later
                // commands too.
                cmdBuffer.SetGlobalBuffer(Uniforms.VisibleClustersProperty, culling.output.visibleClusters);
                cmdBuffer.SetGlobalTexture(Uniforms.VisibilityTextureProperty, rt.RenderTargetID);
                // Draws submesh 0 with the pass index found at creation, after all three globals
                // are set.
                cmdBuffer.DrawMesh(_fullScreenMesh, Matrix4x4.identity,
                    _material, 0, _pass);
            }
            // Must match the BeginSample name for the profiler to pair the two.
            cmdBuffer.EndSample("Emit Target");
            
            DrasarioSRPProfileMarker.End(ref _marker, cmdBuffer);
            
            return true;
        }
    
        protected override void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions,
            ref int count)
        {
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.SignedInteger);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer,
                true);
        }

        protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes,
            ref int count)
        {
            
        }

        public static class Uniforms
        {
            /// <summary>
            /// IDs are computed once; the names must match the shader's property names.
            /// </summary>
            public static readonly int ClustersProperty = Shader.PropertyToID("_Clusters");
            public static readonly int VisibleClustersProperty = Shader.PropertyToID("_VisibleClusters");
            public static readonly int VisibilityTextureProperty = Shader.PropertyToID("_VisibilityTex");
        }
        
        #endregion

        #region Fields

        [SerializeField] private string _passName = "MaterialDepth";
        /// <summary>
        /// Stays -1 until CreateInternal finds the pass; IsCreated treats -1 as not created.
        /// </summary>
        private int _pass = -1;
        
        private Material _material = null;
        private Mesh _fullScreenMesh = null;

        #region Profiling

        private DrasarioSRPProfileMarker _marker;
        
        #endregion

        #endregion
    }
}

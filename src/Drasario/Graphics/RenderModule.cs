/*
 * Draws the camera's culled renderers that match a shader pass tag into the command buffer from
 * the module's single input, wrapped in a profiling marker. The serialized render mode chooses the
 * queue range, sorting, per-object data and an optional depth-equal or stencil state. Every mode
 * filters by the camera's culling mask and by its rendering layers intersected with the allowed
 * mask. CreateInternal builds the tag ids and the marker that IsCreated checks, and
 * DestroyInternal releases the marker.
 */
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RendererUtils;

namespace Drasario.Graphics
{
    public class RenderModule : IGraphicsModule
    {
        /// <summary>
        /// This pass tag is used only by the DefaultOpaque and DefaultTransparent modes, in place
        /// of _shaderTag.
        /// </summary>
        private static readonly string DefaultPassName = "SRPDefaultUnlit";
        private static readonly string Identifier = "Draw/Render";

        private enum RenderMode
        {
            DepthPrepass,
            MotionVectors,
            Opaque,
            Transparent,
            DefaultOpaque,
            DefaultTransparent
        }

        /// <summary>
        /// Read only in CreateInternal, so a later change has no effect until the module is created
        /// again.
        /// </summary>
        [SerializeField] private string _shaderTag = "ForwardBase";
        [SerializeField] private RenderMode _renderMode = RenderMode.Opaque;
        /// <summary>
        /// When false, opaque modes use the opaque queue range and transparent modes the
        /// transparent one. When true, _renderQueueRange supplies the lower bound x and upper bound
        /// y (by default 2000 to 2500) for every mode.
        /// </summary>
        [SerializeField] private bool _useCustomRenderQueueRange = false;
        [SerializeField] private Vector2Int _renderQueueRange = new Vector2Int(2000, 2500);
        [SerializeField] private bool _excludeMotionVectorObjects = false;
        /// <summary>
        /// When set, the Opaque and MotionVectors draws test for equal depth without writing depth,
        /// relying on depth written by an earlier pass.
        /// </summary>
        [SerializeField] private bool _hasDepthPrepass = false;
        /// <summary>
        /// Applied only by the Opaque and Transparent modes; the prepass and default modes request
        /// no per-object data, and motion vectors request only motion vectors.
        /// </summary>
        [SerializeField] private PerObjectData _perObjectData = PerObjectData.ShadowMask | PerObjectData.Lightmaps | PerObjectData.ReflectionProbes | PerObjectData.LightProbe | PerObjectData.LightData | PerObjectData.LightIndices;
        /// <summary>
        /// ANDed with the camera's rendering layer mask; the default int.MaxValue keeps every bit
        /// except the top one.
        /// </summary>
        [SerializeField] private int _allowedRenderingLayers = int.MaxValue;

        private ShaderTagId _shaderTagId;
        private ShaderTagId _defaultShaderTagId;
        private DrasarioSRPProfileMarker _marker;

        private RenderModule() : base(1, 0) { }

        public override bool IsCreated()
        {
            // True only between CreateInternal and DestroyInternal, since those two create and
            // destroy the marker.
            return DrasarioSRPProfileMarker.IsValid(_marker);
        }

        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            _shaderTagId = new ShaderTagId(_shaderTag);
            _defaultShaderTagId = new ShaderTagId(DefaultPassName);

            DrasarioSRPProfileMarker.Create(ref _marker, RenderModuleDebugger.MarkerName);
            
            return true;
        }

        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            DrasarioSRPProfileMarker.Destroy(ref _marker);
        }

        protected override bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            var cbDataIndex = GetCommandBuffer(in moduleParams, in inputs[0]);
            var cb = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, in cbDataIndex);

            // Returning here, before Begin, leaves no open profiling scope.
            if (cb == null)
                return false;
                
            GraphicsModuleDebugger<RenderModuleDebugger>.IsEnabled();

            DrasarioSRPProfileMarker.Begin(ref _marker, cb);

            var cullResults = cullingParams.srpCullingResults;
            RendererListDesc rendererListDesc;
            
            // Opaque has no case of its own and falls to the default branch.
            switch (_renderMode)
            {
                case RenderMode.DepthPrepass:
                {
                    rendererListDesc = new RendererListDesc(_shaderTagId, cullResults, moduleParams.camera)
                    {
                        renderQueueRange = _useCustomRenderQueueRange ? new RenderQueueRange(_renderQueueRange.x, _renderQueueRange.y) : RenderQueueRange.opaque,
                        layerMask = moduleParams.camera.cullingMask,
                        renderingLayerMask = (uint)(moduleParams.srpCamera.RenderingLayerMask & _allowedRenderingLayers),
                        excludeObjectMotionVectors = _excludeMotionVectorObjects,
                        sortingCriteria = SortingCriteria.CommonOpaque,
                        rendererConfiguration = PerObjectData.None

                    };
                }
                break;
                case RenderMode.MotionVectors:
                {
                    // These flags are ORed into the camera and nothing here clears them, so they
                    // remain set for later frames.
                    moduleParams.camera.depthTextureMode |= DepthTextureMode.MotionVectors | DepthTextureMode.Depth;
                
                    rendererListDesc = new RendererListDesc(_shaderTagId, cullResults, moduleParams.camera)
                    {
                        renderQueueRange = _useCustomRenderQueueRange ? new RenderQueueRange(_renderQueueRange.x, _renderQueueRange.y) : RenderQueueRange.opaque,
                        layerMask = moduleParams.camera.cullingMask,
                        renderingLayerMask = (uint)(moduleParams.srpCamera.RenderingLayerMask & _allowedRenderingLayers),
                        excludeObjectMotionVectors = false,
                        sortingCriteria = SortingCriteria.CommonOpaque,
                        rendererConfiguration = PerObjectData.MotionVectors,
                    };

                    if (_hasDepthPrepass)
                    {
                        // Depth is tested for equality and not written. Stencil writes reference
                        // 255 through write mask 4, so passing pixels get bit 2 set (stencil 0
                        // becomes 4), and the Always comparison ignores the zero read mask.
                        var renderState = new RenderStateBlock
                        {
                            depthState = new DepthState(false, CompareFunction.Equal),
                            stencilState = new StencilState(true, 0, 4, CompareFunction.Always, StencilOp.Replace, StencilOp.Keep, StencilOp.Keep),
                            stencilReference = 255,
                            mask = RenderStateMask.Depth | RenderStateMask.Stencil
                        };
                        
                        rendererListDesc.stateBlock = renderState;
                    }
                }
                break;
                default:
                {
                    rendererListDesc = new RendererListDesc(_shaderTagId, cullResults, moduleParams.camera)
                    {
                        renderQueueRange =  _useCustomRenderQueueRange ? new RenderQueueRange(_renderQueueRange.x, _renderQueueRange.y) : RenderQueueRange.opaque,
                        layerMask = moduleParams.camera.cullingMask,
                        renderingLayerMask = (uint)(moduleParams.srpCamera.RenderingLayerMask & _allowedRenderingLayers),
                        excludeObjectMotionVectors = _excludeMotionVectorObjects,
                        sortingCriteria = SortingCriteria.CommonOpaque,
                        rendererConfiguration = _perObjectData
                    };
                
                    if (_hasDepthPrepass)
                    {
                        // Only the depth state is overridden: an equal test without writes shades
                        // each pixel once, for the surface the prepass kept.
                        var depthEqualState = new RenderStateBlock
                        {
                            depthState = new DepthState(false, CompareFunction.Equal),
                            mask = RenderStateMask.Depth
                        };

                        rendererListDesc.stateBlock = depthEqualState;
                    }
                }
                break;
                case RenderMode.Transparent:
                {
                    // Transparent mode applies no depth override even when _hasDepthPrepass is
                    // set, and CommonTransparent sorts back to front.
                    rendererListDesc = new RendererListDesc(_shaderTagId, cullResults, moduleParams.camera)
                    {
                        renderQueueRange = _useCustomRenderQueueRange ? new RenderQueueRange(_renderQueueRange.x, _renderQueueRange.y) : RenderQueueRange.transparent,
                        layerMask = moduleParams.camera.cullingMask,
                        renderingLayerMask = (uint)(moduleParams.srpCamera.RenderingLayerMask & _allowedRenderingLayers),
                        excludeObjectMotionVectors = _excludeMotionVectorObjects,
                        sortingCriteria = SortingCriteria.CommonTransparent,
                        rendererConfiguration = _perObjectData
                    };
                }
                break;
                case RenderMode.DefaultOpaque:   
                {
                    // The default modes ignore _perObjectData and _excludeMotionVectorObjects and
                    // always draw with no per-object data.
                    rendererListDesc = new RendererListDesc(_defaultShaderTagId, cullResults, moduleParams.camera)
                    {
                        renderQueueRange = _useCustomRenderQueueRange ? new RenderQueueRange(_renderQueueRange.x, _renderQueueRange.y) : RenderQueueRange.opaque,
                        layerMask = moduleParams.camera.cullingMask,
                        renderingLayerMask = (uint)(moduleParams.srpCamera.RenderingLayerMask & _allowedRenderingLayers),
                        excludeObjectMotionVectors = false,
                        sortingCriteria = SortingCriteria.CommonOpaque,
                        rendererConfiguration = PerObjectData.None
                    };
                }
                break;
                case RenderMode.DefaultTransparent:
                {
                    // Bit 0 is ORed in before masking, so a camera mask of 0 with the default
                    // allowed mask still yields 1 and draws objects on that layer. CanvasOrder
                    // adds canvas ordering to the transparent sort.
                    rendererListDesc = new RendererListDesc(_defaultShaderTagId, cullResults, moduleParams.camera)
                    {
                        renderQueueRange = _useCustomRenderQueueRange ? new RenderQueueRange(_renderQueueRange.x, _renderQueueRange.y) : RenderQueueRange.transparent,
                        layerMask = moduleParams.camera.cullingMask,
                        renderingLayerMask = (uint)((moduleParams.srpCamera.RenderingLayerMask | 1) & _allowedRenderingLayers),
                        excludeObjectMotionVectors = false,
                        sortingCriteria = SortingCriteria.CommonTransparent | SortingCriteria.CanvasOrder,
                        rendererConfiguration = PerObjectData.None
                    };
                }
                break;
            }

            // The list is only recorded into the buffer here; drawing happens when that buffer is
            // executed.
            var list = context.CreateRendererList(rendererListDesc);
            cb.DrawRendererList(list);

            // End must close the Begin above on the same buffer, so any early return added between
            // them has to end the marker too.
            DrasarioSRPProfileMarker.End(ref _marker, cb);

            return true;
        }

        protected override void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
        }

        protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
        }
    }
}

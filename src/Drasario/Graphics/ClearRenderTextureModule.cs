/*
 * Clears the currently bound render target through the command buffer from its single input. The
 * depth and colour flags, the colour and the depth value come from serialized fields. When
 * _useCameraSettings is set, the camera's clear flags override them. Nothing is created, so
 * IsCreated is always true, and no outputs are produced.
 */
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
        /// <summary>
        /// Clear a render texture, must call this before render others to clear garbage.
        /// <see cref="CommandBuffer.ClearRenderTarget(bool, bool, Color, float)"/>
        /// If want to use the current render setting and never need to set it,
        /// just set have camera settings to true.
        /// </summary>
    public class ClearRenderTextureModule : IGraphicsModule
    {
                private static readonly string Identifier = "RenderTexture/Clear";

                /// <summary>
                /// When true, the fields below act only as fallbacks; each camera clear mode
                /// overwrites the values it handles.
                /// </summary>
                [SerializeField]
                private bool _useCameraSettings;
                
                [SerializeField]
                private bool  _clearDepth;

                [SerializeField]
                private bool  _clearColor;
                
                [SerializeField]
                private Color _backgroundColor = Color.white;

                /// <summary>
                /// Depth value written when depth is cleared; the camera modes that clear depth
                /// replace it with 1.
                /// </summary>
                [SerializeField]
                private float _depth;


                private ClearRenderTextureModule()
                        : base(1, 0)
                {
                }

                public override bool IsCreated()
                {
                        return true;
                }

                protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
                {
                        return true;
                }

                protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
                {
                }

                protected override bool ExecuteInternal(
                        ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams,
                        in CommandBufferDataPool commandBufferDataPool,
                        ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
                {
                        var commandBufferData = GetCommandBuffer(in moduleParams, in inputs[0]);
                        var commandBuffer     = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, in commandBufferData);

                        if (commandBuffer == null) return false;

                        // Local copies let the camera mode override values for this call without
                        // changing the serialized fields.
                        var clearDepth  = _clearDepth;
                        var clearColor  = _clearColor;
                        var backgroundColor = _backgroundColor;
                        var depth       = _depth;

                        if (_useCameraSettings)
                        {
                                // A camera must be present in moduleParams whenever
                                // _useCameraSettings is on; the ! only suppresses the nullable
                                // warning.
                                switch (moduleParams.camera!.clearFlags)
                                {
                                        // Nothing turns off both clears, so the colour and depth
                                        // values are still passed but have no effect.
                                        case CameraClearFlags.Nothing:
                                                clearDepth  = false;
                                                clearColor  = false;
                                                break;
                                        // Skybox and Depth share one case: depth is cleared to 1
                                        // and colour is left untouched.
                                        case CameraClearFlags.Skybox:
                                        case CameraClearFlags.Depth:
                                                clearDepth  = true;
                                                clearColor  = false;
                                                depth       = 1f;
                                                break;
                                        // Solid colour clears both buffers, taking the colour from
                                        // the camera and the depth value 1.
                                        case CameraClearFlags.SolidColor:
                                                clearColor  = true;
                                                clearDepth  = true;
                                                backgroundColor = moduleParams.camera!.backgroundColor;
                                                depth       = 1f;
                                                break;
                                }
                        }
                        
                        // This clears whatever target is bound at this point, so the intended
                        // target must already be set in the recorded commands.
                        commandBuffer!.ClearRenderTarget(clearDepth, clearColor, backgroundColor, depth);
                        return true;
                }

                protected override void GetInputTypesInternal(
                        ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
                {
                        graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
                }

                protected override void GetOutputTypesInternal(
                        ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
                {
                }

        }
}

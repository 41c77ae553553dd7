/*
 * Draws a second render texture over a first one, using a mesh and a material built from the
 * configured shader. Creation builds the material, writes the blend colour into it and fetches the
 * blit mesh; IsCreated reports false until both exist. On execution the first input becomes the
 * render target, the second is exposed as _BlendTex, and the mesh is drawn. When the second
 * texture is absent or invalid, ByPassInternal runs instead and forwards the first input as the
 * output.
 */
using Drasario.Common;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
        /// <summary>
        /// Blend RTs to the first RT. It renders a full screen uv quad to draw the result.
        /// </summary>
    public class BlendRenderTextureModule : IGraphicsModule
    {

                private static readonly string Identifier = "RenderTexture/Blend";
                
                [SerializeField]
                private Shader _shader;
                
                /// <summary>
                /// Built in CreateInternal and released in DestroyInternal; while it is null,
                /// IsCreated reports false.
                /// </summary>
                private Material _material;
                private Mesh _blitMesh;

                /// <summary>
                /// Copied into the material only at creation, so edits made after that have no
                /// effect until the module is created again.
                /// </summary>
                [SerializeField]
                private Color _blendColor = Color.white;
                
                /// <summary>
                /// The property ID is computed once, when the class is first used, rather than
                /// looked up by string on every draw.
                /// </summary>
                public static class Uniforms
                {
                        public static int BlendTexProperty = Shader.PropertyToID("_BlendTex");
                }
                
                private BlendRenderTextureModule()
                        : base(3, 0)
                {
                }

                public override bool IsCreated()
                {
                        if (_material == null || _blitMesh == null)
                                return false;

                        return true;
                }

                protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
                {
                        // Without a shader no material can be built, so creation fails and
                        // IsCreated stays false.
                        if (_shader == null)
                                return false;

                        _material = new Material(_shader);
                        _material.SetColor("_BlendColor", _blendColor);
                        
                        _blitMesh = GraphicsHelper.GetBlitMesh(true);

                        return true;
                }

                protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
                {
                        GraphicsHelper.DisposeMaterial(ref _material);
                }

                protected override bool ExecuteInternal(
                        ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams,
                        in CommandBufferDataPool commandBufferDataPool,
                        ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
                {
                        var mainRT = GetData<RenderTextureData>(in moduleParams, in inputs[0]);

                        // A missing main texture is a failure rather than a pass-through, because
                        // there is nothing to draw into or forward.
                        if (!mainRT.IsValid)
                                return false;

                        var commandBufferData = GetCommandBuffer(in moduleParams, in inputs[2]);
                        var commandBuffer     = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, in commandBufferData);

                        if (commandBuffer == null) return false;

                        // An unconnected blend input is not an error; the main texture is
                        // forwarded unchanged.
                        if (!inputs[1].valid)
                                return ByPassInternal(ref context, in commandBufferDataPool,
                                                      ref moduleParams, inputs, ref outputs);

                        var blendRT = GetData<RenderTextureData>(in moduleParams, in inputs[1]);

                        if (!blendRT.IsValid)
                                return ByPassInternal(ref context, in commandBufferDataPool,
                                                      ref moduleParams, inputs, ref outputs);

                        // The sample markers wrap these commands so that the blend shows as one
                        // named block when profiling; Begin and End must stay paired with the same
                        // name.
                        commandBuffer.BeginSample("Blend Render Texture");
                        {
                                // The target must be set before the draw, because DrawMesh renders
                                // into whatever target is currently bound.
                                commandBuffer.SetRenderTarget(mainRT.NameID);
                                
                                commandBuffer.SetGlobalTexture(Uniforms.BlendTexProperty, blendRT.NameID);
                                // The identity matrix leaves the mesh vertices as they are, so the
                                // blit mesh's own coordinates decide what part of the target is
                                // covered.
                                commandBuffer.DrawMesh(_blitMesh, Matrix4x4.identity, _material);
                        }
                        commandBuffer.EndSample("Blend Render Texture");

                        return true;
                }

                protected override bool ByPassInternal(
                        ref ScriptableRenderContext context,
                        in CommandBufferDataPool commandBufferDataPool,
                        ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
                {
                        // Preserve wraps input 0, so downstream modules keep reading the same main
                        // texture.
                        outputs[0] = GraphicsData.Preserve(ref inputs[0]);
                        return true;
                }

                protected override void GetInputTypesInternal(
                        ref NativeArray<GraphicsDataDescription> graphicsDataTypes, ref int count)
                {
                        // Slot 0 is the main texture, slot 1 the blend texture and slot 2 the
                        // command buffer; Execute and ByPassInternal read these indices directly.
                        graphicsDataTypes[count++] =
                                new GraphicsDataDescription(GraphicsDataType.RenderTexture);
                        graphicsDataTypes[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true);
                        graphicsDataTypes[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
                }

                protected override void GetOutputTypesInternal(
                        ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
                {
                }

        }
}

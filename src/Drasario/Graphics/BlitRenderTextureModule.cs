/*
 * Copies a render texture either into a second render texture or, when no destination is
 * connected, to the backbuffer target taken from the module parameters. An optional material built
 * from the configured shader applies a chosen pass during the copy; without a shader the copy is a
 * plain Blit. When there is no destination and _useBlitMesh is set, the source is exposed as
 * _InputRT and a blit mesh is drawn. That draw goes into whatever target is currently bound, not
 * the backbuffer identifier.
 */
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
        /// <summary>
        /// Blit with source and destination RT, or just blit with current texture to camera target.
        /// <see cref="CommandBuffer.Blit(RenderTargetIdentifier, RenderTargetIdentifier, Material, int)"/>
        /// If no input RTs specified, will blit the current texture to render target.
        /// </summary>
    public class BlitRenderTextureModule : IGraphicsModule
    {

                private static readonly string Identifier = "RenderTexture/Blit";

                [SerializeField]
                private Shader _shader;

                /// <summary>
                /// Pass index given to both Blit and DrawMesh; it indexes into the passes of
                /// _shader.
                /// </summary>
                [SerializeField]
                private int _shaderPass;

                /// <summary>
                /// Only read on the path with no destination and a material; the destination path
                /// always uses Blit.
                /// </summary>
                [SerializeField]
                private bool _useBlitMesh;

                /// <summary>
                /// Stays null when no shader is assigned, and that null is what selects the plain
                /// Blit overloads below.
                /// </summary>
                private Material _material;

                private static class Uniforms
                {
                        public static readonly int InputRT = Shader.PropertyToID("_InputRT");
                }

                private BlitRenderTextureModule()
                        : base(3, 0)
                {
                }

                /// <summary>
                /// Always true, because the material is optional and nothing else is created.
                /// </summary>
                public override bool IsCreated()
                {
                        return true;
                }

                protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
                {
                        if (_shader != null)
                                _material = new Material(_shader);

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
                        // A missing source ends with false before the command buffer is even
                        // fetched.
                        if (!inputs[0].valid)
                                return false;

                        var commandBufferData = GetCommandBuffer(in moduleParams, in inputs[2]);
                        var commandBuffer     = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, in commandBufferData);

                        if (commandBuffer == null) return false;

                        var rt = GetData<RenderTextureData>(in moduleParams, in inputs[0]);

                        // A connected destination takes priority; the backbuffer path runs only
                        // when input 1 is absent.
                        if (inputs[1].valid)
                        {
                                var destRT = GetData<RenderTextureData>(in moduleParams, in inputs[1]);

                                if (_material != null)
                                        commandBuffer.Blit(rt.RenderTargetID, destRT.RenderTargetID, _material, _shaderPass);
                                else
                                        commandBuffer.Blit(rt.RenderTargetID, destRT.RenderTargetID);
                        }
                        else
                        {
                                if (_material != null)
                                {
                                        if (_useBlitMesh)
                                        {
                                                // DrawMesh takes no source argument, so the shader
                                                // has to read the source from the _InputRT global
                                                // set here, before the draw.
                                                commandBuffer.SetGlobalTexture(Uniforms.InputRT, rt.RenderTargetID);
                                                // Submesh 0 is drawn with the configured pass under
                                                // an identity matrix, so the blit mesh's own vertex
                                                // positions decide where it lands.
                                                commandBuffer.DrawMesh(GraphicsHelper.GetBlitMesh(true), Matrix4x4.identity, _material, 0,
                                                                       _shaderPass);
                                        }
                                        else
                                                commandBuffer.Blit(rt.RenderTargetID, moduleParams.backbufferRenderTargetID,
                                                                   _material, _shaderPass);
                                }
                                else
                                        commandBuffer.Blit(rt.RenderTargetID, moduleParams.backbufferRenderTargetID);
                        }

                        return true;
                }

                protected override void GetInputTypesInternal(
                        ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
                {
                        // Slot 0 is the source, slot 1 the destination and slot 2 the command
                        // buffer; Execute reads these indices directly.
                        graphicsDataDescriptions[count++] =
                                new GraphicsDataDescription(GraphicsDataType.RenderTexture);
                        graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true);
                        graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
                }

                protected override void GetOutputTypesInternal(
                        ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
                {
                }

        }
}

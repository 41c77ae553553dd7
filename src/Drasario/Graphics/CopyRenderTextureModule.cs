/*
 * Produces a render texture output by copying from a source texture or from the camera backbuffer.
 * If a source and a destination with identical size, formats and dynamic-scale settings are both
 * connected, it records a direct CopyTexture and forwards the destination. If only a destination
 * is connected, it forwards that destination untouched. Otherwise it allocates a temporary render
 * texture named by _name, sized from the source or the camera, and publishes it globally. It then
 * fills that texture by drawing the blit mesh with the optional material, or by a plain Blit, and
 * returns it as output 0.
 */
using Drasario.Common;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
        /// <summary>
        /// If has source RT, copy the source RT to this RT with performing the shader pass or just copy directly;
        /// If no source RT, will copy the camera render target to this RT with/without the shader.
        /// <see cref="CommandBuffer.CopyTexture(RenderTargetIdentifier, RenderTargetIdentifier)"/>
        /// <see cref="CommandBuffer.Blit(RenderTargetIdentifier, RenderTargetIdentifier, Material, int)"/>
        /// </summary>
    public class CopyRenderTextureModule : IGraphicsModule
    {
                private static readonly string Identifier = "RenderTexture/Copy";

                [SerializeField]
                private Shader _shader;

                [SerializeField]
                private int _shaderPass;

                /// <summary>
                /// Global name of the allocated copy. The same ID serves as the temporary RT's
                /// name, the global binding and the handle stored in the output.
                /// </summary>
                [SerializeField]
                private string _name = "drasario_GlobalRenderTexture";

                /// <summary>
                /// Global name through which the material's shader reads the source, on the shader
                /// path only.
                /// </summary>
                [SerializeField]
                private string _shaderInputTextureName = "_SourceTexture";

                [SerializeField]
                private RenderTextureFormat _textureFormat = RenderTextureFormat.Default;

                /// <summary>
                /// Depth bits for the allocated texture; ignored when _useSourceTextureFormat takes
                /// the source's depth-stencil format instead.
                /// </summary>
                [SerializeField]
                private int _depthBits = 32;

                /// <summary>
                /// Takes the colour and depth-stencil formats from the source texture, so it only
                /// has an effect when input 0 supplies one.
                /// </summary>
                [SerializeField]
                private bool _useSourceTextureFormat;

                [SerializeField]
                private bool _generateMipmaps;

                /// <summary>
                /// Filled at creation; while it is missing, IsCreated reports false.
                /// </summary>
                private Mesh _fullScreenTriangleMesh;
                /// <summary>
                /// Both IDs stay -1 until CreateInternal resolves the names, so edits to the names
                /// take effect only at the next creation.
                /// </summary>
                private int  _nameID = -1;

                private int _shaderInputNameID = -1;

                private Material _material;

                private CopyRenderTextureModule()
                        : base(3, 1)
                {
                }

                /// <summary>
                /// Reports not created when the mesh is missing, when a shader is assigned but no
                /// material exists, or when the material was built from a different shader than the
                /// one now assigned, for example after _shader was swapped.
                /// </summary>
                public override bool IsCreated()
                {
                        if (_fullScreenTriangleMesh == null || (_shader != null && _material == null) ||
                            (_material != null && _material.shader != _shader))
                                return false;

                        return true;
                }

                protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
                {
                        if (_shader != null)
                                _material = new Material(_shader);

                        _fullScreenTriangleMesh = GraphicsHelper.GetBlitMesh(true);
                        _nameID                 = Shader.PropertyToID(_name);
                        _shaderInputNameID      = Shader.PropertyToID(_shaderInputTextureName);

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
                        // The command buffer comes from input 2; a null result ends with false
                        // before any output is written.
                        var commandBufferData = GetCommandBuffer(in moduleParams, in inputs[2]);
                        var commandBuffer     = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, in commandBufferData);

                        if (commandBuffer == null) return false;

                        int              width, height;
                        // Stays default on the camera path; only the source path fills it.
                        RenderTextureData srcRTData = default;

                        RenderTextureFormat textureFormat;
                        RenderTargetIdentifier srcRTIdentifier;
                        bool                   isDynamicScaling;

                        if (inputs[0].valid)
                        {
                                srcRTData = GetData<RenderTextureData>(in moduleParams, in inputs[0]);

                                // An invalid source gives an invalid output but still reports
                                // success, so downstream modules see a null texture rather than a
                                // failed module.
                                if (!srcRTData.IsValid)
                                {
                                        // if invalid, output null render texture
                                        outputs[0] = CreateData(in moduleParams, RenderTextureData.Invalid);
                                        return true;
                                }

                                // With both source and destination connected, no temporary texture
                                // is allocated at all.
                                if (inputs[1].valid)
                                {
                                        var destRT = GetData<RenderTextureData>(in moduleParams, in inputs[1]);

                                        if (destRT.IsValid)
                                        {
                                                // CopyTexture needs matching layouts, so any
                                                // difference in size, colour format, depth-stencil
                                                // format or dynamic-scale flags makes the module
                                                // fail with an invalid output instead of recording
                                                // the copy.
                                                if (srcRTData.Descriptor.width != destRT.Descriptor.width ||
                                                    srcRTData.Descriptor.height != destRT.Descriptor.height ||
                                                    srcRTData.Descriptor.graphicsFormat !=
                                                    destRT.Descriptor.graphicsFormat ||
                                                    srcRTData.Descriptor.depthStencilFormat !=
                                                    destRT.Descriptor.depthStencilFormat ||
                                                    srcRTData.Descriptor.useDynamicScale !=
                                                    destRT.Descriptor.useDynamicScale ||
                                                    srcRTData.Descriptor.useDynamicScaleExplicit !=
                                                    destRT.Descriptor.useDynamicScaleExplicit)
                                                {
                                                        outputs[0] = CreateData(in moduleParams, RenderTextureData.Invalid);
                                                        return false;
                                                }

                                                commandBuffer.CopyTexture(srcRTData.RenderTargetID, destRT.RenderTargetID);
                                        }

                                        // Also reached when the destination is connected but
                                        // invalid; in that case no copy is recorded and input 1 is
                                        // forwarded as is.
                                        outputs[0] = GraphicsData.Preserve(ref inputs[1]);
                                        return true;
                                }

                                width                  = Mathf.RoundToInt(srcRTData.Descriptor.width);
                                height                 = Mathf.RoundToInt(srcRTData.Descriptor.height);
                                // For example, a 1920x1080 source with _useSourceTextureFormat off
                                // and _textureFormat at Default gives a 1920x1080 texture in the
                                // Default format.
                                textureFormat          = _useSourceTextureFormat ? srcRTData.Descriptor.colorFormat : _textureFormat;
                                srcRTIdentifier        = srcRTData.RenderTargetID;
                                isDynamicScaling       = srcRTData.Descriptor.useDynamicScale;
                        }
                        else
                        {
                                // With no source but a destination connected, the destination is
                                // forwarded and nothing is copied from the camera.
                                if (inputs[1].valid)
                                {
                                        outputs[0] = GraphicsData.Preserve(ref inputs[1]);
                                        return true;
                                }

                                // On the camera path the size follows the camera's pixel
                                // dimensions (for example 1280x720), and the backbuffer identifier
                                // from moduleParams becomes the source.
                                width  = Mathf.RoundToInt(moduleParams.camera.pixelWidth);
                                height = Mathf.RoundToInt(moduleParams.camera.pixelHeight);

                                // This is only logged: execution continues, and the descriptor
                                // branch below still follows _useSourceTextureFormat.
                                if (_useSourceTextureFormat)
                                        IDrasarioLogger.LogError<GraphicsLogTag>(GetType().Name, "Asking a source render texture format while source render texture is not set.");

                                textureFormat   = _textureFormat;
                                srcRTIdentifier = moduleParams.backbufferRenderTargetID;
                                isDynamicScaling = false;
                        }

                        RenderTextureDescriptor descriptor;

                        // This branch reuses the source's graphicsFormat and depthStencilFormat,
                        // while the other branch builds from a RenderTextureFormat and _depthBits.
                        // Both branches set mipmap generation from _generateMipmaps and carry the
                        // dynamic-scale flag chosen above.
                        if (_useSourceTextureFormat)
                        {
                                descriptor = new RenderTextureDescriptor(width, height, srcRTData.Descriptor.graphicsFormat,
                                                                         srcRTData.Descriptor.depthStencilFormat)
                                             {
                                                     useMipMap           = _generateMipmaps,
                                                     autoGenerateMips    = _generateMipmaps, useDynamicScale = isDynamicScaling
                                             };
                        }
                        else
                        {
                                descriptor = new RenderTextureDescriptor(width, height, textureFormat, _depthBits)
                                             {
                                                     useMipMap           = _generateMipmaps,
                                                     autoGenerateMips    = _generateMipmaps, useDynamicScale = isDynamicScaling
                                             };
                        }

                        var destRTIdentifier = new RenderTargetIdentifier(_nameID);
                        // Allocates under _nameID, tagged with Identifier and using trilinear
                        // filtering. This must come before the global binding and the
                        // SetRenderTarget that refer to the same ID.
                        RenderTextureAllocator.GetTemporaryRT(commandBuffer, Identifier, _nameID, descriptor, false, FilterMode.Trilinear);
                        
                        // set global destination RT.
                        commandBuffer.SetGlobalTexture(_nameID, destRTIdentifier);
                        
                        // Binding the copy as the target here is what makes the DrawMesh below
                        // render into it.
                        commandBuffer.SetRenderTarget(destRTIdentifier);

                        // The viewport covers the whole descriptor, for example 0, 0, 1920, 1080,
                        // unless dynamic scaling replaces it below.
                        var viewportRect = new Rect(0f, 0f, descriptor.width, descriptor.height);
                        
                        // if dynamic scaling, apply here.
                        if (isDynamicScaling)
                        {                              
                                // The origin and the size are each passed through
                                // DynamicResolutionScaler.GetDRSSize separately, so both the
                                // offset and the extent follow the current scale.
                                var viewportRectDRS  = DynamicResolutionScaler.GetDRSSize((int)viewportRect.x, (int)viewportRect.y, true);
                                viewportRect.x      = (float)viewportRectDRS.x;
                                viewportRect.y      = (float)viewportRectDRS.y;
                                viewportRectDRS      = DynamicResolutionScaler.GetDRSSize((int)viewportRect.width, (int)viewportRect.height, true);
                                viewportRect.width  = (float)viewportRectDRS.x;
                                viewportRect.height = (float)viewportRectDRS.y;
                        }
                        
                        // The shader path needs both the shader and a built material; a shader
                        // without a material falls through to the plain Blit.
                        if (_shader != null && _material != null)
                        {
                                // DrawMesh has no source argument, so the shader reads the source
                                // through the configured global name.
                                commandBuffer.SetGlobalTexture(_shaderInputNameID, srcRTIdentifier);
                                
                                commandBuffer.SetViewport(viewportRect);
                                commandBuffer.DrawMesh(_fullScreenTriangleMesh, Matrix4x4.identity, _material, 0,
                                                       _shaderPass);
                        }
                        else
                        {
                                commandBuffer.SetViewport(viewportRect);
                                commandBuffer.Blit(srcRTIdentifier, destRTIdentifier);
                        }

                        // The output refers to the temporary RT by its name ID and carries the
                        // descriptor, so later modules can compare sizes and formats the same way
                        // this one does.
                        var outputData = new RenderTextureData(_nameID, descriptor, false);
                        // Unlike the invalid-output paths, this CreateData call also receives the
                        // command buffer data that recorded the allocation.
                        outputs[0] = CreateData(in moduleParams, outputData, commandBufferData);
                        return true;
                }

                protected override void GetInputTypesInternal(
                        ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
                {
                        // Slot 0 is the source, slot 1 the destination and slot 2 the command
                        // buffer; Execute branches on which of slots 0 and 1 are valid.
                        graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true);
                        graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true);
                        graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
                }

                protected override void GetOutputTypesInternal(
                        ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
                {
                        // The single output is the copied, forwarded or invalid render texture.
                        graphicsDataTypes[count++] = GraphicsDataType.RenderTexture;
                }

        }
}

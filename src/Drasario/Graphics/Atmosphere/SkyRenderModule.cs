/*
 * Renders the atmospheric sky as one module of a graphics pipeline. Its inputs are a command
 * buffer, optional color and depth textures and a camera-changed flag. When both textures are
 * valid, a compute kernel writes the sky into a new temporary texture; otherwise a fullscreen mesh
 * is drawn into the camera target. In Baked mode the sky is first rendered into a cubemap, which
 * is rebuilt when quality settings change and re-baked after the camera-changed flag is set, then
 * published as a global texture. Create must run before Execute, and Destroy undoes what Create
 * set up.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using Unity.Burst;
using Unity.Collections;
using Unity.Mathematics;
using static Unity.Mathematics.math;
using Drasario.Graphics.Quality;

namespace Drasario.Graphics.Atmosphere
{
    public class SkyRenderModule : IGraphicsModule
    {
        /// <summary>
        /// Shader property IDs resolved once; each name has to match the property declared in the
        /// compute shader, sky shader or bake shader that reads it.
        /// </summary>
        private static class Uniforms
        {
            public static readonly int InputRT = Shader.PropertyToID("_InputRT");
            public static readonly int DepthRT = Shader.PropertyToID("_DepthRT");
            public static readonly int OutputRT = Shader.PropertyToID("_OutputRT");
            public static readonly int OutputSize = Shader.PropertyToID("_OutputSize");

            /// <summary>
            /// This ID does several jobs: it names the temporary texture allocated by
            /// GetTemporaryRT, it is bound as the kernel's output, and it is handed downstream as
            /// the module's output.
            /// </summary>
            public static readonly int SkyOutputTexture = Shader.PropertyToID("_SkyOutputRT");
            public static readonly int BakedCubemap = Shader.PropertyToID("_BakedCubemap");
            public static readonly int BakedIlluminanceScale = Shader.PropertyToID("_BakedIlluminanceScale");
        }

        public static readonly string Identifier = "Atmosphere/SkyRender";

        /// <summary>
        /// The bake material receives 0.001, while readers of the cubemap get the reciprocal 1.0 /
        /// 0.001 = 1000 as a global. Both values come from this one field, so changing it changes
        /// the pair together.
        /// </summary>
        private static readonly float _BakedIlluminanceScale = 0.001f;

        /// <summary>
        /// Serialized assets that may be left unassigned; CreateInternal and LazyInit check for
        /// null before building materials from them.
        /// </summary>
        [field: SerializeField] private ComputeShader _computeShader = default;
        [field: SerializeField] private Shader _shader = default;
        [field: SerializeField] private Shader _bakeShader = default;



        private static class KernelNames
        {
            public readonly static string Blit = "Blit";
        }
        /// <summary>
        /// A null instance means the module is not created; IsCreated tests for it and
        /// DestroyInternal resets it.
        /// </summary>
        private class Kernels
        {
            public ComputeKernel Blit;
        }
        private Kernels _kernels;

        private DrasarioSRPProfileMarker _marker;

        private AtmosphereQuality _quality;
        private Material _material;

        /// <summary>
        /// The same keyword name appears twice because each instance is created in CreateInternal
        /// against a different shader; the global clamp keyword is static and shared by all
        /// instances.
        /// </summary>
        private class Keywords
        {
            public ShaderLocalKeyword EnableLightDisksCompute = new ShaderLocalKeyword("ENABLE_LIGHT_DISKS");
            public ShaderLocalKeyword EnableLightDisksShader = new ShaderLocalKeyword("ENABLE_LIGHT_DISKS");
            public ShaderLocalKeyword EnableStarsCompute = new ShaderLocalKeyword("ENABLE_STARS");
            public ShaderLocalKeyword EnableStarsShader = new ShaderLocalKeyword("ENABLE_STARS");
            public ShaderLocalKeyword BakedCubemapCompute = new ShaderLocalKeyword("BAKED_CUBEMAP");
            public ShaderLocalKeyword RenderToCubeMapShader = new ShaderLocalKeyword("RENDER_TO_CUBE_MAP");
            public ShaderLocalKeyword EnableCloudsShader = new ShaderLocalKeyword("ENABLE_CLOUDS");

            public static readonly GlobalKeyword DefaultSkyClampBrightness = GlobalKeyword.Create("DRASARIO_SKY_CLAMP_BRIGHTNESS");
        }
        private Keywords _keywords;



        // Baked
        private RenderTexture _bakedCubemap;
        /// <summary>
        /// Holds one bit per cube face; bit i is set once face i holds the current sky, and all
        /// bits set means the cubemap is complete. It is cleared when a new cubemap is allocated
        /// and when the camera-changed input is true.
        /// </summary>
        private int _bakedCubemapFaceRenderedMask;
        private Material _bakeMaterial;

        /// <summary>
        /// The arguments 4 and 1 equal the number of entries the two declaration methods below add:
        /// four inputs and one output.
        /// </summary>
        private SkyRenderModule() : base(4, 1)
        {

        }

        /// <summary>
        /// The order of inputs is the index contract ExecuteInternal relies on: 0 command buffer, 1
        /// color texture, 2 depth texture, 3 camera-changed flag.
        /// </summary>
        protected override void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.Boolean, true);
        }
        protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
            graphicsDataTypes[count++] = GraphicsDataType.RenderTexture;
        }

        /// <summary>
        /// Static, so every instance shares it. With time-sliced baking, at most one non-probe bake
        /// runs per rendered frame across all instances, and a reflection-probe bake earlier in the
        /// same frame also blocks it.
        /// </summary>
        private static int _bakedRenderedFrameIndex = 0;


        public override bool IsCreated() => _kernels != null && DrasarioSRPProfileMarker.IsValid(_marker);

        /// <summary>
        /// Materials are created only for shaders that are assigned; missing ones are retried in
        /// LazyInit. The final OnQualityChanged call allocates the baked cubemap right away if the
        /// current mode is Baked.
        /// </summary>
        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            if (_bakeShader != null)
            {
                _bakeMaterial = new Material(_bakeShader);
                _bakeMaterial.SetFloat(Uniforms.BakedIlluminanceScale, _BakedIlluminanceScale);
            }
            if (_shader != null)
            {
                _material = new Material(_shader);
            }
            _kernels = new Kernels();
            _keywords = new Keywords();
            ShaderLocalKeyword.Create(ref _keywords.EnableLightDisksCompute, _computeShader);
            ShaderLocalKeyword.Create(ref _keywords.EnableLightDisksShader, _shader);
            ShaderLocalKeyword.Create(ref _keywords.EnableStarsCompute, _computeShader);
            ShaderLocalKeyword.Create(ref _keywords.EnableStarsShader, _shader);
            ShaderLocalKeyword.Create(ref _keywords.BakedCubemapCompute, _computeShader);
            ShaderLocalKeyword.Create(ref _keywords.RenderToCubeMapShader, _bakeShader);
            ShaderLocalKeyword.Create(ref _keywords.EnableCloudsShader, _bakeShader);
            
            DrasarioSRPProfileMarker.Create(ref _marker, SkyDebugger.MarkerRenderName);

            GraphicsQuality.qualityChangedEventHandlers += OnQualityChanged;

            OnQualityChanged();

            return true;
        }

        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            // Unsubscribing first stops a later quality change from allocating a new cubemap on a
            // module that is being torn down.
            GraphicsQuality.qualityChangedEventHandlers -= OnQualityChanged;

            _quality = null;
            DrasarioSRPProfileMarker.Destroy(ref _marker);
            GraphicsHelper.DisposeMaterial(ref _material);
            if (_kernels != null)
            {
                ComputeKernel.Dispose(ref _kernels.Blit);
                _kernels = null;
            }
            _keywords = null;

            if (_bakedCubemap != null)
            {
                GraphicsHelper.DisposeRenderTexture(ref _bakedCubemap);
            }

            GraphicsHelper.DisposeMaterial(ref _bakeMaterial);
        }

        /// <summary>
        /// Reloads the quality settings and keeps the cubemap consistent with them. Example:
        /// changing BakedResolution from 128 to 256 disposes the 128 cube, allocates a 256 one and
        /// clears the face mask, so every face bakes again.
        /// </summary>
        private void OnQualityChanged()
        {
            _quality = GetQuality<AtmosphereQuality>(true);

            if (_bakedCubemap != null)
            {
                // Only the width is compared because the cube is allocated with equal width and
                // height.
                if (_quality.Mode != AtmosphereQuality.SkyMode.Baked || _bakedCubemap.width != _quality.BakedResolution)
                {
                    GraphicsHelper.DisposeRenderTexture(ref _bakedCubemap);
                }
            }
            if (_bakedCubemap == null && _quality.Mode == AtmosphereQuality.SkyMode.Baked)
            {
                RenderTextureDescriptor desc = new RenderTextureDescriptor(_quality.BakedResolution, _quality.BakedResolution, RenderTextureFormat.ARGBHalf, 0);
                desc.dimension = TextureDimension.Cube;
                desc.autoGenerateMips = false;
                desc.useMipMap = false;
                desc.volumeDepth = ReflectionProbesAtlas.CubemapFaceCount;
                desc.useDynamicScale = false;
                desc.enableRandomWrite = false;

                _bakedCubemap = new RenderTexture(desc);
                _bakedCubemap.name = "Baked Sky Cubemap";
                _bakedCubemap.anisoLevel = 0;
                _bakedCubemap.filterMode = FilterMode.Bilinear;
                // HideAndDontSave keeps the texture out of the hierarchy and scene saving, so it
                // has to be released explicitly, as DestroyInternal and this method do.
                _bakedCubemap.hideFlags = HideFlags.HideAndDontSave;
                _bakedCubemap.Create();

                // A freshly created cube has no sky in it yet, so no face counts as rendered.
                _bakedCubemapFaceRenderedMask = 0;

            }
        }

        /// <summary>
        /// Returning false aborts the frame when a required resource is missing. The bake material
        /// is required only while a baked cubemap exists.
        /// </summary>
        private bool LazyInit()
        {
            if (!ComputeKernel.Validate(ref _kernels.Blit, _computeShader, in KernelNames.Blit)) return false;
            if (_material == null)
            {
                if (_shader != null)
                {
                    _material = new Material(_shader);
                }
                else
                {
                    return false;
                }
            }

            if (_bakedCubemap != null && _bakeMaterial == null)
            {
                if (_bakeShader != null)
                {
                    _bakeMaterial = new Material(_bakeShader);
                    _bakeMaterial.SetFloat(Uniforms.BakedIlluminanceScale, _BakedIlluminanceScale);
                }
                else
                {
                    return false;
                }
            }   
            return true;
        }
        protected override bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            CommandBufferData commandBufferData = IGraphicsModule.GetCommandBuffer(in moduleParams, in inputs[0]);
            CommandBuffer commandBuffer = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, in commandBufferData);

            if (commandBuffer == null) return false;

            RenderTextureData colorRT = IGraphicsModule.GetData<RenderTextureData>(in moduleParams, inputs[1]);
            RenderTextureData depthRT = IGraphicsModule.GetData<RenderTextureData>(in moduleParams, inputs[2]);
            bool useRenderTextures = false;
            // The texture path is taken only when both inputs are valid; mismatched sizes abort
            // the frame rather than falling back to the camera-target path.
            if (inputs[1].valid && inputs[2].valid)
            {
                if (!colorRT.IsValid || !depthRT.IsValid || colorRT.Descriptor.width != depthRT.Descriptor.width || colorRT.Descriptor.height != depthRT.Descriptor.height)
                {
                    return false;
                }
                useRenderTextures = true;
            }



            SkyPrepareModule.RenderSettings renderSettings;
            // When the settings are unavailable, the out value's renderDefaultSky still decides
            // whether the default skybox is drawn, and ByPassInternal then forwards the color
            // input. LazyInit runs after this, so the fallback works without the sky shaders.
            if (!SkyPrepareModule.TryGetRenderSettings(_quality, ref moduleParams, out renderSettings, false))
            {
                if (renderSettings.renderDefaultSky) RenderDefaultSky(ref context, in commandBufferDataPool, ref moduleParams, inputs, ref outputs, useRenderTextures, colorRT, depthRT);

                return ByPassInternal(ref context, in commandBufferDataPool, ref moduleParams, inputs, ref outputs);
            }

            if (!LazyInit()) return false;

            // Baked mode needs the camera-changed flag to know when to invalidate the cubemap. The
            // return happens before the profile marker begins, so no End call is needed.
            if (_quality.Mode == AtmosphereQuality.SkyMode.Baked && !inputs[3].valid)
            {
                // Synchronisation must happen
                return false;
            }

            // After this point the only return comes after End at the bottom, so the Begin and End
            // calls stay paired.
            DrasarioSRPProfileMarker.Begin(ref _marker, commandBuffer);

            DrasarioAtmosphere atmosphere = renderSettings.atmosphere;

            bool cameraIsReflectionProbe = moduleParams.camera.cameraType == CameraType.Reflection;
            if (_quality.Mode == AtmosphereQuality.SkyMode.Baked)
            {
                // A true flag clears every face bit, forcing the cubemap to be baked again.
                if (GetData<bool>(in moduleParams, inputs[3])) // camera changed
                {
                    _bakedCubemapFaceRenderedMask = 0;
                }

                // Render baked cubemap when camera changes
                if (_bakedCubemapFaceRenderedMask != ((1 << ReflectionProbesAtlas.CubemapFaceCount) - 1))
                {
                    bool renderCubemap;
                    UnityEngine.CubemapFace renderCubemapFace;

                    if (cameraIsReflectionProbe)
                    {
                        // A probe camera bakes only when its own face bit is clear. Example: face
                        // PositiveY (2) with mask 0b000011 gives 4 & 3 = 0, so it bakes.
                        renderCubemap = ((1 << (int)moduleParams.srpCamera.CubemapFace)&_bakedCubemapFaceRenderedMask) == 0;
                        renderCubemapFace = moduleParams.srpCamera.CubemapFace;
                    }
                    else
                    {
                        // Without time slicing every call bakes all faces. With it, one face bakes
                        // per rendered frame: for a mask of 0b000111, ~mask has its lowest set bit
                        // at index 3, so NegativeY is next.
                        renderCubemap = !_quality.TimeSliceBaking || _bakedRenderedFrameIndex != DrasarioRenderPipeline.RenderedFrameIndex;
                        // Face -1 marks a full bake of all faces in one go. Otherwise the lowest
                        // face not yet in the mask is baked next.
                        renderCubemapFace = _quality.TimeSliceBaking ? (UnityEngine.CubemapFace)tzcnt(~_bakedCubemapFaceRenderedMask) : (UnityEngine.CubemapFace)(-1);
                    }
                    if (renderCubemap)
                    {
                        _bakedRenderedFrameIndex = DrasarioRenderPipeline.RenderedFrameIndex;
                        // Keywords are set through the command buffer so they apply in recorded
                        // order, before the blit that follows. Light disks are off for probe
                        // cameras, and clouds need both the quality setting and the atmosphere
                        // setting enabled.
                        commandBuffer.SetKeyword(_bakeMaterial, _keywords.EnableLightDisksShader, !cameraIsReflectionProbe);
                        commandBuffer.SetKeyword(_bakeMaterial, _keywords.EnableStarsShader, atmosphere.StarsCubemap != null);
                        commandBuffer.SetKeyword(_bakeMaterial, _keywords.RenderToCubeMapShader, true);
                        commandBuffer.SetKeyword(_bakeMaterial, _keywords.EnableCloudsShader, _quality.CloudsQuality.enabled && atmosphere.CloudsSettings.Enabled);
                        
                        if (renderCubemapFace != (UnityEngine.CubemapFace)(-1))
                        {
                            if (cameraIsReflectionProbe)
                            {
                                ImageBasedLightingHelper.BlitCubemap(commandBuffer, _bakeMaterial, _bakedCubemap, 0, 0);
                            }
                            else
                            {
                                ImageBasedLightingHelper.BlitCubemapFace(commandBuffer, _bakeMaterial, _bakedCubemap, renderCubemapFace, 0, 0);
                            }
                            // For probe cameras this sets only the probe's own face bit, even
                            // though the call above targets the whole cube.
                            _bakedCubemapFaceRenderedMask |= (1 << (int)renderCubemapFace);
                        }
                        else
                        {
                            ImageBasedLightingHelper.BlitCubemap(commandBuffer, _bakeMaterial, _bakedCubemap, 0, 0);
                            // A full bake marks every face, so later frames skip baking until the
                            // mask is cleared.
                            _bakedCubemapFaceRenderedMask = (1 << ReflectionProbesAtlas.CubemapFaceCount) - 1;
                        }
                    }
                }


                // The cubemap and the reciprocal scale are published on every Baked-mode frame,
                // including frames where nothing was baked.
                commandBuffer.SetGlobalTexture(Uniforms.BakedCubemap, _bakedCubemap);
                commandBuffer.SetGlobalFloat(Uniforms.BakedIlluminanceScale, 1.0f / _BakedIlluminanceScale);
            }

            if (useRenderTextures)
            {
                // Light disks are disabled for reflection-probe cameras here as in the bake, and
                // the compute kernel samples the baked cubemap only in Baked mode.
                commandBuffer.SetKeyword(_computeShader, _keywords.EnableLightDisksCompute, !cameraIsReflectionProbe);
                commandBuffer.SetKeyword(_computeShader, _keywords.EnableStarsCompute, atmosphere.StarsCubemap != null);
                commandBuffer.SetKeyword(_computeShader, _keywords.BakedCubemapCompute, _quality.Mode == AtmosphereQuality.SkyMode.Baked);

                RenderTextureDescriptor desc = colorRT.Descriptor;
                // The descriptor is a struct copy, so enabling random write, which compute output
                // needs, does not change colorRT's own descriptor.
                desc.enableRandomWrite = true;


                RenderTextureAllocator.GetTemporaryRT(commandBuffer, Identifier, Uniforms.SkyOutputTexture, desc, false, FilterMode.Trilinear);
                int2 sizeFull = int2(desc.width, desc.height);
                bool dynamicScale = colorRT.Descriptor.useDynamicScale;

                // The kernel is dispatched over the dynamic-resolution size while the output keeps
                // the full-size descriptor, so only the scaled region is written.
                Vector2Int size = DynamicResolutionScaler.GetDRSSize(sizeFull.x, sizeFull.y, dynamicScale);
                _kernels.Blit.SetComputeTextureParam(commandBuffer, Uniforms.InputRT, colorRT.RenderTargetID);
                _kernels.Blit.SetComputeTextureParam(commandBuffer, Uniforms.DepthRT, depthRT.RenderTargetID);
                _kernels.Blit.SetComputeTextureParam(commandBuffer, Uniforms.OutputRT, Uniforms.SkyOutputTexture);
                commandBuffer.SetComputeVectorParam(_computeShader, Uniforms.OutputSize, TextureHelper.GetTextureTexelSize(size));

                _kernels.Blit.CeilDispatch(commandBuffer, size.x, size.y, 1);

                RenderTextureData output = new RenderTextureData(Uniforms.SkyOutputTexture, desc, false);
                // Downstream modules receive the temporary sky texture, not colorRT; the color
                // input is only read by the kernel.
                outputs[0] = IGraphicsModule.CreateData(in moduleParams, output, commandBufferData);

            }
            else
            {
                // The marker is closed around the camera setup, so that call falls outside the
                // profiled section.
                DrasarioSRPProfileMarker.End(ref _marker, commandBuffer);
                moduleParams.srpCamera.SetupCameraProperties(ref context, commandBuffer);
                DrasarioSRPProfileMarker.Begin(ref _marker, commandBuffer);

                if (_quality.Mode == AtmosphereQuality.SkyMode.Baked)
                {
                    // Baked mode draws pass BlitBaked without touching _material's keywords; the
                    // live-sky pass below sets light-disk and star keywords first.
                    commandBuffer.DrawMesh(GraphicsHelper.GetBlitMesh(true), Matrix4x4.identity, _material, 0, Passes.BlitBaked);

                }
                else
                {
                    commandBuffer.SetKeyword(_material, _keywords.EnableLightDisksShader, !cameraIsReflectionProbe);
                    commandBuffer.SetKeyword(_material, _keywords.EnableStarsShader, atmosphere.StarsCubemap != null);

                    commandBuffer.DrawMesh(GraphicsHelper.GetBlitMesh(true), Matrix4x4.identity, _material, 0, Passes.RenderSky);
                }
            }

            DrasarioSRPProfileMarker.End(ref _marker, commandBuffer);
            return true;
        }

        /// <summary>
        /// Chooses its target the same way ExecuteInternal does: the input textures when both are
        /// valid, otherwise the camera target.
        /// </summary>
        private void RenderDefaultSky(ref ScriptableRenderContext context, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs, bool useRenderTextures, RenderTextureData colorRenderTexture, RenderTextureData depthRenderTexture)
        {
            CommandBufferData commandBufferData = IGraphicsModule.GetCommandBuffer(in moduleParams, in inputs[0]);
            CommandBuffer commandBuffer = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, in commandBufferData);

            if (commandBuffer == null) return;

            if (useRenderTextures)
            {
                commandBuffer.SetRenderTarget(colorRenderTexture.RenderTargetID, depthRenderTexture.RenderTargetID);
            }
            else
            {
                moduleParams.srpCamera.SetupCameraProperties(ref context, commandBuffer);
            }
            // Brightness clamping for the default sky is turned on only for reflection cameras.
            moduleParams.SetKeyword(Keywords.DefaultSkyClampBrightness, moduleParams.camera.cameraType == CameraType.Reflection, commandBuffer);


            RendererList rendererList;
            if (moduleParams.xrPass.enabled)
            {
                if (moduleParams.xrPass.singlePassEnabled)
                {
                    rendererList = context.CreateSkyboxRendererList(moduleParams.camera, moduleParams.xrPass.GetProjMatrix(0), moduleParams.xrPass.GetViewMatrix(0), moduleParams.xrPass.GetProjMatrix(1), moduleParams.xrPass.GetViewMatrix(1));
                    // Uses Multiview when the device supports it, otherwise side-by-side; the mode
                    // is reset to None after the draw so later commands are not rendered in
                    // stereo.
                    commandBuffer.SetSinglePassStereo(SystemInfo.supportsMultiview ? SinglePassStereoMode.Multiview : SinglePassStereoMode.SideBySide);

                }
                else
                {
                    rendererList = context.CreateSkyboxRendererList(moduleParams.camera, moduleParams.xrPass.GetProjMatrix(0), moduleParams.xrPass.GetViewMatrix(0));

                }
                commandBuffer.DrawRendererList(rendererList);
                commandBuffer.SetSinglePassStereo(SinglePassStereoMode.None);

            }
            else
            {
                rendererList = context.CreateSkyboxRendererList(moduleParams.camera);
                commandBuffer.DrawRendererList(rendererList);
            }
        }

        protected override bool ByPassInternal(ref ScriptableRenderContext context, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            // Only the color input at index 1 is forwarded; the depth texture and the flag are not
            // passed on.
            outputs[0] = GraphicsData.Preserve(ref inputs[1]);

            return true;
        }

        /// <summary>
        /// These indices select passes of _shader by position, so they must stay in step with the
        /// pass order in that shader.
        /// </summary>
        private static class Passes
        {
            public readonly static int RenderSky = 0;
            public readonly static int BlitBaked = 1;
        }
    }
}

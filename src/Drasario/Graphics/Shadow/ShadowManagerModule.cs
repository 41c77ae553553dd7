/*
 * Runs the shadow stage of the module chain. The prepare step lets the punctual renderer, and the
 * directional renderer when a main directional light exists, set up their shadows. The execute
 * step draws those shadow maps. If the directional renderer reports that it drew, the step then
 * builds a screen-space shadow texture in one of three ways: by ray tracing, by a compute pass
 * that may fold in contact shadows, or from contact shadows alone. The result is bound globally as
 * _ScreenSpaceShadow, with a white texture when there is none, and is also handed on as the
 * module's single output. Quality assets are read again on every quality change, and the contact
 * and ray-traced renderers are built only when a frame first needs them.
 */
using Drasario.Common;
using Drasario.Graphics.Quality;

using Unity.Collections;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Helpers;
using UnityEngine.Rendering.RenderGraphModule;

namespace Drasario.Graphics.Shadow
{
    /// <summary>Module that handles the directional and punctual shadows</summary>
    public class ShadowManagerModule : IGraphicsModule
    {
        /// <summary>
        /// Owner name given to the render texture allocator when this module gets or releases its
        /// temporary textures.
        /// </summary>
        private static readonly string Identifier = "Lights/ShadowManager";

        /// <summary>
        /// Two keywords are handled here: a global keyword for passes that read the screen-space
        /// shadow texture, and a name that CreateInternal turns into a local keyword on the
        /// screen-space shadow compute shader.
        /// </summary>
        private static class Keywords
        {
            public static readonly GlobalKeyword ScreenSpaceShadowEnabled = GlobalKeyword.Create("DRASARIO_SHADOW_SCREENSPACESHADOW_ENABLED");
            public static readonly string ContactShadows = "DRASARIO_CONTACT_SHADOWS";
        }
        /// <summary>
        /// Cached shader property IDs. _ScreenSpaceShadow is used both as the temporary render
        /// target's ID and as the global texture name that later passes read.
        /// </summary>
        private static class Uniforms
        {
            public static readonly int ScreenSpaceShadowProperty = Shader.PropertyToID("_ScreenSpaceShadow");
            public static readonly int ScreenSpaceShadowTexelSizeProperty = Shader.PropertyToID("_ScreenSpaceShadow_TexelSize");

            public static readonly int DepthTextureProperty = Shader.PropertyToID("_DepthTexture");
            public static readonly int NormalsTextureProperty = Shader.PropertyToID("_GBufferTexture");
            /// <summary>
            /// Bound only when a contact shadow texture was produced, together with the contact
            /// keyword.
            /// </summary>
            public static readonly int ContactShadowTextureProperty = Shader.PropertyToID("_ContactShadowTexture");
            
            /// <summary>
            /// Set each executed frame from the quality asset's composition mode, cast to int.
            /// </summary>
            public static readonly int drasarioGlobal_ShadowCompositionModeProperty = Shader.PropertyToID("drasarioGlobal_ShadowCompositionMode");
        }

        /// <summary>
        /// Holds the ComputeScreenSpaceShadows kernel and is also the shader that owns the
        /// contact-shadow local keyword.
        /// </summary>
        [SerializeField] ComputeShader _screenSpaceShadowShader = null;
        [SerializeField] ComputeShader _contactShadowsShader = null;
        /// <summary>
        /// These three shaders are handed to the hybrid ray-traced renderer when it is first built.
        /// </summary>
        [SerializeField] ComputeShader _hybridRTShadowClassificationShader = null;
        [SerializeField] RayTracingShader _hybridRTShadowRayGenShader = null;
        [SerializeField] ComputeShader _hiZMipPyramidShader = null;
#pragma warning disable 0414
        /// <summary>
        /// Passed to the punctual shadow renderer's constructor in CreateInternal.
        /// </summary>
        [SerializeField] Shader _copyShadowAtlasSlotShader = null;
        /// <summary>
        /// Forwarded to both shadow renderers on every quality change.
        /// </summary>
        [SerializeField] bool _isRenderingReflections = false;
        /// <summary>
        /// Forwarded to every prepare and draw call of the shadow renderers.
        /// </summary>
        [SerializeField] bool _useRenderingLayerMaskTest = true;
#pragma warning restore 0414

        private DirectionalShadowRenderer _directionalShadowRenderer;
        private PunctualShadowRenderer _punctualShadowRenderer;
        /// <summary>
        /// Stays null until the ray-traced path first runs and
        /// LazyInitHybridRTDirectionalShadowsRenderer builds it.
        /// </summary>
        private HybridRayTracedDirectionalShadowRenderer _hybridRTDirectionalShadowRenderer;
        /// <summary>
        /// Built lazily on first use; quality changes and teardown skip it while it is null.
        /// </summary>
        private ContactShadowRenderer _contactShadowRenderer;

        private DrasarioRenderPipelineQuality _pipelineQuality;
        private ShadowQuality _shadowQuality;
        private ShaderQuality _shaderQuality;

        /// <summary>
        /// Validated by LazyInit when the quality asks for screen-space shadows, then dispatched by
        /// GenerateScreenSpaceShadows.
        /// </summary>
        private ComputeKernel _computeScreenSpaceShadowKernel;

        private static readonly string ComputeScreenSpaceShadowsKernelName = "ComputeScreenSpaceShadows";

        private LocalKeyword _contactShadowLocalKeyword;

        private DrasarioSRPProfileMarker _markerContact;
        private DrasarioSRPProfileMarker _markerScreenSpaceShadows;
        private DrasarioSRPProfileMarker _markerRTShadows;

        /// <summary>
        /// The 5 and 1 given to the base equal the five input descriptions and the single output
        /// declared below.
        /// </summary>
        private ShadowManagerModule()
            : base(5, 1)
        {
        }

        /// <summary>
        /// ExecuteInternal indexes inputs by this fixed order: 0 command buffer, 1 depth, 2
        /// normals, 3 depth pyramid, 4 acceleration structure.
        /// </summary>
        protected override void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);                   // CommandBuffer
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true);                  // Depth buffer
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true);                  // Normal buffer
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true);                  // Depth Pyramid
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.AccelerationStructure, true);          // AccelerationStructure
        }
        protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
            graphicsDataTypes[count++] = GraphicsDataType.RenderTexture;
        }

        /// <summary>
        /// Reports creation only when both eagerly built renderers exist, the punctual one reports
        /// itself created, and all three profiler markers are valid. The lazily built contact and
        /// ray-traced renderers play no part in this test.
        /// </summary>
        public override bool IsCreated()
        {
            return _directionalShadowRenderer != null && _punctualShadowRenderer != null && _punctualShadowRenderer.IsCreated() 
                && DrasarioSRPProfileMarker.IsValid(_markerContact) && DrasarioSRPProfileMarker.IsValid(_markerScreenSpaceShadows) && DrasarioSRPProfileMarker.IsValid(_markerRTShadows);
        }

        /// <summary>
        /// Builds the two eager renderers, the contact keyword and the markers, subscribes to
        /// quality changes, then calls the handler once so quality assets are read before the first
        /// frame.
        /// </summary>
        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            _directionalShadowRenderer = new DirectionalShadowRenderer();
            _punctualShadowRenderer = new PunctualShadowRenderer(_copyShadowAtlasSlotShader);

            _contactShadowLocalKeyword = new LocalKeyword(_screenSpaceShadowShader, Keywords.ContactShadows);

            DrasarioSRPProfileMarker.Create(ref _markerContact, ShadowDebugger.MarkerContactShadowsName);
            DrasarioSRPProfileMarker.Create(ref _markerScreenSpaceShadows, ShadowDebugger.MarkerScreenSpaceShadowsName);
            DrasarioSRPProfileMarker.Create(ref _markerRTShadows, ShadowDebugger.MarkerRTShadowsName);

            GraphicsQuality.qualityChangedEventHandlers += OnQualityChanged;
            OnQualityChanged();
            return true;
        }

        /// <summary>
        /// Unsubscribes first so no quality callback can reach renderers that are being released,
        /// then releases and nulls each renderer it holds and destroys the markers.
        /// </summary>
        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            GraphicsQuality.qualityChangedEventHandlers -= OnQualityChanged;
            _pipelineQuality = null;
            _shadowQuality = null;
            if(_directionalShadowRenderer != null)
            {
                _directionalShadowRenderer.Release();
                _directionalShadowRenderer = null;
            }
            if(_punctualShadowRenderer != null)
            {
                _punctualShadowRenderer.Release();
                _punctualShadowRenderer = null;
            }
            if(_contactShadowRenderer != null)
            {
                _contactShadowRenderer.Release();
                _contactShadowRenderer = null;
            }

            DrasarioSRPProfileMarker.Destroy(ref _markerContact);
            DrasarioSRPProfileMarker.Destroy(ref _markerScreenSpaceShadows);
            DrasarioSRPProfileMarker.Destroy(ref _markerRTShadows);
        }

        /// <summary>
        /// Reads the three quality assets again and pushes shadow quality to each existing
        /// renderer. It returns early when IsCreated fails, so a call made before creation is
        /// complete changes nothing.
        /// </summary>
        private void OnQualityChanged()
        {
            if (!IsCreated())
            {
                return;
            }

            _pipelineQuality = GetQuality<DrasarioRenderPipelineQuality>(true);
            _shadowQuality = GetQuality<ShadowQuality>(true);
            _shaderQuality = GetQuality<ShaderQuality>(true);
            _directionalShadowRenderer.OnQualityChanged(_shadowQuality, _isRenderingReflections);
            _punctualShadowRenderer.OnQualityChanged(_shadowQuality, _pipelineQuality, _isRenderingReflections);
            if (_contactShadowRenderer != null)
            {
                _contactShadowRenderer.OnQualityChanged(_shadowQuality);
            }
        }

        /// <summary>
        /// Skips all work when shadow quality is missing or disabled, or when there are no shadowed
        /// lights and no main directional light. Because &amp;&amp; binds tighter than ||,
        /// LightCount 0 with a main directional light still prepares. Past that check, punctual
        /// shadows are always prepared and directional ones only with a main light.
        /// </summary>
        protected override bool PrepareInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, CommandBuffer cmdBuffer, DrasarioSRPCamera camera)
        {
            CullingResults cullingResults = cullingParams.srpCullingResults;
            ref ShadowedLights shadowedLights = ref cullingParams.shadowedLights;
            if (_shadowQuality == null || _shadowQuality.Enabled == false || shadowedLights.LightCount == 0 && !shadowedLights.HasMainDirectionalLight)
            {
                return true;
            }

            _punctualShadowRenderer.PrepareShadows(ref context, in cullingResults, cmdBuffer, in shadowedLights, camera.Camera, _useRenderingLayerMaskTest);
            if (shadowedLights.HasMainDirectionalLight)
            {
                ref var mainDirectionalLight = ref LightsManager.Get(shadowedLights.MainDirectionalLightHandle);
                _directionalShadowRenderer.PrepareShadows(ref context, in cullingResults, cmdBuffer, in mainDirectionalLight, shadowedLights.UnityMainDirectionalLightIndex, camera.Camera, _useRenderingLayerMaskTest);
            }

            return true;
        }

        /// <summary>
        /// Returns false only when kernel validation fails or no command buffer is available. Under
        /// the same skip rule as PrepareInternal, it hands the frame to ByPassInternal instead.
        /// </summary>
        protected override bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            bool debugger = GraphicsModuleDebugger<ShadowDebugger>.IsEnabled();

            CullingResults cullingResults = cullingParams.srpCullingResults;
            ref ShadowedLights shadowedLights = ref cullingParams.shadowedLights;
            if (_shadowQuality == null || _shadowQuality.Enabled == false || shadowedLights.LightCount == 0 && !shadowedLights.HasMainDirectionalLight)
            {
                return ByPassInternal(ref context, in commandBufferDataPool, ref moduleParams, inputs, ref outputs);
            }

            // The screen-space kernel is checked before any command is recorded, so a failure
            // leaves the buffer untouched.
            if (!LazyInit())
            {
                return false;
            }

            CommandBufferData commandBufferData = GetCommandBuffer(in moduleParams, in inputs[0]);
            CommandBuffer cmdBuffer = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, in commandBufferData);
            if (cmdBuffer == null)
            {
                return false;
            }

            // Each requested feature is turned off for this frame when an input it reads is
            // invalid. Screen-space shadows need depth and normals, and contact shadows need depth
            // plus wave intrinsic support.
            bool useScreenSpaceShadow = _shadowQuality.useScreenSpaceShadow;
            if (useScreenSpaceShadow)
            {
                if (!inputs[1].valid || !inputs[2].valid)
                {
                    useScreenSpaceShadow = false;
                }
            }
            bool useContactShadow = _shadowQuality.DirectionalShadowSettings.enableContactShadows && GraphicsHelper.IsWaveInstrinsicSupported();
            if (useContactShadow)
            {
                if (!inputs[1].valid)
                {
                    useContactShadow = false;
                }
            }
            // Needs ray tracing both enabled and supported by the pipeline asset and requested by
            // shadow quality. It then also needs depth, normals, the depth pyramid and a non-null
            // acceleration structure.
            bool useRTDirShadows = GraphicsQuality.renderPipelineAsset.IsRayTracingEnabledAndSupported() && _shadowQuality.RayTracedDirectionalLightShadows;
            RayTracingAccelerationStructure accelerationStructure = null;
            if (useRTDirShadows)
            {
                accelerationStructure = inputs[4].valid ? GetManagedData<RayTracingAccelerationStructure>(in moduleParams, in inputs[4]) : null;
                if (accelerationStructure == null || !inputs[1].valid || !inputs[2].valid || !inputs[3].valid)
                {
                    useRTDirShadows = false;
                }
            }

            cmdBuffer.BeginSample("Shadow Manager");
            // Single-pass XR is stopped while shadow maps are drawn and started again after the
            // punctual pass.
            if (moduleParams.xrPass.enabled)
            {
                moduleParams.xrPass.StopSinglePass(cmdBuffer);
            }

            cmdBuffer.SetGlobalInt(Uniforms.drasarioGlobal_ShadowCompositionModeProperty, (int)_shadowQuality.CompositionMode);

            RenderTextureData screenSpaceShadowTexture;
            // Only the directional renderer's result sets this, so punctual shadows alone never
            // lead to a screen-space shadow texture.
            bool drewDirSpotShadows = false;
            if (shadowedLights.HasMainDirectionalLight)
            {
                ref var mainDirectionalLight = ref LightsManager.Get(shadowedLights.MainDirectionalLightHandle);

                // Depth is optional for the directional draw and is passed as Invalid when input 1
                // is missing.
                RenderTextureData depthTexture = inputs[1].valid ? GetData<RenderTextureData>(in moduleParams, in inputs[1]) : RenderTextureData.Invalid;
                drewDirSpotShadows = _directionalShadowRenderer.DrawShadows(ref context, cmdBuffer, in mainDirectionalLight, shadowedLights.UnityMainDirectionalLightIndex, moduleParams.camera, in cullingResults, _useRenderingLayerMaskTest, ref moduleParams, depthTexture);
            }

            _punctualShadowRenderer.DrawShadows(ref context, cmdBuffer, in shadowedLights, moduleParams.camera, in cullingResults, _useRenderingLayerMaskTest, ref moduleParams);

            // Restore depth bias to default.
            cmdBuffer.SetGlobalDepthBias(0.0f, 0.0f);

            if (moduleParams.xrPass.enabled)
            {
                moduleParams.xrPass.StartSinglePass(cmdBuffer);
            }

            // Stays Invalid unless one of the branches below produces a texture.
            screenSpaceShadowTexture = RenderTextureData.Invalid;
            if (drewDirSpotShadows)
            {
                RenderTextureData depthTexture = GetData<RenderTextureData>(in moduleParams, in inputs[1]);

                // The ray-traced path takes precedence. If its renderer cannot be built, the frame
                // falls back to the contact and compute path in the else branch.
                if (useRTDirShadows && LazyInitHybridRTDirectionalShadowsRenderer())
                {
                    DrasarioSRPProfileMarker.Begin(ref _markerRTShadows, cmdBuffer);
                    RenderTextureData normalsTexture = GetData<RenderTextureData>(in moduleParams, in inputs[2]);
                    RenderTextureData depthPyramid = GetData<RenderTextureData>(in moduleParams, in inputs[3]);
                    screenSpaceShadowTexture = _hybridRTDirectionalShadowRenderer.RenderScreenSpaceShadow(cmdBuffer, moduleParams.camera, moduleParams.srpCamera, depthTexture, normalsTexture, depthPyramid, _directionalShadowRenderer, accelerationStructure);
                    DrasarioSRPProfileMarker.End(ref _markerRTShadows, cmdBuffer);
                }
                else
                {
                    // With contact and screen-space both on, the compute texture folds in the
                    // contact result and the contact texture is then released. With contact on and
                    // screen-space off, the contact texture itself becomes the result. With both
                    // off, the result stays Invalid.
                    RenderTextureData contactShadowData = RenderTextureData.Invalid;
                    if (useContactShadow && LazyInitContactShadowRenderer())
                    {
                        DrasarioSRPProfileMarker.Begin(ref _markerContact, cmdBuffer);
                        contactShadowData = _contactShadowRenderer.DrawShadows(in cmdBuffer, ref cullingParams, depthTexture, moduleParams.camera, moduleParams.srpCamera, _shadowQuality.DirectionalShadowSettings.contactShadowsQuality);
                        DrasarioSRPProfileMarker.End(ref _markerContact, cmdBuffer);
                    }

                    if (useScreenSpaceShadow)
                    {
                        RenderTextureData normalsTexture = GetData<RenderTextureData>(in moduleParams, in inputs[2]);
                        screenSpaceShadowTexture = GenerateScreenSpaceShadows(cmdBuffer, ref moduleParams, depthTexture, normalsTexture, contactShadowData);
                        // The contact texture has been consumed by the dispatch recorded just
                        // above, so it is released at once.
                        if (contactShadowData.IsValid)
                        {
                            RenderTextureAllocator.ReleaseTemporaryRT(cmdBuffer, Identifier, contactShadowData.SafeNameID);
                        }
                    }
                    else
                    {
                        screenSpaceShadowTexture = contactShadowData;
                    }
                }
            }

            // The keyword is on only when screen-space or ray-traced shadows were chosen and a
            // texture came out. A texture from contact shadows alone is still bound below, but the
            // keyword stays off.
            moduleParams.SetKeyword(Keywords.ScreenSpaceShadowEnabled, (useScreenSpaceShadow || useRTDirShadows) && screenSpaceShadowTexture.IsValid, cmdBuffer);
            // Binding the white texture when nothing was produced keeps _ScreenSpaceShadow bound
            // to a constant-1 texture for later passes.
            cmdBuffer.SetGlobalTexture(Uniforms.ScreenSpaceShadowProperty, screenSpaceShadowTexture.IsValid ? screenSpaceShadowTexture.RenderTargetID : Texture2D.whiteTexture);
            cmdBuffer.EndSample("Shadow Manager");
            // Camera properties are applied to the buffer again after the shadow passes, so later
            // passes work from the camera's settings.
            moduleParams.srpCamera.SetupCameraProperties(ref context, cmdBuffer);

            // A valid texture is output together with its command buffer data; an invalid one is
            // output on its own.
            if (!screenSpaceShadowTexture.IsValid)
            {
                outputs[0] = CreateData(in moduleParams, RenderTextureData.Invalid);
            }
            else
            {
                outputs[0] = CreateData(in moduleParams, screenSpaceShadowTexture, commandBufferData);
            }
            return true;
        }

        /// <summary>
        /// Validates the kernel whenever quality asks for screen-space shadows, even if missing
        /// inputs later turn the feature off for this frame. Every other configuration returns
        /// true.
        /// </summary>
        private bool LazyInit()
        {
            if (_shadowQuality.useScreenSpaceShadow && !ComputeKernel.Validate(ref _computeScreenSpaceShadowKernel, _screenSpaceShadowShader, ComputeScreenSpaceShadowsKernelName))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The field is passed by ref so GetOrCreate can keep the renderer. A false result means
        /// contact shadows are skipped this frame.
        /// </summary>
        private bool LazyInitContactShadowRenderer()
        {
            return ContactShadowRenderer.GetOrCreate(ref _contactShadowRenderer, _contactShadowsShader, _shadowQuality);
        }

        /// <summary>
        /// Same pattern for the ray-traced renderer. A false result sends the frame to the contact
        /// and compute path.
        /// </summary>
        private bool LazyInitHybridRTDirectionalShadowsRenderer()
        {
            return HybridRayTracedDirectionalShadowRenderer.GetOrCreate(ref _hybridRTDirectionalShadowRenderer, _hybridRTShadowClassificationShader, _hiZMipPyramidShader, _hybridRTShadowRayGenShader);
        }

        /// <summary>
        /// Used when shadows are skipped. It binds a white _ScreenSpaceShadow and an invalid output
        /// before the base bypass runs, so later passes still find a texture under that name.
        /// Returns false when no command buffer is available.
        /// </summary>
        protected override bool ByPassInternal(ref ScriptableRenderContext context, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            CommandBufferData commandBufferData = GetCommandBuffer(in moduleParams, in inputs[0]);
            CommandBuffer cmdBuffer = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, in commandBufferData);
            if (cmdBuffer == null)
            {
                return false;
            }

            cmdBuffer.SetGlobalTexture(Uniforms.ScreenSpaceShadowProperty, Texture2D.whiteTexture);
            outputs[0] = CreateData(in moduleParams, RenderTextureData.Invalid);

            return base.ByPassInternal(ref context, in commandBufferDataPool, ref moduleParams, inputs, ref outputs);
        }

        /// <summary>
        /// Allocates a temporary RGBA8 texture at the depth texture's size and records one compute
        /// dispatch that writes shadows into it from depth, normals and an optional contact
        /// texture. The returned data refers to that texture by the _ScreenSpaceShadow ID, and it
        /// is not released here.
        /// </summary>
        private RenderTextureData GenerateScreenSpaceShadows(CommandBuffer cmdBuffer, ref GraphicsModuleParams moduleParams, RenderTextureData depthTexture, RenderTextureData normalsTexture, RenderTextureData contactShadowTexture)
        {
            int width = depthTexture.Descriptor.width;
            int height = depthTexture.Descriptor.height;
            // The new texture copies the depth texture's dynamic-scale flag so both follow the
            // same resolution scaling.
            bool useDynamicResolutionScale = depthTexture.Descriptor.useDynamicScale;

            // Generate screen space shadows
            RenderTextureDescriptor screenSpaceShadowDescriptor = new RenderTextureDescriptor(width, height, GraphicsFormat.R8G8B8A8_UNorm, 0)
            {
                dimension = TextureDimension.Tex2D,
                enableRandomWrite = true,
                useDynamicScale = useDynamicResolutionScale
            };
            // Random write is enabled because the compute kernel writes into this texture; point
            // filtering is requested.
            RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier, Uniforms.ScreenSpaceShadowProperty, screenSpaceShadowDescriptor, true, FilterMode.Point);

            // Compute dispatch size.
            Vector2Int drsSize = DynamicResolutionScaler.GetDRSSize(width, height, useDynamicResolutionScale);

            cmdBuffer.BeginSample("Generate ScreenSpaceShadows");
            DrasarioSRPProfileMarker.Begin(ref _markerScreenSpaceShadows, cmdBuffer);

            // Filtering is enabled just for this dispatch and disabled again after it, using the
            // same quality setting both times.
            ShadowUtility.EnableFiltering(cmdBuffer, _shadowQuality.ScreenSpaceShadowsFiltering, ref moduleParams);
            // The contact keyword is set on every call, in one direction or the other, so a
            // variant chosen on an earlier frame never carries over.
            if (contactShadowTexture.IsValid)
            {
                cmdBuffer.EnableKeyword(_screenSpaceShadowShader, ref _contactShadowLocalKeyword);
                _computeScreenSpaceShadowKernel.SetComputeTextureParam(cmdBuffer, Uniforms.ContactShadowTextureProperty, contactShadowTexture.RenderTargetID);
            }
            else
            {
                cmdBuffer.DisableKeyword(_screenSpaceShadowShader, ref _contactShadowLocalKeyword);
            }
            // Texel size comes from the scaled size drsSize rather than the descriptor's full
            // size, matching the extent passed to the dispatch.
            cmdBuffer.SetComputeVectorParam(_screenSpaceShadowShader, Uniforms.ScreenSpaceShadowTexelSizeProperty, TextureHelper.GetTextureTexelSize(drsSize));
            _computeScreenSpaceShadowKernel.SetComputeTextureParam(cmdBuffer, Uniforms.DepthTextureProperty, depthTexture.RenderTargetID);
            _computeScreenSpaceShadowKernel.SetComputeTextureParam(cmdBuffer, Uniforms.NormalsTextureProperty, normalsTexture.RenderTargetID);
            _computeScreenSpaceShadowKernel.SetComputeTextureParam(cmdBuffer, Uniforms.ScreenSpaceShadowProperty, RenderTextureAllocator.RenderTargetID(Uniforms.ScreenSpaceShadowProperty));
            // The dispatch extent is drsSize, the scaled size, not the full texture width and
            // height.
            _computeScreenSpaceShadowKernel.CeilDispatch(cmdBuffer, drsSize);
            DrasarioSRPProfileMarker.End(ref _markerScreenSpaceShadows, cmdBuffer);
            ShadowUtility.DisableFiltering(cmdBuffer, _shadowQuality.ScreenSpaceShadowsFiltering, ref moduleParams);

            cmdBuffer.EndSample("Generate ScreenSpaceShadows");
            return new RenderTextureData(Uniforms.ScreenSpaceShadowProperty, screenSpaceShadowDescriptor, true);
        }
    }
}

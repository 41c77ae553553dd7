using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Experimental.Rendering;
using Drasario.Common;
using Drasario.Common.Quality;
using Unity.Profiling;
using Unity.Collections;
using Drasario.Graphics.AntiAliasing;
using Drasario.Graphics.Quality;
using Drasario.Graphics.Streamline;
using Drasario.Graphics.HDR;
using System.Runtime.CompilerServices;
using System.Linq;
using Drasario.Graphics.Denoisers;
using Unity.Collections.LowLevel.Unsafe;

namespace Drasario.Graphics
{
    public class DrasarioRenderPipeline : RenderPipeline
    {
		// -----------------------------------------------------------------------------------------
		// Static Fields
		// -----------------------------------------------------------------------------------------

		public static int RenderedFrameIndex { get { return _renderedFrameIndex; } }

		/// <summary>
		/// Static, so it is shared by every pipeline instance. -1 means nothing has been rendered
		/// yet; the constructor resets it to -1, and Render overwrites it whenever
		/// DrasarioRenderPipelineEvent.FrameIndex differs from it.
		/// </summary>
		private static int _renderedFrameIndex = -1;

		public static bool IsFlushing { get { return false; } }

		/// <summary>
		/// Maximum inputs that can be read per data type
		/// </summary>
		public const int MaxInputDatas = 16;
        /// <summary>
        /// Maximum outputs that can be written per data type
        /// </summary>
        public const int MaxOutputDatas = 16;
        /// <summary>
        /// Maximum size per data working buffer
        /// </summary>
        public const int GraphicsDataBufferSize = 262144;

		// -----------------------------------------------------------------------------------------
		// Fields
		// -----------------------------------------------------------------------------------------

		private DrasarioRenderPipelineAsset _asset;

		public DrasarioRenderPipelineAsset Asset { get { return _asset; } }

        /// <summary>
        /// Starts as Invalid and is replaced in the constructor by the handle registered under
        /// "RenderPipeline". Render uses it to fetch the one command buffer shared by every camera
        /// and by the final composition, and it is also handed to modules as mainCommandBuffer.
        /// </summary>
        private CommandBufferData _commandBufferData = CommandBufferData.Invalid;
        /// <summary>
        /// Created with room for MaxCommandBufferInPool entries. It is passed by ref to every
        /// Framegraph Create and Dispose call and by in to Execute, so it must outlive every
        /// framegraph; Dispose frees it last.
        /// </summary>
        private CommandBufferDataPool _commandBufferDataPool;

        /// <summary>
        /// A struct field inside this class, so Render and Dispose pin it with fixed to take its
        /// address for the modules.
        /// </summary>
        private GraphicsDataBuffer _graphicsDataBuffer;
        /// <summary>
        /// These input and output slot arrays are allocated once and reused for every camera's
        /// framegraph Execute call.
        /// </summary>
        private GraphicsData[] _inputs = new GraphicsData[MaxInputDatas];
        private GraphicsData[] _outputs = new GraphicsData[MaxOutputDatas];

        private const int MaxCommandBufferInPool = 64;

		/// <summary>
		/// A cache entry for a camera's custom framegraph. LastUseFrameIndex is refreshed each time
		/// GetFramegraph hands the graph out, and ReleaseUnusedFramegraphsFromCache compares it
		/// with RenderedFrameIndex to decide eviction.
		/// </summary>
		private struct CameraFramegraphData
		{
			public int LastUseFrameIndex;
			public Framegraph Framegraph;
		}
		
		/// <summary>
		/// Holds the framegraph currently in use for each default slot. GetDefaultFramegraph
		/// disposes a slot's old graph when the asset or the quality settings point that slot at a
		/// different one.
		/// </summary>
		private struct DefaultFramegraphs
		{
			public Framegraph preview;
			public Framegraph ui;
			public Framegraph reflections;
			public Framegraph framegraph;
		}
		
		private DefaultFramegraphs			_defaultFramegraphs;
		/// <summary>
		/// Keyed by the custom framegraph's instance ID, so cameras sharing the same custom graph
		/// share one entry.
		/// </summary>
		private Dictionary<int, CameraFramegraphData>	_customFramegraphs;
		/// <summary>
		/// A scratch list of keys to evict. The dictionary cannot be modified while it is being
		/// enumerated, so removal happens in a second loop.
		/// </summary>
		private List<int>					_customFramegraphsToRelease;

        /// <summary>
        /// Profiler markers keyed by camera instance ID. GetCameraProfilerMarker clears the whole
        /// map once it holds MaxCameraProfilerMarkers entries.
        /// </summary>
        private Dictionary<int, ProfilerMarker> _cameraProfilerMarkers = new(8);
		private const int MaxCameraProfilerMarkers = 64;

		private FrameTiming _frameTiming;

		private QualityManager _qualityManager;
		/// <summary>
		/// Remembers that a QualityManager was seen, so CheckIfQualityManagerChanged can react once
		/// when that instance disappears.
		/// </summary>
		private bool _hasQualityManager = false;

		private ShaderQuality _shaderQuality;
		/// <summary>
		/// Each _last field holds the quality object whose settings or keywords are currently
		/// applied. The Update methods compare it with the newly fetched object and undo its
		/// effects before applying the new one.
		/// </summary>
		private ShaderQuality _lastShaderQuality;
		private TexturesQuality _texturesQuality;
		private TexturesQuality _lastTexturesQuality;
		private ShaderKeywordsQuality _shaderKeywordsQuality;
		private ShaderKeywordsQuality _lastShaderKeywordsQuality;
		private DrasarioRenderPipelineQuality _quality;
		private ReflectionProbesQuality _reflectionProbesQuality;
		private AntiAliasingQuality _antiAliasingQuality;
		private ResolutionScalingQuality _resolutionScalingQuality;

		/// <summary>
		/// Created in PreUpdate while HDR output or the UI compositer is enabled. It is never added
		/// to the XR layout, and its presence in Render's camera list triggers the composition
		/// step.
		/// </summary>
		private Camera _finalCompositerDummyCamera;
		/// <summary>
		/// Sized to Screen and formatted for HDR or SDR. Final compositer cameras render into it
		/// instead of the camera target.
		/// </summary>
		private RenderTexture _finalCompositerTemporaryBackbuffer;
		/// <summary>
		/// Reset at the start of each Render. It becomes true when any camera rendered into the
		/// temporary backbuffer; when it is false, the backbuffer is cleared before composition.
		/// </summary>
		private bool _temporaryBackbufferWritten;

		/// <summary>
		/// A single instance reused across cameras. Render overwrites its camera, command buffer,
		/// data buffer, XR pass and backbuffer fields before every framegraph execution.
		/// </summary>
		private GraphicsModuleParams _moduleParams = GraphicsModuleParams.Default;

		/// <summary>
		/// Static and shared across pipeline instances. They are created either by the constructor
		/// or lazily by Flush, and Dispose destroys them.
		/// </summary>
		private static RenderTexture _flushSrcTexture = null;
		private static Texture2D _flushTexture = null;

		// -----------------------------------------------------------------------------------------
		// Structure
		// -----------------------------------------------------------------------------------------

		public DrasarioRenderPipeline(DrasarioRenderPipelineAsset asset)
        {
            // _asset must be set first because almost every step below reads it, including
            // OnQualityChanged.
            _asset = asset;
			// Holds exactly one AdaptiveProbeScaleOffset element, copied by size through
			// UnsafeUtility.SizeOf.
			_dummyAdaptiveProbeScaleOffsetBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured | GraphicsBuffer.Target.CopyDestination, 
				1, UnsafeUtility.SizeOf<AdaptiveProbeScaleOffset>());
			_dummyAdaptiveProbeScaleOffsetBuffer.name = "_dummyAdaptiveProbeScaleOffsetBuffer";
			// These asset toggles are copied into global GraphicsSettings only here; Render does
			// not reapply them.
			GraphicsSettings.useScriptableRenderPipelineBatching = _asset.enableSRPBatcher;
			GraphicsSettings.lightsUseColorTemperature = _asset.enableLightColorTemperature;
			GraphicsSettings.lightsUseLinearIntensity = _asset.enableLightLinearIntensity;
			
			// supportedRenderingFeatures
			var supportedRenderingFeatures = SupportedRenderingFeatures.active;
			// SupportedRenderingFeatures is a class, so these assignments modify the active
			// feature set in place.
			supportedRenderingFeatures.supportsHDR = true;
			// Lightmap mixed mode defaults to IndirectOnly, and only IndirectOnly and Shadowmask
			// are offered as choices.
			supportedRenderingFeatures.defaultMixedLightingModes = SupportedRenderingFeatures.LightmapMixedBakeModes.IndirectOnly;
			supportedRenderingFeatures.mixedLightingModes = SupportedRenderingFeatures.LightmapMixedBakeModes.IndirectOnly |
				SupportedRenderingFeatures.LightmapMixedBakeModes.Shadowmask;
			supportedRenderingFeatures.ambientProbeBaking = false;
			supportedRenderingFeatures.defaultReflectionProbeBaking = false;
			supportedRenderingFeatures.overridesFog = true;
			supportedRenderingFeatures.overridesOtherLightingSettings = true;
			supportedRenderingFeatures.overridesRealtimeReflectionProbes = true;
			supportedRenderingFeatures.overridesEnableLODCrossFade = true;
			supportedRenderingFeatures.reflectionProbeModes = SupportedRenderingFeatures.ReflectionProbeModes.None;
			supportedRenderingFeatures.reflectionProbesBlendDistance = false;
			supportedRenderingFeatures.reflectionProbes = false;
			supportedRenderingFeatures.rendererProbes = false;
			supportedRenderingFeatures.receiveShadows = false;
			supportedRenderingFeatures.lightProbeProxyVolumes = false;
			supportedRenderingFeatures.enlighten = false;
			
			// DebugManager
			DebugManager.instance.enableRuntimeUI = false;
			
			// Allocate static resources
			if (_flushTexture == null)
		    {
			    _flushSrcTexture = new RenderTexture(1, 1, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
				_flushSrcTexture.name = "_flushSrcTexture";
				_flushSrcTexture.hideFlags = HideFlags.HideAndDontSave;

				_flushTexture = new Texture2D(1, 1, TextureFormat.ARGB32, false);
				_flushTexture.name = "_flushTexture";
				_flushTexture.hideFlags = HideFlags.HideAndDontSave;
			}

			// RenderTextureAllocator
			RenderTextureAllocator.Create();

			// Adaptive Probe Volume
			_adaptiveProbesManager = new();
			// Applies the asset's adaptive probe volume settings right after the manager is
			// created.
			_adaptiveProbesManager.ApplyAdaptiveProbeVolumesSettings(_asset);

			// Graphics Quality
			GraphicsQuality.Initialize(_asset);
			// Must come after GraphicsQuality.Initialize, because it reads qualities from it, and
			// after the flush textures exist, because it calls Flush.
			OnQualityChanged();

			// HDR Output
			HDROutputUtility.Initialize();

            // Allocate command buffers
			_commandBufferDataPool = CommandBufferDataPool.Create(MaxCommandBufferInPool);
			// The pool must exist before the command buffer can be registered into it.
			_commandBufferData = CommandBufferDataPool.RegisterCommandBuffer(ref _commandBufferDataPool, "RenderPipeline");
			
			// Framegraphs
			_customFramegraphs = new Dictionary<int, CameraFramegraphData>(4);
			_customFramegraphsToRelease = new List<int>(4);
			
			// Allocate graphics data buffer
			_graphicsDataBuffer = GraphicsDataBuffer.Create(GraphicsDataBufferSize, Allocator.Persistent);
			
			// Misc
			_renderedFrameIndex = -1;

			_frameTiming = new();

			// Dispose later releases this scaler, and PreUpdate updates it once per frame.
			DynamicResolutionScaler.Create();

			// XR System
			XRSystem.Initialize(CreateXRPass, _asset.xrOcclusionMeshShader, _asset.xrMirrorViewShader);

			// Streamline
			StreamlinePlugin.Create();
			
			// XeSS
			Drasario.Graphics.XESS.XESSPlugin.Create();
			
			// FSR
			Drasario.Graphics.FSR.FSRPlugin.Create();
			
			// 2DLSS
			Drasario.Graphics.Switch2DLSS.Switch2DLSSPlugin.Create();
        }

		// -----------------------------------------------------------------------------------------
		// Methods
		// -----------------------------------------------------------------------------------------

		public static ComputeShader FindComputeShader(string name)
		{
			// Returns null when the active pipeline is not this type or has no asset.
			var pipeline = RenderPipelineManager.currentPipeline as DrasarioRenderPipeline;
			return pipeline?.Asset?.FindComputeShader(name);
		}

		/// <summary>
		/// Flush GPU.
		/// </summary>
		public static void Flush()
		{
			// Initialize flush textures if not done yet
			if (_flushTexture == null)
            {
			    // Lazy creation lets Flush run even when no pipeline constructor has created the
			    // textures.
			    _flushSrcTexture = new RenderTexture(1, 1, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
				_flushSrcTexture.name = "_flushSrcTexture";
				_flushSrcTexture.hideFlags = HideFlags.HideAndDontSave;

				_flushTexture = new Texture2D(1, 1, TextureFormat.ARGB32, false);
				_flushTexture.name = "_flushTexture";
				_flushTexture.hideFlags = HideFlags.HideAndDontSave;
			}
			
			// Clear render targets and make a dummy render target
            UnityEngine.Graphics.ClearRandomWriteTargets();
            // Binds a 1x1 target so the following ReadPixels copies from the GPU to the CPU. The
            // CPU must wait for queued GPU work before reading, which is what makes this a flush.
            UnityEngine.Graphics.SetRenderTarget(_flushSrcTexture);

			// Read dummy render target
			_flushTexture.ReadPixels(new Rect(0, 0, 1, 1), 0, 0);

			// Reset the render target
			UnityEngine.Graphics.SetRenderTarget((RenderTexture)null);
		}
		
		/// <summary>
		/// Unity may call this several times in one frame, for example once per editor view. Work
		/// tied to a frame runs only when the frame index has changed. The order is: pick up
		/// quality, run per-frame upkeep, collect cameras into the XR layout, render each active
		/// pass, compose HDR and UI, then run post-frame upkeep.
		/// </summary>
		protected override void Render(ScriptableRenderContext context, List<Camera> cameras)
		{
			// Runs first so a QualityManager that appeared or vanished updates quality before
			// anything reads it.
			CheckIfQualityManagerChanged();

			// When neither multi shadow probes nor irradiance probes are active, the dummy buffer
			// stands in for the scale-offset buffer.
			if(!Shader.IsKeywordEnabled(ShadowProbeShaderUtil.Keywords.MultiEnabled)
				&& !IrradianceProbeShaderUtils.Enabled)
			{
				Shader.SetGlobalBuffer(AdaptiveProbeShaderUtils.Uniforms.ScaleOffsetBufferProp, _dummyAdaptiveProbeScaleOffsetBuffer);
			}
			
			if (_asset.enableProfiling)
			{
				new ProfilerMarker("DrasarioRenderPipeline.Render");
			}

			// Begin context rendering
			BeginContextRendering(context, cameras);

			// True only on the first Render call for a given
			// DrasarioRenderPipelineEvent.FrameIndex. It gates PreUpdate and PostUpdate so they
			// run once per frame.
			bool newFrame = false;

			// Update the render frame index
			if(_renderedFrameIndex != DrasarioRenderPipelineEvent.FrameIndex)
			{
				// FrameIndex is cast to int for the static index; the comparison above works
				// against the uncast value.
				_renderedFrameIndex = (int)DrasarioRenderPipelineEvent.FrameIndex;
				newFrame = true;
			}

			// Update rendering debugger
			DrasarioRenderingDebugger.Update(newFrame);

			// Update native resource disposer
			NativeResourceDisposer.Update();

			// NativeGraphics Plugin
			if(NativeFallbackHelper.IsNativeSupported())
			{
				// Unlike PreUpdate, this runs on every Render call, not just the first call of a
				// frame.
				NativeGraphicsPlugin.BeginFrame();
			}

			// Pre update
			if(newFrame)
			{
				// Must precede the camera loop, because it creates the compositer camera and
				// resizes the temporary backbuffer that the loop and the composition use.
				PreUpdate(context);
			}

			// Cameras are added to this layout first; the render loop then iterates its active
			// passes, not the raw list.
			XRLayout layout = XRSystem.NewLayout();
			
			// Rendering features
			SupportedRenderingFeatures.active.rendersUIOverlay 
                = HDROutputUtility.IsHDROutputAvailableAndEnabled || GraphicsQuality.renderPipelineAsset.enableUICompositer;
            
			// Push global shader properties
			_asset.shaderProperties.SetGlobalShaderProperties();

			// Add a camera to the XR layout
			int camerasCount = cameras.Count;
            // Cameras that are null or have a zero-sized pixel area are skipped. For example, a
            // Game camera with no DrasarioSRPCamera is still added and receives the component
            // below, but a Reflection camera without one is left out.
            for (int i = 0; i < camerasCount; ++i)
            {
                Camera camera = cameras[i];

				// Camera should not be null.
				if(camera == null)
					continue;

				// Camera pixel area should not be null.
				if(camera.pixelWidth == 0 || camera.pixelHeight == 0)
					continue;

				// Cameras that are set to render into texture or reflection probes cameras can't be stereo-rendered.
				DrasarioSRPCamera drasarioSRPCamera = camera.GetComponent<DrasarioSRPCamera>();
				// Reflection cameras join the layout only when they carry a DrasarioSRPCamera. All
				// other camera types are always added.
				if(camera.cameraType != CameraType.Reflection || drasarioSRPCamera != null)
				{
					// Single-pass stereo is requested only for stereo cameras that draw to the
					// screen, never for cameras with a target texture.
					bool singlePassStereo = camera.targetTexture == null && camera.stereoEnabled;
					// The dummy compositer camera never renders a pass of its own; it is handled
					// after the loop.
					if(camera != _finalCompositerDummyCamera)
					{
						layout.AddCamera(camera, singlePassStereo);
					}
				}
            }
			
			// Cleared on every call so a backbuffer written in an earlier call does not skip the
			// clear before composition.
			_temporaryBackbufferWritten = false;
			
			// Iterate only the rendered cameras
            foreach (var (camera, xrPass) in layout.GetActivePasses())
            {
				// Get profiler marker
				if (_asset.enableProfiling)
				{
					GetCameraProfilerMarker(camera);
				}
				
				// Begin camera rendering
				BeginCameraRendering(context, camera);
				
				// Get the camera SRP component (and add component if missing)
				DrasarioSRPCamera drasarioSRPCamera = camera.GetComponent<DrasarioSRPCamera>();
				// Any camera lacking the component gets one added at runtime, but the warning is
				// logged only for Game cameras.
				if(drasarioSRPCamera == null)
				{
					drasarioSRPCamera = camera.gameObject.AddComponent<DrasarioSRPCamera>();

					// Log warning
					if(camera.cameraType == CameraType.Game)
						IDrasarioLogger.LogWarning<GraphicsLogTag>(GetType().Name, $"Adding an DrasarioSRPCamera component to camera '{camera.name}'. Settings might be wrong, you should add it manually to ensure proper behaviour.");
				}

				// Mark the camera rendered
				drasarioSRPCamera.MarkRendered(_renderedFrameIndex);

                // When no framegraph is available, the camera draws nothing, but End camera
                // rendering and Submit still run for it.
                if (GetFramegraph(out Framegraph framegraph, camera, drasarioSRPCamera))
                {
					// The same pooled buffer serves every camera; it is executed and cleared
					// before the next camera uses it.
					CommandBuffer cmd = CommandBufferDataPool.GetCommandBuffer(in _commandBufferDataPool, in _commandBufferData);
					
					// Adaptive probes
					_adaptiveProbesManager.Prepare(cmd, camera, drasarioSRPCamera);
					
					// Update stereo matrices
					if(xrPass.enabled)
					{
						// Stereo matrices are written before the XR render target is bound, so the
						// framegraph sees both.
						UpdateCameraStereoMatrices(cmd, camera, xrPass);
						cmd.SetRenderTarget(xrPass.renderTarget);
					}
					
					{
						// Begin camera rendering
						if(drasarioSRPCamera != null
							   && !Drasario.Graphics.GraphicsHelper.IsUICamera(camera))
						{
							// UI cameras take the else branch and get only basic camera
							// properties, without the anti-aliasing and resolution scaling setup.
							drasarioSRPCamera.BeginCameraRendering(ref context, cmd, camera, xrPass, 
								_antiAliasingQuality, _resolutionScalingQuality);
						}
						else
						{
							// Setup basic camera properties in order to be compatible with native APIs like Streamline
							context.SetupCameraProperties(camera, false);
						}

						//  Update graphics data buffer.
						unsafe
						{
							// Pinning gives a stable address for the struct field so it can be
							// stored in _moduleParams for the modules.
							fixed(GraphicsDataBuffer* graphicsDataBuffer = &_graphicsDataBuffer)
							{
								_moduleParams.camera = camera;
								_moduleParams.srpCamera = drasarioSRPCamera;
								_moduleParams.mainCommandBuffer = _commandBufferData;
								_moduleParams.graphicsDataBuffer = graphicsDataBuffer;
								_moduleParams.xrPass = xrPass;

								// For example, with HDR output on, a Game camera without a target
								// texture renders into the temporary backbuffer, while a camera
								// with a target texture keeps CameraTarget.
								bool is_final_compositer_camera = _finalCompositerTemporaryBackbuffer != null && IsFinalCompositerCamera(camera);
								if(is_final_compositer_camera)
								{
									_moduleParams.backbufferRenderTargetID = _finalCompositerTemporaryBackbuffer;
									_moduleParams.backbufferGraphicsFormat = _finalCompositerTemporaryBackbuffer.graphicsFormat;
									_moduleParams.backbufferIsIntermediateTexture = true;
									_temporaryBackbufferWritten = true;
								}
								else
								{
									_moduleParams.backbufferRenderTargetID = BuiltinRenderTextureType.CameraTarget;
									// The backbuffer format is the target texture's format when
									// there is one, otherwise the default render texture format in
									// its sRGB variant.
									_moduleParams.backbufferGraphicsFormat = camera.targetTexture != null ? 
										camera.targetTexture.graphicsFormat : GraphicsFormatUtility.GetGraphicsFormat(RenderTextureFormat.Default, true);
									_moduleParams.backbufferIsIntermediateTexture = false;
								}

								// A fresh culling parameter block is created per camera, so one
								// camera's results never reach the next.
								GraphicsCullingParams cullData = new();

								// The debugger should bind its render texture BEFORE the XR pass, so XESS will allocate it and work correctly.
								bool debugRenderTexture = DrasarioRenderingDebugger.PreRender(cmd, camera);
								if (debugRenderTexture)
								{
									RenderTextureDebug.Begin(cmd, camera, _asset.debugRenderTextureShader, _asset.debugBlendShader);
								}
						
								// Execute frame graph
								xrPass.StartSinglePass(cmd);
								{
									// Runs every module of the graph, reading the shared inputs
									// and writing the outputs, against the shared module
									// parameters.
									framegraph.Execute(ref context, ref cullData, in _commandBufferDataPool, ref _moduleParams, _inputs, ref _outputs);
								}
								xrPass.StopSinglePass(cmd);

								// The debugger should unbind its render texture WITHOUT the XR pass, so backbuffer copy will work.
								if (DrasarioRenderingDebugger.PostRender(cmd, camera))
								{
									RenderTextureDebug.End(cmd, _moduleParams.backbufferRenderTargetID);
								}

								// This prevents any bleeding to other camera rendering.
								_moduleParams.ClearKeywords(cmd);
				
								// This prevents any bleeding to other camera rendering.
								cmd.DisableScissorRect();

								// Execute command buffers
								context.ExecuteCommandBuffer(cmd);
								// Clearing after execution keeps this camera's commands from being
								// replayed with the next camera.
								cmd.Clear();
							}
						}

						// Mirror view
						if(camera.stereoEnabled)
						{
							// Uses the same command buffer, which was emptied just above, and
							// executes and clears it again.
							XRSystem.RenderMirrorView(cmd, camera);
							context.ExecuteCommandBuffer(cmd);
							cmd.Clear();
						}
					}
                }

				// End camera rendering
				RenderPipeline.EndCameraRendering(context, camera);

				// Submit Context
				context.Submit();
            }

			// Compose HDR and UI
			if(cameras.IndexOf(_finalCompositerDummyCamera) != -1)
			{
				// The dummy camera appears in the list only while PreUpdate keeps it alive, so
				// this step runs only when HDR output or the UI compositer is on.
				CommandBuffer cmd = CommandBufferDataPool.GetCommandBuffer(in _commandBufferDataPool, in _commandBufferData);
				{
					// Allocate the UI texture next to the temporary backbuffer to maximize RenderTexture pooling efficiency.
					UICompositer.AllocateUITexture(out RenderTargetIdentifier uiOverlayTextureID, cmd);

					// Clear backbuffer if there are no graphs.
					if(!_temporaryBackbufferWritten)
					{
						// Clears color and depth to transparent black so composition never reads
						// stale pixels from an earlier frame.
						cmd.SetRenderTarget(_finalCompositerTemporaryBackbuffer);
						cmd.ClearRenderTarget(true, true, Color.clear);
					}
					
					// Compose the camera overlay UI graphs.
					UICompositer.ComposeUITexture(uiOverlayTextureID, _finalCompositerTemporaryBackbuffer, 
						context, _finalCompositerDummyCamera, cmd);

					// Compose to final backbuffer.
					FinalCompositer.ComposeFinalBackbuffer(_finalCompositerTemporaryBackbuffer, uiOverlayTextureID, 
						context, _finalCompositerDummyCamera, cmd);
					
					// Release the UI texture.
					UICompositer.ReleaseUITexture(cmd);

					// Everything from UI allocation to release runs in one command buffer
					// submission.
					context.ExecuteCommandBuffer(cmd);
					cmd.Clear();
				}
				context.Submit();
			}
			
			// End XR layout
			XRSystem.EndLayout();

			// End context rendering
			EndContextRendering(context, cameras);
			
			// Post update
			if(newFrame)
			{
				// Runs after EndContextRendering and only on the first call of a frame, matching
				// PreUpdate.
				PostUpdate(context);
			}
        }

		/// <summary>
		/// Required by the abstract base class; frames are rendered by the List&lt;Camera&gt;
		/// overload above.
		/// </summary>
		protected override void Render(ScriptableRenderContext context, Camera[] cameras)
		{
		}

		/// <summary>
		/// Per-frame upkeep, run once per new frame index: timing, dynamic resolution, plugins and
		/// the light, decal and reflection probe managers update in this order. It then prepares
		/// the compositer resources.
		/// </summary>
		private void PreUpdate(ScriptableRenderContext context)
		{
			_frameTiming.Update();

			DynamicResolutionScaler.Update();

			GraphicsGameObjectContainer.Update();

			NRDDenoiserPlugin.Update();
			
			StreamlinePlugin.Update(ref context);
			
			Drasario.Graphics.XESS.XESSPlugin.Update(ref context);
			
			Drasario.Graphics.FSR.FSRPlugin.Update(ref context);
			
			Drasario.Graphics.Switch2DLSS.Switch2DLSSPlugin.Update(ref context);

			// Lights
			if(_asset.enableProfiling)
			{
				LightsManager.Update();
			}
			else
			{
				LightsManager.Update();
			}

			// Decals
			if(_asset.enableProfiling)
			{
				DecalManager.Update(context);
			}
			else
			{
				DecalManager.Update(context);
			}

			// Reflection probes
			if(_asset.enableProfiling)
			{
				ReflectionProbesManager.PreUpdate(context);
			}
			else
			{
				ReflectionProbesManager.PreUpdate(context);	
			}

			// Uses the same condition as the rendersUIOverlay flag set in Render and the teardown
			// in PostUpdate.
			if(HDROutputUtility.IsHDROutputAvailableAndEnabled || GraphicsQuality.renderPipelineAsset.enableUICompositer)
			{
				// HDR compositer
				if (_finalCompositerDummyCamera == null)
				{
					// The hidden camera has a culling mask of 0 and a clear flag of Nothing, so it
					// draws no scene content. A depth of float.MaxValue sorts it after all other
					// cameras.
					var hdrCompositerObject = new GameObject("FinalCompositerDummyCamera", typeof(Camera));
					hdrCompositerObject.hideFlags = HideFlags.HideAndDontSave;
					_finalCompositerDummyCamera = hdrCompositerObject.GetComponent<Camera>();
					_finalCompositerDummyCamera.cullingMask = 0;
					_finalCompositerDummyCamera.clearFlags = CameraClearFlags.Nothing;
					_finalCompositerDummyCamera.useOcclusionCulling = false;
					_finalCompositerDummyCamera.nearClipPlane = 0.01f;
					_finalCompositerDummyCamera.farClipPlane = 0.02f;
					_finalCompositerDummyCamera.depth = float.MaxValue;
					if (Application.isPlaying)
					{
						// DontDestroyOnLoad is only valid in play mode, so in the editor the
						// object stays as is.
						GameObject.DontDestroyOnLoad(_finalCompositerDummyCamera);
					}
					UICompositer.Init();
				}

				// HDR output uses a packed float format; otherwise an 8-bit sRGB format with alpha
				// is used.
				GraphicsFormat backbuffer_format = 
					HDROutputUtility.IsHDROutputAvailableAndEnabled ? 
						GraphicsFormat.B10G11R11_UFloatPack32 : GraphicsFormat.R8G8B8A8_SRGB;
				
				// (re)create temporary back buffer if doesn't match current viewport size
				if (_finalCompositerTemporaryBackbuffer == null 
                    || _finalCompositerTemporaryBackbuffer.width != Screen.width 
                    || _finalCompositerTemporaryBackbuffer.height != Screen.height
					|| _finalCompositerTemporaryBackbuffer.graphicsFormat != backbuffer_format)
				{
					// Recreated whenever the screen size or format changes, for example when the
					// window is resized from 1920x1080 to 2560x1440 or HDR is toggled.
					if (_finalCompositerTemporaryBackbuffer != null)
					{
						GraphicsHelper.DisposeRenderTexture(ref _finalCompositerTemporaryBackbuffer);
					}

					// Includes a 24-bit depth buffer, and random write is enabled so compute work
					// can write into it.
					RenderTextureDescriptor desc = new RenderTextureDescriptor(Screen.width, Screen.height, 
						backbuffer_format, 24);
					desc.useMipMap = false;
					desc.enableRandomWrite = true;
					_finalCompositerTemporaryBackbuffer = new RenderTexture(desc);
					_finalCompositerTemporaryBackbuffer.name = "HDR Temporary Backbuffer";
				}
			}
		}

		/// <summary>
		/// Post-frame upkeep: reflection probes finish, compositer resources are torn down once HDR
		/// output and the UI compositer are both off, and stale custom framegraphs are evicted.
		/// </summary>
		private void PostUpdate(ScriptableRenderContext context)
		{
			// Reflection probes
			if (_asset.enableProfiling)
			{
				ReflectionProbesManager.PostUpdate(context);
			}
			else
			{
				ReflectionProbesManager.PostUpdate(context);
			}

			if (HDROutputUtility.IsHDROutputAvailableAndEnabled == false && GraphicsQuality.renderPipelineAsset.enableUICompositer == false)
			{
				// Dispose HDR compositer
				if (_finalCompositerDummyCamera != null)
				{
					if (Application.isPlaying)
					{
						// Destroy is deferred and only valid in play mode; DestroyImmediate is
						// used in the editor.
						GameObject.Destroy(_finalCompositerDummyCamera);
					}
					else
					{
						GameObject.DestroyImmediate(_finalCompositerDummyCamera);
					}
					_finalCompositerDummyCamera = null;
					UICompositer.Release();
				}
			
				// Dispose temporary back buffer
				if(_finalCompositerTemporaryBackbuffer != null)
				{
					 GraphicsHelper.DisposeRenderTexture(ref _finalCompositerTemporaryBackbuffer);
				}
			}

			// Runs once per frame, after all cameras have updated their framegraphs'
			// LastUseFrameIndex.
			ReleaseUnusedFramegraphsFromCache();
		}

		/// <summary>
		/// True only for Game or VR cameras that draw to the screen while HDR output or the UI
		/// compositer is enabled. For example, a Game camera with a target texture returns false,
		/// and any camera returns false when both features are off.
		/// </summary>
		public static bool IsFinalCompositerCamera(Camera camera)
		{
			if((false == HDROutputUtility.IsHDROutputAvailableAndEnabled && false == GraphicsQuality.renderPipelineAsset.enableUICompositer)
				|| camera.targetTexture != null)
			{
				return false;
			}

			return camera.cameraType == CameraType.Game || camera.cameraType == CameraType.VR;
		}

		/// <summary>
		/// Flush runs first so the GPU finishes queued work before the quality settings change. It
		/// then refreshes the cached quality objects, reapplies keywords and mip limits, and
		/// notifies the managers and pipeline event listeners.
		/// </summary>
		public void OnQualityChanged()
		{
			// Get DrasarioRenderPipelineQuality.
			DrasarioRenderPipelineQuality quality = GraphicsQuality.GetQuality<DrasarioRenderPipelineQuality>();
			
			// Flush.
			Flush();
			
			// Set quality.
			if (_quality != quality)
			{
				// _quality supplies the main framegraph and the anisotropic filtering setting read
				// below.
				_quality = quality;
			}
			
			// Anisotropic Filtering Quality
			QualitySettings.anisotropicFiltering = _quality.AnisotropicFilteringQuality;
			
			// Get ReflectionProbesQuality.
			_reflectionProbesQuality = GraphicsQuality.GetQuality<ReflectionProbesQuality>();

			// Get AntiAliasingQuality.
			_antiAliasingQuality = GraphicsQuality.GetQuality<AntiAliasingQuality>();
			
			// Get ResolutionScalingQuality.
			_resolutionScalingQuality = GraphicsQuality.GetQuality<ResolutionScalingQuality>();

			// Update Shader Quality
			UpdateShaderQuality();
			
			// Update Shader Keywords Quality
			UpdateShaderKeywordsQuality();
			
			// Update Textures Quality
			UpdateTexturesQuality();
			
			// Lights manager
			LightsManager.OnQualityChanged();
			
			// Reflection probes manager
			ReflectionProbesManager.OnQualityChanged();

			// Decal manager
			DecalManager.OnQualityChanged();

			// Render pipeline event
			DrasarioRenderPipelineEvent.OnQualityChanged();
		}

		/// <summary>
		/// Quality-manager tag changes are forwarded straight to GraphicsQuality.
		/// </summary>
		private void OnQualityManagerTagsChanged()
		{
			GraphicsQuality.OnQualityChanged();
		}

		/// <summary>
		/// Only acts while no manager is held. Once a manager is found and subscribed, later calls
		/// do nothing. If no manager exists and none was seen before, nothing happens either.
		/// </summary>
		private void CheckIfQualityManagerChanged()
		{
			if(_qualityManager == null)
			{
				if (QualityManager.HasInstance)
				{
					_hasQualityManager = true;
					_qualityManager = QualityManager.Instance;
					_qualityManager.TagsChanged += OnQualityManagerTagsChanged;
					// Called immediately so the manager's current tags apply without waiting for a
					// change event.
					OnQualityManagerTagsChanged();
				}
				else if(_hasQualityManager)
				{
					_hasQualityManager = false;
					// The manager that was seen is gone, so quality is recomputed once without it.
					OnQualityManagerTagsChanged();
				}
			}
		}

        /// <summary>
        /// Undoes the keyword, flushes the GPU and destroys the flush textures, then disposes the
        /// plugins, probe resources, compositer objects, framegraphs and the data buffer. The
        /// command-buffer pool is freed last because framegraph disposal takes it by ref.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
			// Clear shader quality
			if (_lastShaderQuality != null && !string.IsNullOrEmpty(_lastShaderQuality.keyword))
			{
				// The keyword applied by UpdateShaderQuality is disabled here so it stays off
				// after the pipeline goes away.
				Shader.DisableKeyword(_lastShaderQuality.keyword);
			}
			_lastShaderQuality = null;
			
			// Flush.
			Flush();
		    
		    // Dispose Texture2D.
		    GraphicsHelper.DisposeTexture2D(ref _flushTexture);
		    
		    // Dispose RenderTexture.
		    GraphicsHelper.DisposeRenderTexture(ref _flushSrcTexture);
		    
			// Runs after the flush textures are destroyed, and before the shader keywords and
			// plugins are released.
			base.Dispose(disposing);

			// Release shader keywords quality
			ClearShaderKeywordsQuality();

			// Streamline
			StreamlinePlugin.Dispose();
			
			// XeSS
			Drasario.Graphics.XESS.XESSPlugin.Dispose();
			
			// FSR
			Drasario.Graphics.FSR.FSRPlugin.Dispose();
			
			// 2DLSS
			Drasario.Graphics.Switch2DLSS.Switch2DLSSPlugin.Dispose();

			// Adaptive probes
			_adaptiveProbesManager.Dispose();
			// Nulled after disposal; the property then returns null.
			_adaptiveProbesManager = null;
				
			// Dispose adaptive probe scale offset buffer
			if(_dummyAdaptiveProbeScaleOffsetBuffer != null)
			{
				_dummyAdaptiveProbeScaleOffsetBuffer.Dispose();
				// Nulled so it is not disposed twice.
				_dummyAdaptiveProbeScaleOffsetBuffer = null;
			}
			
			// HDR
			if (_finalCompositerDummyCamera != null)
			{
				if (Application.isPlaying)
				{
					GameObject.Destroy(_finalCompositerDummyCamera);
				}
				else
				{
					GameObject.DestroyImmediate(_finalCompositerDummyCamera);
				}
				_finalCompositerDummyCamera = null;
			}
			if(_finalCompositerTemporaryBackbuffer != null)
			{
				GraphicsHelper.DisposeRenderTexture(ref _finalCompositerTemporaryBackbuffer);
			}
			
			// Dispose quality manager.
			if (_qualityManager != null)
			{
				// Unsubscribed so the quality manager no longer calls back into the disposed
				// pipeline.
				_qualityManager.TagsChanged -= OnQualityManagerTagsChanged;
				_qualityManager = null;
			}

			// Dynamic resolution scaling
			DynamicResolutionScaler.Dispose();

			_frameTiming = null;

			// Default framegraphs
			ReleaseDefaultFramegraphs();

			// Custom framegraphs
			if(_customFramegraphs != null)
			{
				// Cached custom framegraphs are disposed while the command-buffer pool still
				// exists.
				foreach (var data in _customFramegraphs)
				{
					if(data.Value.Framegraph != null)
						data.Value.Framegraph.Dispose(ref _commandBufferDataPool);
				}
				_customFramegraphs.Clear();
			}
			_customFramegraphs = null;
			_customFramegraphsToRelease = null;
			
			// Denoisers
			NRDDenoiserPlugin.Dispose();
			
			// GraphicsQuality
			GraphicsQuality.Dispose();
			
			// ImageBasedLightingHelper
			ImageBasedLightingHelper.Dispose();
			
			// Dispose graphics data buffer
			unsafe
			{
				fixed(GraphicsDataBuffer* graphicsDataBuffer = &_graphicsDataBuffer)
				{
					// Freed with the same allocator the constructor used.
					GraphicsDataBuffer.Dispose(graphicsDataBuffer, Allocator.Persistent);
				}
			}
			
			// Dispose render texture allocator
			RenderTextureAllocator.Dispose();
			
			// Free command buffers
			CommandBufferDataPool.Dispose(ref _commandBufferDataPool);
        }

		/// <summary>
		/// Keeps at most one shader quality keyword enabled. When the asset feature is on and the
		/// quality object changes, the old keyword is disabled before the new one is enabled. When
		/// the feature is off, any previously enabled keyword is turned off and forgotten.
		/// </summary>
		private void UpdateShaderQuality()
		{
			if (_asset.enableShaderQuality)
			{
				_shaderQuality = GraphicsQuality.GetQuality<ShaderQuality>();
				if (_shaderQuality != _lastShaderQuality)
				{
					if (_lastShaderQuality != null && !string.IsNullOrEmpty(_lastShaderQuality.keyword))
					{
						Shader.DisableKeyword(_lastShaderQuality.keyword);
					}
					if (_shaderQuality != null && !string.IsNullOrEmpty(_shaderQuality.keyword))
					{
						Shader.EnableKeyword(_shaderQuality.keyword);
					}
					_lastShaderQuality = _shaderQuality;
				}
			}
			else if (_lastShaderQuality != null)
			{
				// An empty or null keyword is never passed to Shader.DisableKeyword.
				if(!string.IsNullOrEmpty(_lastShaderQuality.keyword))
					Shader.DisableKeyword(_lastShaderQuality.keyword);
				_lastShaderQuality = null;
			}
		}

		/// <summary>
		/// Applies mipmap limit settings per named texture group, only when the asset feature is on
		/// and the quality object differs from the one last applied.
		/// </summary>
		private void UpdateTexturesQuality()
		{
			if (_asset.enableTexturesQuality)
			{
				_texturesQuality = GraphicsQuality.GetQuality<TexturesQuality>();
				if (_texturesQuality != _lastTexturesQuality)
				{
					// A quality object with no groups is still recorded as applied, so it is not
					// checked again.
					if (_texturesQuality.groups != null)
					{
						for (int i = 0, n = _texturesQuality.groups.Length; i < n; ++i)
						{
							QualitySettings.SetTextureMipmapLimitSettings(_texturesQuality.groups[i].name, new TextureMipmapLimitSettings
							{
								limitBiasMode = _texturesQuality.groups[i].limitBiasMode,
								limitBias = _texturesQuality.groups[i].limitBias,
							});
						}
					}
					_lastTexturesQuality = _texturesQuality;
				}
			}
		}

		/// <summary>
		/// Disables every keyword of the last applied set and forgets that set, so a later update
		/// enables the new set in full.
		/// </summary>
		private void ClearShaderKeywordsQuality()
		{
			if (_lastShaderKeywordsQuality != null && _lastShaderKeywordsQuality.keywords != null)
			{
				foreach (string keyword in _lastShaderKeywordsQuality.keywords)
				{
					Shader.DisableKeyword(keyword);
				}
			}
			_lastShaderKeywordsQuality = null;
		}

		/// <summary>
		/// Disables the previous keyword set before enabling the new one. A keyword present in both
		/// sets therefore ends up enabled. A null quality or null keyword array just leaves the old
		/// keywords disabled.
		/// </summary>
		private void UpdateShaderKeywordsQuality()
		{
			_shaderKeywordsQuality = GraphicsQuality.GetQuality<ShaderKeywordsQuality>();
			if (_shaderKeywordsQuality != _lastShaderKeywordsQuality)
			{
				if (_lastShaderKeywordsQuality != null && _lastShaderKeywordsQuality.keywords != null)
				{
					foreach (string keyword in _lastShaderKeywordsQuality.keywords)
					{
						Shader.DisableKeyword(keyword);
					}
				}
				if (_shaderKeywordsQuality != null && _shaderKeywordsQuality.keywords != null)
				{
					foreach (string keyword in _shaderKeywordsQuality.keywords)
					{
						Shader.EnableKeyword(keyword);
					}
				}
				_lastShaderKeywordsQuality = _shaderKeywordsQuality;
			}
		}

		/// <summary>
		/// The factory given to XRSystem.Initialize in the constructor.
		/// </summary>
		public static XRPass CreateXRPass(XRPassCreateInfo createInfo)
		{
			return XRPass.CreateDefault(createInfo);
		}

		/// <summary>
		/// Property IDs are resolved once and shared by every call to UpdateCameraStereoMatrices.
		/// </summary>
		public static readonly int unity_StereoCameraProjection = Shader.PropertyToID("unity_StereoCameraProjection");
		public static readonly int unity_StereoCameraInvProjection = Shader.PropertyToID("unity_StereoCameraInvProjection");
		public static readonly int unity_StereoMatrixV = Shader.PropertyToID("unity_StereoMatrixV");
		public static readonly int unity_StereoMatrixInvV = Shader.PropertyToID("unity_StereoMatrixInvV");
		public static readonly int unity_StereoMatrixP = Shader.PropertyToID("unity_StereoMatrixP");
		public static readonly int unity_StereoMatrixInvP = Shader.PropertyToID("unity_StereoMatrixInvP");
		public static readonly int unity_StereoMatrixVP = Shader.PropertyToID("unity_StereoMatrixVP");
		public static readonly int unity_StereoMatrixInvVP = Shader.PropertyToID("unity_StereoMatrixInvVP");
		public static readonly int unity_StereoWorldSpaceCameraPos = Shader.PropertyToID("unity_StereoWorldSpaceCameraPos");

		/// <summary>
		/// Static per-eye arrays of two entries each, refilled on each single-pass update instead
		/// of being allocated.
		/// </summary>
		private static Matrix4x4[] _cameraProjMatrix = new Matrix4x4[2];
		private static Matrix4x4[] _invCameraProjMatrix = new Matrix4x4[2];
		private static Matrix4x4[] _viewMatrix = new Matrix4x4[2];
		private static Matrix4x4[] _invViewMatrix = new Matrix4x4[2];
		private static Matrix4x4[] _projMatrix = new Matrix4x4[2];
		private static Matrix4x4[] _invProjMatrix = new Matrix4x4[2];
		private static Matrix4x4[] _viewProjMatrix = new Matrix4x4[2];
		private static Matrix4x4[] _invViewProjMatrix = new Matrix4x4[2];
		private static Vector4[] _worldSpaceCameraPos = new Vector4[2];

		/// <summary>
		/// In single-pass mode, builds per-eye camera, view, GPU projection and combined matrices
		/// and their inverses, then uploads them as global arrays. In multi-pass mode, only the
		/// current eye's matrices are reset on the camera.
		/// </summary>
		private static void UpdateCameraStereoMatrices(CommandBuffer cmdBuffer, Camera camera, XRPass xrPass)
		{
			// Update stereo metrics.
			if(xrPass.enabled)
			{
				// At most two views are filled. If viewCount is 1, the second entries keep values
				// from an earlier call.
				if (xrPass.singlePassEnabled)
				{
					// Prepare data for both eyes.
					for (int i = 0; i < Mathf.Min(2, xrPass.viewCount); ++i)
					{
						// Explicitly setting the cameras matrix is needed for SPI to work currently. This is unfortunate as
						// the whole point of SPI is that you don't need to initialize the PreCull matrices explicitly.
						camera.SetStereoProjectionMatrix((Camera.StereoscopicEye)i, xrPass.GetProjMatrix(i));
						camera.SetStereoViewMatrix((Camera.StereoscopicEye)i, xrPass.GetViewMatrix(i));

						// GetGPUProjectionMatrix is called with renderIntoTexture set to true,
						// giving the projection convention for drawing into a render texture.
						_cameraProjMatrix[i] = xrPass.GetProjMatrix(i);
						_viewMatrix[i] = xrPass.GetViewMatrix(i);
						_projMatrix[i] = GL.GetGPUProjectionMatrix(_cameraProjMatrix[i], true);
						_viewProjMatrix[i] = _projMatrix[i] * _viewMatrix[i];

						_invCameraProjMatrix[i] = Matrix4x4.Inverse(_cameraProjMatrix[i]);
						_invViewMatrix[i] = Matrix4x4.Inverse(_viewMatrix[i]);
						_invProjMatrix[i] = Matrix4x4.Inverse(_projMatrix[i]);
						_invViewProjMatrix[i] = Matrix4x4.Inverse(_viewProjMatrix[i]);

						// Column 3 of the inverse view matrix is the camera's world-space
						// position, with w equal to 1.
						_worldSpaceCameraPos[i] = _invViewMatrix[i].GetColumn(3);
					}

					// Commit data to buffer.
					cmdBuffer.SetGlobalMatrixArray(unity_StereoCameraProjection, _cameraProjMatrix);
					cmdBuffer.SetGlobalMatrixArray(unity_StereoCameraInvProjection, _invCameraProjMatrix);
					cmdBuffer.SetGlobalMatrixArray(unity_StereoMatrixV, _viewMatrix);
					cmdBuffer.SetGlobalMatrixArray(unity_StereoMatrixInvV, _invViewMatrix);
					cmdBuffer.SetGlobalMatrixArray(unity_StereoMatrixP, _projMatrix);
					cmdBuffer.SetGlobalMatrixArray(unity_StereoMatrixInvP, _invProjMatrix);
					cmdBuffer.SetGlobalMatrixArray(unity_StereoMatrixVP, _viewProjMatrix);
					cmdBuffer.SetGlobalMatrixArray(unity_StereoMatrixInvVP, _invViewProjMatrix);
					cmdBuffer.SetGlobalVectorArray(unity_StereoWorldSpaceCameraPos, _worldSpaceCameraPos);
				}
				else
				{
					// The drawing, culling, and stereo shader matrices are setup by the engine before
					// calling the render pipeline render method.
					// Thus, all currently setup matrices are for the eye (left, right) specified in XRPass.multipassId.
					// Re-apply the viewProjectionMatrix for the current camera eye.
					camera.SetStereoProjectionMatrix((Camera.StereoscopicEye)xrPass.multipassId, xrPass.GetProjMatrix(0));
					camera.SetStereoViewMatrix((Camera.StereoscopicEye)xrPass.multipassId, xrPass.GetViewMatrix(0));
				}
			}
		}
		/// <summary>
		/// Disposes a default slot's graph and nulls the slot, so a repeated call does nothing.
		/// </summary>
		private void ReleaseDefaultFramegraph(ref Framegraph framegraph)
		{
			if(framegraph != null)
			{
				framegraph.Dispose(ref _commandBufferDataPool);
				framegraph = null;
			}
		}
		private void ReleaseDefaultFramegraphs()
		{
			ReleaseDefaultFramegraph(ref _defaultFramegraphs.preview);
			ReleaseDefaultFramegraph(ref _defaultFramegraphs.ui);
			ReleaseDefaultFramegraph(ref _defaultFramegraphs.reflections);
			ReleaseDefaultFramegraph(ref _defaultFramegraphs.framegraph);
		}
		
		/// <summary>
		/// Switches a slot to target, disposing the slot's previous graph only when it differs. It
		/// returns target even when that is null, which lets the caller fall back to another graph.
		/// </summary>
		private Framegraph GetDefaultFramegraph(ref Framegraph framegraph, Framegraph target)
		{
			if (framegraph != target)
			{
				if (framegraph != null)
				{
					framegraph.Dispose(ref _commandBufferDataPool);
				}

				framegraph = target;
			}

			return framegraph;
		}

		/// <summary>
		/// Preview cameras use the asset's preview graph, UI cameras the UI graph, and Reflection
		/// cameras the reflection probe quality graph. Any of these that is null falls back to the
		/// main quality graph. For example, a Preview camera with no preview framegraph renders
		/// with _quality.Framegraph.
		/// </summary>
		private Framegraph GetDefaultFramegraph(Camera camera, bool isUICamera)
		{
			Framegraph result = null;

			if (camera.cameraType == CameraType.Preview)
			{
				result = GetDefaultFramegraph(ref _defaultFramegraphs.preview, _asset.previewFramegraph);
			}
			else if (isUICamera)
			{
				result = GetDefaultFramegraph(ref _defaultFramegraphs.ui, _asset.uiFramegraph);
			}
			else if(camera.cameraType == CameraType.Reflection)
			{
				result = GetDefaultFramegraph(ref _defaultFramegraphs.reflections, _reflectionProbesQuality.Framegraph);
			}

			if(result != null)
				return result;
			
			return GetDefaultFramegraph(ref _defaultFramegraphs.framegraph, _quality.Framegraph);
		}

		/// <summary>
		/// Returns false when no graph is available. A graph whose modules are not all created is
		/// disposed and recreated, and the result of Create is returned. A custom graph that is the
		/// same object as a default one is used as it is and is not cached.
		/// </summary>
		private bool GetFramegraph(out Framegraph framegraph, Camera camera, DrasarioSRPCamera drasarioSRPCamera)
		{
			bool is_ui_camera = GraphicsHelper.IsUICamera(camera);
			
			// UI cameras always take the default UI framegraph, even when their DrasarioSRPCamera
			// holds a custom one.
			if (is_ui_camera == false && drasarioSRPCamera.CustomFramegraph != null)
			{
				framegraph = drasarioSRPCamera.CustomFramegraph;
				if(framegraph != _asset.previewFramegraph 
					&& framegraph != _asset.uiFramegraph
					&& framegraph != _reflectionProbesQuality.Framegraph
					&& framegraph != _quality.Framegraph)
				{
					// The cache is keyed by the graph's instance ID, so the first sighting stores
					// it and later sightings only refresh LastUseFrameIndex.
					int id = framegraph.GetInstanceID();
					CameraFramegraphData data;
					if(_customFramegraphs.ContainsKey(id))
					{
						data = _customFramegraphs[id];
						framegraph = data.Framegraph;
						data.LastUseFrameIndex = RenderedFrameIndex;
						_customFramegraphs[id] = data;
					}
					else
					{
						data = new CameraFramegraphData
						{
							LastUseFrameIndex = RenderedFrameIndex,
							Framegraph = framegraph
						};
						_customFramegraphs.Add(id, data);
					}
				}
			}
			else
			{
				framegraph = GetDefaultFramegraph(camera, is_ui_camera);
			}
			
			if (framegraph == null)
			{
				return false;
			}
			
			// Disposing before Create clears any partly created modules before the graph is
			// rebuilt.
			if (false == framegraph.AreAllModulesCreated())
			{
				framegraph.Dispose(ref _commandBufferDataPool);

				return framegraph.Create(ref _commandBufferDataPool, true);
			}

			return true;
		}

		/// <summary>
		/// Evicts custom graphs unused for more than QualitySettings.maxQueuedFrames frames. For
		/// example, with LastUseFrameIndex 10 and maxQueuedFrames 2, the entry survives through
		/// frame 12 and is disposed at frame 13.
		/// </summary>
		private void ReleaseUnusedFramegraphsFromCache()
		{
			foreach (var data in _customFramegraphs)
			{
				if (data.Value.LastUseFrameIndex + QualitySettings.maxQueuedFrames < RenderedFrameIndex)
				{
					_customFramegraphsToRelease.Add(data.Key);
				}
			}
			// Removal happens here, after enumeration has finished, because the dictionary cannot
			// change while it is being enumerated.
			for (int i = 0; i < _customFramegraphsToRelease.Count; ++i)
			{
				int key = _customFramegraphsToRelease[i];
				Framegraph framegraph = _customFramegraphs[key].Framegraph;
				if (framegraph != null)
				{
					framegraph.Dispose(ref _commandBufferDataPool);
				}
				_customFramegraphs.Remove(key);
			}

			_customFramegraphsToRelease.Clear();
		}

		/// <summary>
		/// Creates a marker named after the camera the first time each camera instance is seen. On
		/// reaching 64 entries the whole map is cleared rather than trimmed.
		/// </summary>
		private ProfilerMarker GetCameraProfilerMarker(Camera camera)
		{
			int instanceId = camera.GetInstanceID();
			if (!_cameraProfilerMarkers.TryGetValue(instanceId, out ProfilerMarker profilerMarker))
			{
				if (_cameraProfilerMarkers.Count >= MaxCameraProfilerMarkers)
				{
					_cameraProfilerMarkers.Clear();
				}
				profilerMarker = new("Camera_" + camera.name);
				_cameraProfilerMarkers.Add(instanceId, profilerMarker);
			}
			return profilerMarker;
		}

	    // Adaptive probes
		public AdaptiveProbesManager AdaptiveProbesManager { get { return _adaptiveProbesManager; } }
		/// <summary>
		/// Created in the constructor, used by Render to prepare each camera, and disposed and
		/// nulled in Dispose.
		/// </summary>
		private AdaptiveProbesManager _adaptiveProbesManager;

		/// <summary>
		/// Dummy adaptive probe scale offset buffer, bound when no Adaptive Probes are computed,
		/// since shaders need a valid buffer.
		/// </summary>
		private GraphicsBuffer _dummyAdaptiveProbeScaleOffsetBuffer;
	}
}

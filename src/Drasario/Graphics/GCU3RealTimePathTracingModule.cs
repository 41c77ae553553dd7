/*
 * Records one frame of real-time path tracing into a command buffer, as a graphics module with 13
 * inputs and four render-texture outputs. The inputs are an acceleration structure, G-buffer
 * textures, a sky light, history textures and a command buffer. ExecuteInternal checks the inputs,
 * builds a per-frame RealTimePathTracerSettings snapshot, rotates the ReSTIR DI reservoir indices
 * and runs the SHaRC radiance-cache passes. It then takes one of two branches: a
 * ray-reconstruction dispatch that writes color plus DLSS guide textures, or separate direct and
 * indirect tracing followed by NRD denoising and a compute composition into the output texture.
 * Between frames the module keeps the previous camera position, the camera, frame index and size
 * of the last valid normal/roughness result, the parity-selected pair of voxel buffers, and the
 * three-slot reservoir ring. CreateInternal must run before ExecuteInternal, and quality settings
 * are re-read whenever the global quality-changed event fires.
 */
using Drasario.Common;
using Drasario.Common.Quality;
using Drasario.Graphics.AntiAliasing;
using Drasario.Graphics.Denoisers;
using Drasario.Graphics.Pathtracing;
using Drasario.Graphics.Quality;
using Drasario.Graphics.Streamline;
using System;
using System.Runtime.InteropServices;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
	/// <summary> GCU3 实时路径追踪</summary>
	public class GCU3RealTimePathTracingModule : IGraphicsModule
	{
		/// <summary> 光追着色器</summary>
		[SerializeField] RayTracingShader _raytracingShader;
		/// <summary> 计算着色器</summary>
		[SerializeField] ComputeShader _computeShader;
		/// <summary> SHaRC光追着色器</summary>
		[SerializeField] RayTracingShader _sharcRaytracingShader;
		/// <summary> 计算着色器</summary>
		[SerializeField] ComputeShader _sharcShader;
		/// <summary> 渲染路径</summary>
		[SerializeField][HideInInspector] string _shaderPass = "SurfaceData";

		/// <summary> 统一缓冲槽位 </summary>
		private const uint NvidiaSERSlot = 1;
		/// <summary> NVIDIA 扩展缓冲区步长</summary>
		private const int NvidiaExtStride = 256;

		/// <summary> 渲染常量</summary>
		private static readonly string Identifier = "RayTracing/GCU3 Real Time Pathtracer";

		/// <summary> 光追着色器默认名称</summary>
		private static readonly string _DefaultRaytracingShaderName = "GCU3RealtimePathtracer";
		/// <summary> 计算着色器默认名称</summary>
		private static readonly string _DefaultComputeShaderName = "RealtimePathtracer";
		/// <summary> 默认名称</summary>
		private static readonly string _DefaultRadianceCacheRaytracingShaderName = "RadianceCacheUpdate";
		/// <summary> 计算着色器默认名称</summary>
		private static readonly string _DefaultRadianceCacheComputeShaderName = "SHaRC";
		/// <summary> 最终合成集合名称</summary>
		private static readonly string _FinalCompositionKernelName = "FinalComposition";

		/// <summary> SHaRC 实体总数 128 * 2^16</summary>
		private static readonly uint SHARC_ENTRIES_COUNT = 128u * 0x10000u;
		/// <summary> SHaRC 更新着色器名称</summary>
		private static readonly string SHARC_UPDATE_RAYGEN_NAME = "SHaRC_Update";
		/// <summary> SHaRC 清除着色器名称</summary>
		private static readonly string SHARC_CLEAR_KERNEL_NAME = "SHaRC_Clear";
		/// <summary> SHaRC 清除预更新着色器名称</summary>
		private static readonly string SHARC_CLEAR_BEFORE_UPDATE_KERNEL_NAME = "SHaRC_ClearBeforeUpdate";
		/// <summary> SHaRC 解决着色器名称</summary>
		private static readonly string SHARC_RESOLVE_KERNEL_NAME = "SHaRC_Resolve";
		/// <summary> SHaRC 复制着色器名称</summary>
		private static readonly string SHARC_HASH_COPY_KERNEL_NAME = "SHaRC_HashCopy";

		/// <summary> 调试模式着色器名称</summary>
		private static readonly string DEBUG_RAYGEN_NAME = "DebugRayGen";

		/// <summary> 抗锯齿质量</summary>
		private AntiAliasingQuality _antiAliasingQuality;
		/// <summary> 质量</summary>
		private RealTimePathTracingQuality _quality;

		/// <summary> 辐射缓存</summary>
		private RadianceCache _radianceCache;
		/// <summary> NVIDIA实时降噪</summary>
		private NVRealtimeDenoising _nrd;
		/// <summary> ReSTIR光线追踪直接光照</summary>
		private ReSTIR_DI _restirDI;
		/// <summary> 历史法线和粗糙度相机</summary>
		private DrasarioSRPCamera _historyNormalRoughnessCamera;
		/// <summary> 历史法线和粗糙度相机帧数</summary>
		private uint _historyNormalRoughnessCameraFrame = 0u;
		/// <summary> 缓存历史法线和粗糙度的大小，用于在应用 ReSTIR_DI 时检查尺寸是否与历史帧匹配。如果尺寸不同，则意味着之前的两帧丢失，直接重置时间样本。</summary>
		private Vector2Int _historyNormalRoughnessSize = Vector2Int.zero;
		/// <summary> 相机上一位置</summary>
		private Vector3 _previousCameraPosition = Vector3.zero;

		/// <summary> 启用更新</summary>
		private bool _sharcEnableUpdate = true;
		/// <summary> 启用解决</summary>
		private bool _sharcEnableResolve = true;
		/// <summary> 应该清除</summary>
		private bool _sharcShouldClear = true;

		/// <summary> 启用降噪</summary>
		private bool _enableDenoiser = true;
		/// <summary> 调试模式关键字</summary>
		private LocalKeyword _debugModeKeyword;

		/// <summary> 是否支持着色器执行重排序。</summary>
		private bool _supportsNVSER;
		/// <summary> NVIDIA 扩展缓冲区</summary>
		private GraphicsBuffer _nvidiaExtBuffer;

		/// <summary> 探查打点</summary>
		private ProfilingMarkers _profilingMarkers;

		/// <summary> 构造 GCU3RealTimePathTracingModule 的一个新实例。</summary>
		public GCU3RealTimePathTracingModule() : base(13, 4)
		{
		}

		/// <summary> 检查资源是否已创建。</summary>
		public override bool IsCreated() =>
			NVRealtimeDenoising.IsValid(in _nrd) &&
			RadianceCache.IsValid(in _radianceCache) &&
			ProfilingMarkers.IsValid(_profilingMarkers) &&
			_nvidiaExtBuffer != null;

		/// <summary> 创建光追管线的核心实例资源</summary>
		protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
		{
			// Each subsystem is created from its shader here. The ReSTIR reservoir buffer stays
			// null until the first Refresh, so IsCreated does not include ReSTIR, and
			// ExecuteInternal checks it after Refresh instead.
			_nrd = NVRealtimeDenoising.Create(_computeShader);
			_radianceCache = RadianceCache.Create(_sharcShader);
			_restirDI = ReSTIR_DI.Create();
			// Read once at creation. The value is later sent to both ray tracing shaders as
			// _UseNVSER and copied into every frame's settings snapshot.
			_supportsNVSER = NVAPIPlugin.IsShaderExecutionReorderingSupported;
			// A one-element structured buffer with a 256-byte stride. SetRaytracingParam binds it
			// as g_NvidiaExt before every dispatch, and IsCreated requires it to be non-null.
			_nvidiaExtBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 1, NvidiaExtStride) { name = "GCU3 RTPT g_NvidiaExt" };

			_debugModeKeyword = new LocalKeyword(_computeShader, Keywords.DebugModeEnabled);
			_profilingMarkers = ProfilingMarkers.Create();

			// The handler is subscribed and then called once by hand, so _quality and
			// _antiAliasingQuality are filled before the first ExecuteInternal reads them.
			// DestroyInternal removes the same handler.
			GraphicsQuality.qualityChangedEventHandlers += OnQualityChanged;
			OnQualityChanged();

			return true;
		}

		/// <summary> 销毁光追管线的核心实例资源</summary>
		protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
		{
			// Removes the handler added in CreateInternal, then releases every subsystem; each
			// Dispose helper takes its stored field by ref.
			GraphicsQuality.qualityChangedEventHandlers -= OnQualityChanged;

			NVRealtimeDenoising.Dispose(ref _nrd);
			ProfilingMarkers.Dispose(ref _profilingMarkers);
			RadianceCache.Dispose(ref _radianceCache);
			ReSTIR_DI.Dispose(ref _restirDI);
			// Clearing the stored camera makes the next history comparison against the current SRP
			// camera fail, until a frame with a valid normal/roughness result is recorded again.
			_historyNormalRoughnessCamera = null;
			GraphicsHelper.ReleaseGraphicsBuffer(ref _nvidiaExtBuffer);
		}

		/// <summary> 响应质量状态变化，变更光追渲染器设置</summary>
		private void OnQualityChanged()
		{
			// Both quality objects are re-fetched on every quality change and read fresh each
			// ExecuteInternal, so new settings apply from the next executed frame.
			_antiAliasingQuality = GraphicsQuality.GetQuality<AntiAliasingQuality>();
			_quality = GraphicsQuality.GetQuality<RealTimePathTracingQuality>();
		}

		/// <summary> 设置光追管线的绕过参数</summary>
		protected override bool ByPassInternal(ref ScriptableRenderContext context, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
		{
			// All four outputs are reset to new RenderTexture-typed GraphicsData values.
			// ExecuteInternal also lands here when ray tracing or the NRD platform is unsupported.
			outputs[0] = new GraphicsData(GraphicsDataType.RenderTexture);
			outputs[1] = new GraphicsData(GraphicsDataType.RenderTexture);
			outputs[2] = new GraphicsData(GraphicsDataType.RenderTexture);
			outputs[3] = new GraphicsData(GraphicsDataType.RenderTexture);
			return base.ByPassInternal(ref context, in commandBufferDataPool, ref moduleParams, inputs, ref outputs);
		}

		/// <summary> 设置光追管线的参数</summary>
		protected override bool PrepareInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, CommandBuffer cmdBuffer, DrasarioSRPCamera camera)
		{
			// Full-stack GBuffer is generated for RTPT
			cmdBuffer.EnableKeyword(GlobalKeywords.LayeredGBufferKeyword);
			return true;
		}

		/// <summary> 设置光追管线的执行参数</summary>
		protected override bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
		{
			// Missing ray tracing or NRD support is not treated as an error: the module takes the
			// bypass path and returns whatever it reports.
			if (!GraphicsQuality.renderPipelineAsset.IsRayTracingEnabledAndSupported() || !NRDDenoiserPlugin.IsPlatformSupported())
			{
				return ByPassInternal(ref context, in commandBufferDataPool, ref moduleParams, inputs, ref outputs);
			}

			// Input 12 is the optional command-buffer slot. GetCommandBuffer turns it into an
			// access flag that selects the buffer here and is passed to every CreateData call for
			// the outputs.
			var accessFlag = GetCommandBuffer(moduleParams, inputs[12]);
			// A null command buffer aborts the frame with false before anything is recorded.
			var cmdBuffer = CommandBufferDataPool.GetCommandBuffer(commandBufferDataPool, accessFlag);
			if (cmdBuffer == null)
			{
				return false;
			}

			// PrepareInternal enables the layered G-buffer keyword; it is turned off at the start
			// of this buffer so the work recorded after it runs without that variant.
			cmdBuffer.DisableKeyword(GlobalKeywords.LayeredGBufferKeyword);

			// Input 0 is declared optional, so its valid flag is tested before reading. A missing
			// or null structure logs an error and aborts the frame with false.
			var rtas = inputs[0].valid ? GetManagedData<RayTracingAccelerationStructure>(moduleParams, inputs[0]) : null;
			if (rtas == null)
			{
				IDrasarioLogger.LogError<GraphicsLogTag>(GetType().Name, "Ray Tracing Acceleration Structure is null!");
				return false;
			}

			// Ray reconstruction is chosen only when anti-aliasing is DLSS and the DLSS preset
			// asks for it. This flag picks between the two tracing branches below.
			bool raytracingPriority = _antiAliasingQuality.Mode is AntiAliasingQuality.AntiAliasingMode.DLSS && StreamlinePlugin.UseRayReconstruction(_antiAliasingQuality.DLSSQuality.preset);

			// Indices follow the order of GetInputTypesInternal: 1 base color, 2 normal, 3
			// material, 4 custom data, 5 secondary layer, 6 depth, 7 motion, 8 output, 9 sky
			// light.
			var baseColorRT = GetData<RenderTextureData>(moduleParams, inputs[1]);
			var normalRT = GetData<RenderTextureData>(moduleParams, inputs[2]);
			var materialRT = GetData<RenderTextureData>(moduleParams, inputs[3]);
			var customDataRT = GetData<RenderTextureData>(moduleParams, inputs[4]);
			var secondaryLayerRT = GetData<RenderTextureData>(moduleParams, inputs[5]);
			var depthRT = GetData<RenderTextureData>(moduleParams, inputs[6]);
			var motionRT = GetData<RenderTextureData>(moduleParams, inputs[7]);
			var outputRT = GetData<RenderTextureData>(moduleParams, inputs[8]);
			var imageInfiniteLight = GetData<GPUImageInfineLight>(moduleParams, inputs[9]);
			// History normal/roughness and history depth are optional. When absent they become
			// RenderTextureData.Invalid, and SetRaytracingParam then skips binding the history
			// normal texture.
			var historyNormalRT = inputs[10].valid ? GetData<RenderTextureData>(moduleParams, inputs[10]) : RenderTextureData.Invalid;
			var historyDepth = inputs[11].valid ? GetData<RenderTextureData>(moduleParams, inputs[11]) : RenderTextureData.Invalid;
			// Every required G-buffer texture and the output must be valid, or the frame aborts
			// with false. The two history textures are exempt from this check.
			if (!baseColorRT.IsValid || !normalRT.IsValid || !depthRT.IsValid || !materialRT.IsValid || !customDataRT.IsValid || !secondaryLayerRT.IsValid || !motionRT.IsValid || !outputRT.IsValid)
			{
				return false;
			}

			// The tracing and composition passes bind the output texture as a shader write target,
			// so random write must be enabled on its descriptor.
			if (!outputRT.Descriptor.enableRandomWrite)
			{
				IDrasarioLogger.LogError<GraphicsLogTag>(GetType().Name, "Output RT should have random read/write enabled!");
				return false;
			}

			// All following work is wrapped in the global profiling marker; its matching End sits
			// at the end of this block, just before the return.
			DrasarioSRPProfileMarker.Begin(ref _profilingMarkers.global, cmdBuffer);
			{
				// The tracing size is derived from the output descriptor under dynamic resolution.
				// It drives every dispatch, the reservoir buffer size and the history-size check.
				var size = DynamicResolutionScaler.GetDRSSize(outputRT.Descriptor.width, outputRT.Descriptor.height, outputRT.Descriptor.useDynamicScale);
				var cameraPosition = moduleParams.camera.transform.position;
				// A per-frame snapshot passed by in to every helper. previousCameraPosition holds
				// the value stored at the end of the last executed frame, or Vector3.zero before
				// the first.
				var settings = new RealTimePathTracerSettings
				{
					shader = _raytracingShader,
					depthBias = _quality.depthBias,
					risInitialSampleCount = (int)_quality.risInitialSampleCount,
					indirectBounceCount = (int)_quality.indirectBounceCount,
					risIndirectSampleCount = (int)_quality.risIndirectSampleCount,
					imageInfiniteLight = imageInfiniteLight,
					rtas = rtas,
					supportsNVSER = _supportsNVSER,
					nvidiaExtBuffer = _nvidiaExtBuffer,
					shaderPass = _shaderPass,
					previousCameraPosition = _previousCameraPosition,
					cameraPosition = cameraPosition,
					size = size,
					srpCamera = moduleParams.srpCamera,
					inputTex = new RealTimePathTracerSettings.InputTex
					{
						baseColor = baseColorRT,
						normal = normalRT,
						historyNormalRoughness = historyNormalRT,
						material = materialRT,
						customData = customDataRT,
						secondaryLayerRT = secondaryLayerRT,
						depth = depthRT,
						historyDepth = historyDepth,
						motion = motionRT
					},
					outputTex = new RealTimePathTracerSettings.OutputTex
					{
						color = outputRT
					}
				};

				// staleFrameNumMax is clamped to at least one, so a quality value of 0 or -3
				// becomes 1. updateResolutionFactor is later used as an integer divisor of the
				// tracing size.
				var sharcSettings = new RadianceCache.Settings
				{
					updateResolutionFactor = _quality.sharcUpdateResolutionFactor,
					sceneScale = _quality.sharcSceneScale,
					accumulationFrameNum = _quality.sharcAccumulationFrameNum,
					staleFrameNumMax = math.max(1, _quality.sharcStaleFrameNumMax)
				};

				// With the field defaults the first frame gets ShouldClear | EnableUpdate |
				// EnableResolve = 4 + 1 + 2 = 7. After _sharcShouldClear is dropped, later frames
				// get 1 + 2 = 3.
				var updateFlag = RadianceCache.UpdateFlags.None;
				updateFlag |= _sharcShouldClear ? RadianceCache.UpdateFlags.ShouldClear : RadianceCache.UpdateFlags.None;
				updateFlag |= _sharcEnableUpdate ? RadianceCache.UpdateFlags.EnableUpdate : RadianceCache.UpdateFlags.None;
				updateFlag |= _sharcEnableResolve ? RadianceCache.UpdateFlags.EnableResolve : RadianceCache.UpdateFlags.None;

				// Only the Split quality mode turns on ReSTIR resampling, as temporal and spatial;
				// every other value, including unknown ones, maps to ResamplingMode.None.
				var resampleMode = _quality.restirDiMode switch
				{
					RealTimePathTracingQuality.ReSTIR_DI_Mode.RISOnly => ReSTIR_DI.ResamplingMode.None,
					RealTimePathTracingQuality.ReSTIR_DI_Mode.Split => ReSTIR_DI.ResamplingMode.TemporalAndSpatial,
					RealTimePathTracingQuality.ReSTIR_DI_Mode.Fused => ReSTIR_DI.ResamplingMode.None,
					_ => ReSTIR_DI.ResamplingMode.None
				};
				// This flag is passed to both tracing helpers as risOnly, where it skips initial
				// sample generation and selects the RIS ray generation programs. Initial
				// visibility becomes 1.0 only when resampling runs and quality enables it,
				// otherwise 0.0.
				bool useBackBufferForFirstFrame = resampleMode == ReSTIR_DI.ResamplingMode.None;
				settings.enableInitialVisibility = _quality.enableInitialVisibility && !useBackBufferForFirstFrame ? 1.0f : 0.0f;

				// History is usable only if the same camera's previous frame produced a
				// normal/roughness result at the same size. Example: stored frame 41, current
				// CameraFrameIndex 42 and an unchanged size gives true; a skipped frame (43), a
				// camera switch or a resize gives false, and Refresh then drops resampling to
				// None.
				bool isValidLastFrameNormal = historyNormalRT.IsValid && _historyNormalRoughnessCamera == moduleParams.srpCamera && _historyNormalRoughnessCameraFrame + 1 == moduleParams.srpCamera.CameraFrameIndex && _historyNormalRoughnessSize == size;
				// ReSTIR_DI
				ReSTIR_DI.Refresh(ref _restirDI, size, isValidLastFrameNormal, resampleMode);
				// Refresh allocates the reservoir buffer lazily, which is why validity is checked
				// here rather than in IsCreated.
				if (!ReSTIR_DI.IsValid(in _restirDI))
				{
					return false;
				}

				// The named sample opened here is closed near the end of this block, after the
				// chosen tracing branch has been recorded.
				cmdBuffer.BeginSample("GCU3 Real Time Path Tracing");

				// Both ray tracing shaders get the NVAPI setup on slot 1 and the same _UseNVSER
				// flag. This keeps the main tracer and the SHaRC updater consistent about shader
				// execution reordering.
				NVAPIPlugin.SetupNVAPI(_raytracingShader, NvidiaSERSlot);
				NVAPIPlugin.SetupNVAPI(_sharcRaytracingShader, NvidiaSERSlot);

				_raytracingShader.SetBool(Uniforms.UseNVSERProperty, _supportsNVSER);
				_sharcRaytracingShader.SetBool(Uniforms.UseNVSERProperty, _supportsNVSER);

				// SHaRC
				UpdateRadianceCache(moduleParams.camera, cmdBuffer, _radianceCache, sharcSettings, updateFlag, _sharcRaytracingShader, settings, ref _profilingMarkers);
				// ShouldClear has been consumed by the update call above, and this class never
				// sets the field back to true. The cache is therefore cleared only on the first
				// executed frame of the instance; later frames keep building on it.
				_sharcShouldClear = false;

				bool valid;

				// 直接路径追踪并使用射线重建降噪器
				if (raytracingPriority)
				{
					RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier, RenderTextures.OutputDiffuse, settings.outputTex.color.Descriptor, false, FilterMode.Trilinear);

					// The ray-reconstruction branch writes color straight into the output texture
					// and returns four guide textures. These become outputs 0 to 3 in the order
					// declared by GetOutputTypesInternal.
					var result = PathTrace_RayReconstruction(cmdBuffer, in settings, in _restirDI, useBackBufferForFirstFrame, in _radianceCache, sharcSettings, ref _profilingMarkers);

					outputs[0] = CreateData(moduleParams, result.albedo, accessFlag);
					outputs[1] = CreateData(moduleParams, result.specularAlbedo, accessFlag);
					outputs[2] = CreateData(moduleParams, result.normalRoughness, accessFlag);
					outputs[3] = CreateData(moduleParams, result.specularHitDistance, accessFlag);

					// This branch always counts as valid, so its camera, frame index and size are
					// recorded as history for the next frame.
					valid = true;
				}
				// 直接路径追踪和间接路径追踪并使用NVIDIA（R）NRD降噪器
				else
				{
					// Each NRD stage runs only when the denoiser switch is on and its RELAX
					// settings object exists. Otherwise PathTrace_NRD copies the noisy signal to
					// the denoised target with Blit.
					var nrdSettings = new NVRealtimeDenoising.Settings
					{
						enableDirect = _enableDenoiser && _quality.relaxDirectSettings != null,
						relaxDirect = _quality.relaxDirectSettings != null ? _quality.relaxDirectSettings.settings : null,
						reblurDirect = _quality.reblurDirectSettings != null ? _quality.reblurDirectSettings.settings : null,
						enableIndirect = _enableDenoiser && _quality.relaxIndirectSettings != null,
						relaxIndirect = _quality.relaxIndirectSettings != null ? _quality.relaxIndirectSettings.settings : null,
						reblurIndirect = _quality.reblurIndirectSettings != null ? _quality.reblurIndirectSettings.settings : null
					};
					// The NRD branch composites into the output texture itself and returns only
					// the normal/roughness guide, which is Invalid in the RIS-only case.
					var normalRoughness = PathTrace_NRD(ref context, cmdBuffer, in settings, in _restirDI, useBackBufferForFirstFrame, in _radianceCache, sharcSettings, in _nrd, nrdSettings, ref _profilingMarkers);
					outputs[0] = new GraphicsData(GraphicsDataType.RenderTexture);
					outputs[1] = new GraphicsData(GraphicsDataType.RenderTexture);
					// Only output 2 can carry data here; outputs 0, 1 and 3 stay empty. An invalid
					// guide leaves valid false, so the history fields are not updated and the next
					// frame's history check fails.
					outputs[2] = normalRoughness.IsValid ? CreateData(moduleParams, normalRoughness, accessFlag) : new GraphicsData(GraphicsDataType.RenderTexture);
					outputs[3] = new GraphicsData(GraphicsDataType.RenderTexture);

					valid = normalRoughness.IsValid;
				}

				if (valid)
				{
					// Recording the camera, frame index and size that produced this frame's
					// normal/roughness lets the next frame's isValidLastFrameNormal decide whether
					// temporal ReSTIR data lines up.
					_historyNormalRoughnessCamera = moduleParams.srpCamera;
					_historyNormalRoughnessCameraFrame = moduleParams.srpCamera.CameraFrameIndex;
					_historyNormalRoughnessSize = size;
				}

				cmdBuffer.EndSample("GCU3 Real Time Path Tracing");

				// Stored for the next frame, whose SHaRC passes receive both the previous and the
				// current camera position.
				_previousCameraPosition = cameraPosition;

				DrasarioSRPProfileMarker.End(ref _profilingMarkers.global, cmdBuffer);
				return true;
			}
		}

		/// <summary> 路径追踪并使用光线重建降噪器</summary>
		private static NVRayReconstructionResult PathTrace_RayReconstruction(CommandBuffer cmdBuffer, in RealTimePathTracerSettings rtpt, in ReSTIR_DI restir, bool risOnly, in RadianceCache sharc, in RadianceCache.Settings sharcSettings, ref ProfilingMarkers markers)
		{
			NVRayReconstructionResult result;
			// Each guide target copies the output descriptor and changes only the format, so all
			// four match the output's size and dynamic-scale setting. The formats are ARGB32 for
			// diffuse and specular albedo, ARGBHalf for normal/roughness and RHalf for specular
			// hit distance.
			var albedoDesc = rtpt.outputTex.color.Descriptor;
			albedoDesc.colorFormat = RenderTextureFormat.ARGB32;
			var specularAlbedoDesc = rtpt.outputTex.color.Descriptor;
			specularAlbedoDesc.colorFormat = RenderTextureFormat.ARGB32;
			var normalRoughnessDesc = rtpt.outputTex.color.Descriptor;
			normalRoughnessDesc.colorFormat = RenderTextureFormat.ARGBHalf;
			var specularDesc = rtpt.outputTex.color.Descriptor;
			specularDesc.colorFormat = RenderTextureFormat.RHalf;

			// The temporary targets are allocated under this module's identifier and handed back
			// as outputs; this method does not release them.
			RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier, RenderTextures.RayReconstructionAlbedo, albedoDesc, false, FilterMode.Trilinear);
			result.albedo = new RenderTextureData(RenderTextures.RayReconstructionAlbedo, albedoDesc);
			RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier, RenderTextures.RayReconstructionSpecularAlbedo, specularAlbedoDesc, false, FilterMode.Trilinear);
			result.specularAlbedo = new RenderTextureData(RenderTextures.RayReconstructionSpecularAlbedo, specularAlbedoDesc);
			RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier, RenderTextures.RayReconstructionNormalRoughness, normalRoughnessDesc, false, FilterMode.Trilinear);
			result.normalRoughness = new RenderTextureData(RenderTextures.RayReconstructionNormalRoughness, normalRoughnessDesc);
			RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier, RenderTextures.RayReconstructionSpecularHitDistance, specularDesc, false, FilterMode.Trilinear);
			result.specularHitDistance = new RenderTextureData(RenderTextures.RayReconstructionSpecularHitDistance, specularDesc);

			DrasarioSRPProfileMarker.Begin(ref markers.directTrace, cmdBuffer);
			{
				// Every dispatch below is preceded by rebinding the radiance cache, sky and ray
				// tracing parameters, so each ray generation program sees the full set of bindings
				// and reservoir indices.
				SetRadianceCacheParam(cmdBuffer, rtpt.shader, sharc, rtpt.cameraPosition, rtpt.previousCameraPosition, sharcSettings.sceneScale);
				SetSkyboxParam(cmdBuffer, rtpt.shader, rtpt.imageInfiniteLight);
				SetRaytracingParam(cmdBuffer, rtpt.shader, in rtpt, in restir);
				// Initial candidate generation is skipped in RIS-only mode, and the final dispatch
				// then uses the RIS variant of the full-lighting program.
				if (!risOnly)
				{
					cmdBuffer.DispatchRays(rtpt.shader, RayGenerationName.ReSTIR_DI_GenerateInitialSamples, (uint)rtpt.size.x, (uint)rtpt.size.y, 1, rtpt.srpCamera.Camera);
				}

				// Resampling runs temporal before spatial, matching Refresh: the temporal pass
				// writes temporalResamplingOutputIndex, and the spatial pass reads that same index
				// as spatialResamplingInputIndex.
				if (restir.mode is ReSTIR_DI.ResamplingMode.TemporalOnly or ReSTIR_DI.ResamplingMode.TemporalAndSpatial)
				{
					SetRadianceCacheParam(cmdBuffer, rtpt.shader, sharc, rtpt.cameraPosition, rtpt.previousCameraPosition, sharcSettings.sceneScale);
					SetSkyboxParam(cmdBuffer, rtpt.shader, rtpt.imageInfiniteLight);
					SetRaytracingParam(cmdBuffer, rtpt.shader, in rtpt, in restir);
					cmdBuffer.DispatchRays(rtpt.shader, RayGenerationName.ReSTIR_DI_TemporalResampling, (uint)rtpt.size.x, (uint)rtpt.size.y, 1, rtpt.srpCamera.Camera);
				}
				if (restir.mode is ReSTIR_DI.ResamplingMode.SpatialOnly or ReSTIR_DI.ResamplingMode.TemporalAndSpatial)
				{
					SetRadianceCacheParam(cmdBuffer, rtpt.shader, sharc, rtpt.cameraPosition, rtpt.previousCameraPosition, sharcSettings.sceneScale);
					SetSkyboxParam(cmdBuffer, rtpt.shader, rtpt.imageInfiniteLight);
					SetRaytracingParam(cmdBuffer, rtpt.shader, in rtpt, in restir);
					cmdBuffer.DispatchRays(rtpt.shader, RayGenerationName.ReSTIR_DI_SpatialResampling, (uint)rtpt.size.x, (uint)rtpt.size.y, 1, rtpt.srpCamera.Camera);
				}

				SetRadianceCacheParam(cmdBuffer, rtpt.shader, sharc, rtpt.cameraPosition, rtpt.previousCameraPosition, sharcSettings.sceneScale);
				SetSkyboxParam(cmdBuffer, rtpt.shader, rtpt.imageInfiniteLight);
				SetRaytracingParam(cmdBuffer, rtpt.shader, in rtpt, in restir);
				// The final program writes lit color into the output texture and fills the four
				// guide targets bound next.
				cmdBuffer.SetRayTracingTextureParam(rtpt.shader, Uniforms.RWColorRTProperty, rtpt.outputTex.color.RenderTargetID);
				cmdBuffer.SetRayTracingTextureParam(rtpt.shader, Uniforms.RWDiffuseAlbedoRTProperty, result.albedo.RenderTargetID);
				cmdBuffer.SetRayTracingTextureParam(rtpt.shader, Uniforms.RWSpecularAlbedoRTProperty, result.specularAlbedo.RenderTargetID);
				cmdBuffer.SetRayTracingTextureParam(rtpt.shader, Uniforms.RWNormalRoughnessProperty, result.normalRoughness.RenderTargetID);
				cmdBuffer.SetRayTracingTextureParam(rtpt.shader, Uniforms.RWSpecularHitTProperty, result.specularHitDistance.RenderTargetID);
				string rayGenerationFunction = risOnly ? RayGenerationName.DLSSRR_ComputeFullLightingRIS : RayGenerationName.DLSSRR_ComputeFullLighting;
				cmdBuffer.DispatchRays(rtpt.shader, rayGenerationFunction, (uint)rtpt.size.x, (uint)rtpt.size.y, 1, rtpt.srpCamera.Camera);
			}
			DrasarioSRPProfileMarker.End(ref markers.directTrace, cmdBuffer);

			return result;
		}

		/// <summary> 路径追踪并使用 NRD 降噪器</summary>
		private static RenderTextureData PathTrace_NRD(ref ScriptableRenderContext context, CommandBuffer cmdBuffer, in RealTimePathTracerSettings rtpt, in ReSTIR_DI restir, bool risOnly, in RadianceCache sharc, in RadianceCache.Settings sharcSettings, in NVRealtimeDenoising nrd, NVRealtimeDenoising.Settings nrdSettings, ref ProfilingMarkers markers)
		{
			// The raw direct diffuse and specular targets reuse the output descriptor, so they
			// share its format and size.
			RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier, RenderTextures.OutputDiffuse, rtpt.outputTex.color.Descriptor, false, FilterMode.Trilinear);
			var diffuse = new RenderTextureData(RenderTextures.OutputDiffuse, rtpt.outputTex.color.Descriptor);
			RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier, RenderTextures.OutputSpecular, rtpt.outputTex.color.Descriptor, false, FilterMode.Trilinear);
			var specular = new RenderTextureData(RenderTextures.OutputSpecular, rtpt.outputTex.color.Descriptor);
			
			// The normal/roughness guide exists only when initial sampling runs. In RIS-only mode
			// the method returns RenderTextureData.Invalid, and the caller then does not record
			// history.
			var normalRoughnessDebug = RenderTextureData.Invalid;
			if (!risOnly)
			{
				var normalRoughDesc = rtpt.outputTex.color.Descriptor;
				normalRoughDesc.colorFormat = RenderTextureFormat.ARGBHalf;
				RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier, RenderTextures.NormalRoughnessGuide, normalRoughDesc, false, FilterMode.Trilinear);
				normalRoughnessDebug = new RenderTextureData(RenderTextures.NormalRoughnessGuide, normalRoughDesc);
			}

			RenderTextureData denoisedDiffuse, denoisedSpecular, denoisedDiffuseIl, denoisedSpecularIl;

			// In RIS-only mode a single combined dispatch writes direct and indirect lighting into
			// four separate targets. Otherwise the indirect pass runs later and reuses the direct
			// targets, so indirectDiffuse and indirectSpecular start as aliases of diffuse and
			// specular.
			bool indirectLightEnabled = risOnly;
			var indirectDiffuse = diffuse;
			var indirectSpecular = specular;
			if (indirectLightEnabled)
			{
				RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier, RenderTextures.OutputIndirectDiffuse, rtpt.outputTex.color.Descriptor, false, FilterMode.Trilinear);
				indirectDiffuse = new RenderTextureData(RenderTextures.OutputIndirectDiffuse, rtpt.outputTex.color.Descriptor);
				RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier, RenderTextures.OutputIndirectSpecular, rtpt.outputTex.color.Descriptor, false, FilterMode.Trilinear);
				indirectSpecular = new RenderTextureData(RenderTextures.OutputIndirectSpecular, rtpt.outputTex.color.Descriptor);
			}

            // 直接光照

            cmdBuffer.BeginSample("Direct Lighting");

            // ReSTIR 直接光照
            cmdBuffer.BeginSample("ReSTIR DI");
			// Same pass sequence as the ray-reconstruction path: optional initial samples,
			// optional temporal and spatial resampling, then a lighting dispatch. Only the output
			// bindings and program names differ.
			DrasarioSRPProfileMarker.Begin(ref markers.directTrace, cmdBuffer);
			{
				SetRadianceCacheParam(cmdBuffer, rtpt.shader, sharc, rtpt.cameraPosition, rtpt.previousCameraPosition, sharcSettings.sceneScale);
				SetSkyboxParam(cmdBuffer, rtpt.shader, rtpt.imageInfiniteLight);
				SetRaytracingParam(cmdBuffer, rtpt.shader, in rtpt, in restir);
				if (!risOnly)
				{
					cmdBuffer.DispatchRays(rtpt.shader, RayGenerationName.ReSTIR_DI_GenerateInitialSamples, (uint)rtpt.size.x, (uint)rtpt.size.y, 1, rtpt.srpCamera.Camera);
				}

				if (restir.mode is ReSTIR_DI.ResamplingMode.TemporalOnly or ReSTIR_DI.ResamplingMode.TemporalAndSpatial)
				{
					SetRadianceCacheParam(cmdBuffer, rtpt.shader, sharc, rtpt.cameraPosition, rtpt.previousCameraPosition, sharcSettings.sceneScale);
					SetSkyboxParam(cmdBuffer, rtpt.shader, rtpt.imageInfiniteLight);
					SetRaytracingParam(cmdBuffer, rtpt.shader, in rtpt, in restir);
					cmdBuffer.DispatchRays(rtpt.shader, RayGenerationName.ReSTIR_DI_TemporalResampling, (uint)rtpt.size.x, (uint)rtpt.size.y, 1, rtpt.srpCamera.Camera);
				}

				if (restir.mode is ReSTIR_DI.ResamplingMode.SpatialOnly or ReSTIR_DI.ResamplingMode.TemporalAndSpatial)
				{
					SetRadianceCacheParam(cmdBuffer, rtpt.shader, sharc, rtpt.cameraPosition, rtpt.previousCameraPosition, sharcSettings.sceneScale);
					SetSkyboxParam(cmdBuffer, rtpt.shader, rtpt.imageInfiniteLight);
					SetRaytracingParam(cmdBuffer, rtpt.shader, in rtpt, in restir);
					cmdBuffer.DispatchRays(rtpt.shader, RayGenerationName.ReSTIR_DI_SpatialResampling, (uint)rtpt.size.x, (uint)rtpt.size.y, 1, rtpt.srpCamera.Camera);
				}

				SetRadianceCacheParam(cmdBuffer, rtpt.shader, sharc, rtpt.cameraPosition, rtpt.previousCameraPosition, sharcSettings.sceneScale);
				SetSkyboxParam(cmdBuffer, rtpt.shader, rtpt.imageInfiniteLight);
				SetRaytracingParam(cmdBuffer, rtpt.shader, in rtpt, in restir);
				cmdBuffer.SetRayTracingTextureParam(rtpt.shader, Uniforms.OutputDiffuseRTProperty, diffuse.RenderTargetID);
				cmdBuffer.SetRayTracingTextureParam(rtpt.shader, Uniforms.OutputSpecularRTProperty, specular.RenderTargetID);
				// In RIS-only mode the program ends up as ComputeDirectAndIndirectLightingRIS,
				// with the two indirect targets bound. Otherwise ComputeDirectLighting runs and
				// writes only the direct pair.
				string rayGenerationFunction = risOnly ? RayGenerationName.ComputeDirectLightingRIS : RayGenerationName.ComputeDirectLighting;
				if (indirectLightEnabled)
				{
					cmdBuffer.SetRayTracingTextureParam(rtpt.shader, Uniforms.OutputIndirectDiffuseRTProperty, indirectDiffuse.RenderTargetID);
					cmdBuffer.SetRayTracingTextureParam(rtpt.shader, Uniforms.OutputIndirectSpecularRTProperty, indirectSpecular.RenderTargetID);
					rayGenerationFunction = RayGenerationName.ComputeDirectAndIndirectLightingRIS;
				}
				// The guide is bound only outside RIS-only mode, because normalRoughnessDebug is
				// Invalid in that mode.
				if (!risOnly)
				{
					cmdBuffer.SetRayTracingTextureParam(rtpt.shader, Uniforms.RWNormalRoughnessProperty, normalRoughnessDebug.RenderTargetID);
				}

				cmdBuffer.DispatchRays(rtpt.shader, rayGenerationFunction, (uint)rtpt.size.x, (uint)rtpt.size.y, 1, rtpt.srpCamera.Camera);
			}
			DrasarioSRPProfileMarker.End(ref markers.directTrace, cmdBuffer);
			cmdBuffer.EndSample("ReSTIR DI");

			// 降噪
			cmdBuffer.BeginSample("Denoise");
			DrasarioSRPProfileMarker.Begin(ref markers.directDenoise, cmdBuffer);
			{
				// Denoised targets are allocated before the branch, so composition always has a
				// source whether NRD ran or the raw signal was copied.
				RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier, RenderTextures.OutputDenoisedDirectDiffuse, rtpt.outputTex.color.Descriptor, false, FilterMode.Trilinear);
				RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier, RenderTextures.OutputDenoisedDirectSpecular, rtpt.outputTex.color.Descriptor, false, FilterMode.Trilinear);
				denoisedDiffuse = new RenderTextureData(RenderTextures.OutputDenoisedDirectDiffuse, rtpt.outputTex.color.Descriptor);
				denoisedSpecular = new RenderTextureData(RenderTextures.OutputDenoisedDirectSpecular, rtpt.outputTex.color.Descriptor);

				// RELAX receives the raw pair plus depth, normal, material and motion from the
				// G-buffer as guides. With direct denoising off, Blit copies the raw signal
				// unchanged.
				if (nrdSettings.enableDirect)
				{
					nrd.directDenoiser.Denoise_RELAX(context, cmdBuffer, rtpt.srpCamera, diffuse, specular, denoisedDiffuse, denoisedSpecular, rtpt.inputTex.depth, rtpt.inputTex.normal, rtpt.inputTex.material, rtpt.inputTex.motion, nrdSettings.relaxDirect);
				}
				else
				{
					cmdBuffer.Blit(diffuse.RenderTargetID, denoisedDiffuse.RenderTargetID);
					cmdBuffer.Blit(specular.RenderTargetID, denoisedSpecular.RenderTargetID);
				}
			}
			DrasarioSRPProfileMarker.End(ref markers.directDenoise, cmdBuffer);
			cmdBuffer.EndSample("Denoise");

			cmdBuffer.EndSample("Direct Lighting");

			// In RIS-only mode the raw direct targets are not needed once denoised. In the other
			// mode they are kept, because the indirect pass writes into them next.
			if (indirectLightEnabled)
			{
				RenderTextureAllocator.ReleaseTemporaryRT(cmdBuffer, Identifier, RenderTextures.OutputDiffuse);
				RenderTextureAllocator.ReleaseTemporaryRT(cmdBuffer, Identifier, RenderTextures.OutputSpecular);
			}

			// 间接光照
			cmdBuffer.BeginSample("Indirect Lighting");
			// Separate indirect tracing happens only outside RIS-only mode. It overwrites the
			// diffuse and specular targets, which is why direct denoising is recorded before it.
			if (!indirectLightEnabled)
			{
				cmdBuffer.BeginSample("Path Trace");
				DrasarioSRPProfileMarker.Begin(ref markers.indirectTrace, cmdBuffer);
				{
					SetSkyboxParam(cmdBuffer, rtpt.shader, rtpt.imageInfiniteLight);
					SetRaytracingParam(cmdBuffer, rtpt.shader, in rtpt, in restir);
					cmdBuffer.SetRayTracingTextureParam(rtpt.shader, Uniforms.OutputDiffuseRTProperty, diffuse.RenderTargetID);
					cmdBuffer.SetRayTracingTextureParam(rtpt.shader, Uniforms.OutputSpecularRTProperty, specular.RenderTargetID);
					SetRadianceCacheParam(cmdBuffer, rtpt.shader, sharc, rtpt.cameraPosition, rtpt.previousCameraPosition, sharcSettings.sceneScale);
					var rayGenerationFunction = RayGenerationName.ComputeIndirectLighting;
					cmdBuffer.DispatchRays(rtpt.shader, rayGenerationFunction, (uint)rtpt.size.x, (uint)rtpt.size.y, 1, rtpt.srpCamera.Camera);
				}
				DrasarioSRPProfileMarker.End(ref markers.indirectTrace, cmdBuffer);
				cmdBuffer.EndSample("Path Trace");
			}

			// 降噪
			cmdBuffer.BeginSample("Denoise");
			DrasarioSRPProfileMarker.Begin(ref markers.indirectDenoise, cmdBuffer);
			{
				// The indirect sources are either the dedicated indirect targets (RIS-only) or the
				// reused direct targets, so the same denoise code serves both modes.
				RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier, RenderTextures.OutputDenoisedDiffuseIrradiance, rtpt.outputTex.color.Descriptor, false, FilterMode.Trilinear);
				RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier, RenderTextures.OutputDenoisedSpecularIrradiance, rtpt.outputTex.color.Descriptor, false, FilterMode.Trilinear);
				var diffuseIl = indirectDiffuse;
				denoisedDiffuseIl = new RenderTextureData(RenderTextures.OutputDenoisedDiffuseIrradiance, rtpt.outputTex.color.Descriptor);
				var specularIl = indirectSpecular;
				denoisedSpecularIl = new RenderTextureData(RenderTextures.OutputDenoisedSpecularIrradiance, rtpt.outputTex.color.Descriptor);

				if (nrdSettings.enableIndirect)
				{
					nrd.indirectDenoiser.Denoise_RELAX(context, cmdBuffer, rtpt.srpCamera, diffuseIl, specularIl, denoisedDiffuseIl, denoisedSpecularIl, rtpt.inputTex.depth, rtpt.inputTex.normal, rtpt.inputTex.material, rtpt.inputTex.motion, nrdSettings.relaxIndirect);
				}
				else
				{
					cmdBuffer.Blit(diffuseIl.RenderTargetID, denoisedDiffuseIl.RenderTargetID);
					cmdBuffer.Blit(specularIl.RenderTargetID, denoisedSpecularIl.RenderTargetID);
				}
			}
			DrasarioSRPProfileMarker.End(ref markers.indirectDenoise, cmdBuffer);
			cmdBuffer.EndSample("Denoise");

			cmdBuffer.EndSample("Indirect Lighting");

			// Releases whichever raw pair is still held: the dedicated indirect pair in RIS-only
			// mode, or the shared diffuse/specular pair otherwise. The normal/roughness guide is
			// kept because it is returned.
			if (indirectLightEnabled)
			{
				RenderTextureAllocator.ReleaseTemporaryRT(cmdBuffer, Identifier, RenderTextures.OutputIndirectDiffuse);
				RenderTextureAllocator.ReleaseTemporaryRT(cmdBuffer, Identifier, RenderTextures.OutputIndirectSpecular);
			}
			else
			{
				RenderTextureAllocator.ReleaseTemporaryRT(cmdBuffer, Identifier, RenderTextures.OutputDiffuse);
				RenderTextureAllocator.ReleaseTemporaryRT(cmdBuffer, Identifier, RenderTextures.OutputSpecular);
			}

			cmdBuffer.BeginSample("Recomposition");
			DrasarioSRPProfileMarker.Begin(ref markers.recomposition, cmdBuffer);
			{
				// Final Composition
				nrd.finalCompositionKernel.SetComputeTextureParam(cmdBuffer, Uniforms.OutputRTProperty, rtpt.outputTex.color.RenderTargetID);
				// Composition reads the four denoised terms together with depth, base color,
				// normal, material and custom data, and writes the final color into the caller's
				// output texture.
				nrd.finalCompositionKernel.SetComputeTextureParam(cmdBuffer, Uniforms.DepthRTProperty, rtpt.inputTex.depth.RenderTargetID);
				nrd.finalCompositionKernel.SetComputeTextureParam(cmdBuffer, Uniforms.BaseColorRTProperty, rtpt.inputTex.baseColor.RenderTargetID);
				nrd.finalCompositionKernel.SetComputeTextureParam(cmdBuffer, Uniforms.NormalRTProperty, rtpt.inputTex.normal.RenderTargetID);
				nrd.finalCompositionKernel.SetComputeTextureParam(cmdBuffer, Uniforms.MaterialRTProperty, rtpt.inputTex.material.RenderTargetID);
				nrd.finalCompositionKernel.SetComputeTextureParam(cmdBuffer, Uniforms.CustomDataRTProperty, rtpt.inputTex.customData.RenderTargetID);
				nrd.finalCompositionKernel.SetComputeTextureParam(cmdBuffer, Uniforms.InputDirectDiffuseRTProperty, denoisedDiffuse.RenderTargetID);
				nrd.finalCompositionKernel.SetComputeTextureParam(cmdBuffer, Uniforms.InputDirectSpecularRTProperty, denoisedSpecular.RenderTargetID);
				nrd.finalCompositionKernel.SetComputeTextureParam(cmdBuffer, Uniforms.InputIndirectDiffuseRTProperty, denoisedDiffuseIl.RenderTargetID);
				nrd.finalCompositionKernel.SetComputeTextureParam(cmdBuffer, Uniforms.InputIndirectSpecularRTProperty, denoisedSpecularIl.RenderTargetID);

				// The viewport size is the tracing size, and CeilDispatch rounds the group count
				// up so every pixel of that size is covered.
				cmdBuffer.SetComputeVectorParam(nrd.finalCompositionKernel.ComputeShader, Uniforms.ViewportSizeProperty, new Vector4(rtpt.size.x, rtpt.size.y));
				nrd.finalCompositionKernel.CeilDispatch(cmdBuffer, rtpt.size);

				// Releases are recorded after the dispatch, so in command order the denoised
				// targets live until composition has read them.
				RenderTextureAllocator.ReleaseTemporaryRT(cmdBuffer, Identifier, RenderTextures.OutputDenoisedDirectDiffuse);
				RenderTextureAllocator.ReleaseTemporaryRT(cmdBuffer, Identifier, RenderTextures.OutputDenoisedDirectSpecular);
				RenderTextureAllocator.ReleaseTemporaryRT(cmdBuffer, Identifier, RenderTextures.OutputDenoisedDiffuseIrradiance);
				RenderTextureAllocator.ReleaseTemporaryRT(cmdBuffer, Identifier, RenderTextures.OutputDenoisedSpecularIrradiance);
			}
			DrasarioSRPProfileMarker.End(ref markers.recomposition, cmdBuffer);
			cmdBuffer.EndSample("Recomposition");

			return normalRoughnessDebug;
		}

		/// <summary> 更新辐射缓存</summary>
		private static void UpdateRadianceCache(UnityEngine.Camera camera, CommandBuffer cmdBuffer, RadianceCache sharc, RadianceCache.Settings sharcSettings, RadianceCache.UpdateFlags updateFlags, RayTracingShader rayShader, RealTimePathTracerSettings rtpt, ref ProfilingMarkers markers)
		{
			// Integer division of the tracing size: 1920x1080 with factor 4 gives a 480x270 update
			// dispatch. The factor must be non-zero, since Vector2Int division by 0 throws.
			var updateSize = rtpt.size / sharcSettings.updateResolutionFactor;

			// The voxel buffers swap roles by frame parity: an even RenderedFrameIndex writes A
			// and reads B as previous, an odd one does the reverse. SetRadianceCacheParam applies
			// the same rule, so compute and ray tracing passes agree within a frame.
			var currVoxelBuffer = DrasarioRenderPipeline.RenderedFrameIndex % 2 == 0 ? sharc.voxelDataABuffer : sharc.voxelDataBBuffer;
			var prevVoxelBuffer = DrasarioRenderPipeline.RenderedFrameIndex % 2 == 0 ? sharc.voxelDataBBuffer : sharc.voxelDataABuffer;

			DrasarioSRPProfileMarker.Begin(ref markers.radianceCache, cmdBuffer);
			cmdBuffer.BeginSample("SHaRC");

			// Each stage tests its own bit with a bitwise AND, so stages can be enabled
			// independently, but they always run in the order clear, update, resolve, compaction.
			if ((updateFlags & RadianceCache.UpdateFlags.ShouldClear) > 0)
			{
				cmdBuffer.BeginSample("Clear");
				cmdBuffer.SetComputeIntParam(sharc.clearKernel.ComputeShader, Uniforms.EntriesCountProperty, (int)SHARC_ENTRIES_COUNT);
				sharc.clearKernel.SetComputeBufferParam(cmdBuffer, Uniforms.HashEntriesBufferProperty, sharc.hashEntriesBuffer);
				sharc.clearKernel.SetComputeBufferParam(cmdBuffer, Uniforms.CopyOffsetBufferProperty, sharc.copyOffsetBuffer);
				sharc.clearKernel.SetComputeBufferParam(cmdBuffer, Uniforms.VoxelDataBufferProperty, currVoxelBuffer);
				sharc.clearKernel.SetComputeBufferParam(cmdBuffer, Uniforms.VoxelDataBufferPrevProperty, prevVoxelBuffer);
				// One thread per entry in groups of 256: (8,388,608 + 255) / 256 = 32,768 groups.
				// The same group count is used for every SHaRC compute kernel below.
				sharc.clearKernel.Dispatch(cmdBuffer, (int)((SHARC_ENTRIES_COUNT + 255) / 256), 1, 1);
				cmdBuffer.EndSample("Clear");
			}

			if ((updateFlags & RadianceCache.UpdateFlags.EnableUpdate) > 0)
			{
				cmdBuffer.BeginSample("Update");
				// Only the current voxel buffer is bound to this kernel, so the previous frame's
				// buffer is left untouched for the update and resolve passes.
				cmdBuffer.SetComputeIntParam(sharc.clearBeforeUpdateKernel.ComputeShader, Uniforms.EntriesCountProperty, (int)SHARC_ENTRIES_COUNT);
				sharc.clearBeforeUpdateKernel.SetComputeBufferParam(cmdBuffer, Uniforms.VoxelDataBufferProperty, currVoxelBuffer);
				sharc.clearBeforeUpdateKernel.Dispatch(cmdBuffer, (int)((SHARC_ENTRIES_COUNT + 255) / 256), 1, 1);

				SetSkyboxParam(cmdBuffer, rayShader, rtpt.imageInfiniteLight);
				// A default ReSTIR_DI has enable false and null buffers, so the SHaRC shader gets
				// zero RIS sample counts, all reservoir indices 0, and no reservoir or light
				// buffers.
				SetRaytracingParam(cmdBuffer, rayShader, in rtpt, default);
				cmdBuffer.SetRayTracingIntParam(rayShader, Uniforms.UpdateResolutionFactorProperty, sharcSettings.updateResolutionFactor);
				SetRadianceCacheParam(cmdBuffer, rayShader, sharc, rtpt.cameraPosition, rtpt.previousCameraPosition, sharcSettings.sceneScale);
				// Dispatched at the reduced update size, with the plain Unity camera passed in by
				// the caller.
				cmdBuffer.DispatchRays(rayShader, SHARC_UPDATE_RAYGEN_NAME, (uint)updateSize.x, (uint)updateSize.y, 1, camera);
				cmdBuffer.EndSample("Update");
			}

			// resolve & compaction
			if ((updateFlags & RadianceCache.UpdateFlags.EnableResolve) > 0)
			{
				cmdBuffer.BeginSample("Resolve");
				// Resolve sees both voxel buffers, the camera movement between frames, and the
				// accumulation and staleness limits from the quality settings.
				sharc.resolveKernel.SetComputeBufferParam(cmdBuffer, Uniforms.HashEntriesBufferProperty, sharc.hashEntriesBuffer);
				sharc.resolveKernel.SetComputeBufferParam(cmdBuffer, Uniforms.CopyOffsetBufferProperty, sharc.copyOffsetBuffer);
				sharc.resolveKernel.SetComputeBufferParam(cmdBuffer, Uniforms.VoxelDataBufferProperty, currVoxelBuffer);
				sharc.resolveKernel.SetComputeBufferParam(cmdBuffer, Uniforms.VoxelDataBufferPrevProperty, prevVoxelBuffer);
				cmdBuffer.SetComputeFloatParam(sharc.resolveKernel.ComputeShader, Uniforms.SceneScaleProperty, sharcSettings.sceneScale);
				cmdBuffer.SetComputeIntParam(sharc.resolveKernel.ComputeShader, Uniforms.EntriesCountProperty, (int)SHARC_ENTRIES_COUNT);
				cmdBuffer.SetComputeVectorParam(sharc.resolveKernel.ComputeShader, Uniforms.CameraPositionProperty, rtpt.cameraPosition);
				cmdBuffer.SetComputeVectorParam(sharc.resolveKernel.ComputeShader, Uniforms.PreviousCameraPositionProperty, rtpt.previousCameraPosition);
				cmdBuffer.SetComputeIntParam(sharc.resolveKernel.ComputeShader, Uniforms.AccumulationFrameNumProperty, sharcSettings.accumulationFrameNum);
				cmdBuffer.SetComputeIntParam(sharc.resolveKernel.ComputeShader, Uniforms.StaleFrameNumMaxProperty, sharcSettings.staleFrameNumMax);
				sharc.resolveKernel.Dispatch(cmdBuffer, (int)((SHARC_ENTRIES_COUNT + 255) / 256), 1, 1);
				cmdBuffer.EndSample("Resolve");

				cmdBuffer.BeginSample("Compaction");
				// Compaction runs right after resolve under the same flag and shares the hash
				// entry and copy offset buffers bound to it.
				cmdBuffer.SetComputeIntParam(sharc.hashCopyKernel.ComputeShader, Uniforms.EntriesCountProperty, (int)SHARC_ENTRIES_COUNT);
				sharc.hashCopyKernel.SetComputeBufferParam(cmdBuffer, Uniforms.HashEntriesBufferProperty, sharc.hashEntriesBuffer);
				sharc.hashCopyKernel.SetComputeBufferParam(cmdBuffer, Uniforms.CopyOffsetBufferProperty, sharc.copyOffsetBuffer);
				sharc.hashCopyKernel.Dispatch(cmdBuffer, (int)((SHARC_ENTRIES_COUNT + 255) / 256), 1, 1);
				cmdBuffer.EndSample("Compaction");
			}

			cmdBuffer.EndSample("SHaRC");
			DrasarioSRPProfileMarker.End(ref markers.radianceCache, cmdBuffer);
		}

		/// <summary> 设置光追管线的参数</summary>
		private static void SetRaytracingParam(CommandBuffer cmdBuffer, RayTracingShader rayShader, in RealTimePathTracerSettings rtpt, in ReSTIR_DI restir)
		{
			// Binds everything the ray generation programs read except radiance cache and sky
			// data. It is called before each DispatchRays, including the SHaRC update, which
			// passes a default ReSTIR_DI.
			cmdBuffer.SetRayTracingShaderPass(rayShader, rtpt.shaderPass);
			cmdBuffer.SetRayTracingAccelerationStructure(rayShader, Uniforms.AccelerationStructureProperty, rtpt.rtas);
			// The extension buffer is bound only when present in the settings snapshot.
			if (rtpt.nvidiaExtBuffer != null)
			{
				cmdBuffer.SetRayTracingBufferParam(rayShader, Uniforms.NvidiaExtProperty, rtpt.nvidiaExtBuffer);
			}

			cmdBuffer.SetRayTracingTextureParam(rayShader, Uniforms.BaseColorRTProperty, rtpt.inputTex.baseColor.RenderTargetID);
			cmdBuffer.SetRayTracingTextureParam(rayShader, Uniforms.NormalRTProperty, rtpt.inputTex.normal.RenderTargetID);
			// History normal/roughness is optional; when it is invalid, its binding is skipped.
			if (rtpt.inputTex.historyNormalRoughness.IsValid)
			{
				cmdBuffer.SetRayTracingTextureParam(rayShader, Uniforms.HistoryNormalRoughnessRTProperty, rtpt.inputTex.historyNormalRoughness.RenderTargetID);
			}
			cmdBuffer.SetRayTracingTextureParam(rayShader, Uniforms.MaterialRTProperty, rtpt.inputTex.material.RenderTargetID);
			cmdBuffer.SetRayTracingTextureParam(rayShader, Uniforms.CustomDataRTProperty, rtpt.inputTex.customData.RenderTargetID);
			cmdBuffer.SetRayTracingTextureParam(rayShader, Uniforms.DepthRTProperty, rtpt.inputTex.depth.RenderTargetID);
			cmdBuffer.SetRayTracingTextureParam(rayShader, Uniforms.MotionRTProperty, rtpt.inputTex.motion.RenderTargetID);

			cmdBuffer.SetRayTracingFloatParam(rayShader, Uniforms.DepthBiasProperty, rtpt.depthBias);

			cmdBuffer.SetRayTracingTextureParam(rayShader, Uniforms.SecondaryLayerRTProperty, rtpt.inputTex.secondaryLayerRT.RenderTargetID);

			// The view matrix's translation column is replaced by (0,0,0,1), leaving only
			// rotation. The product with the GPU-adjusted projection therefore maps
			// camera-relative positions (world position minus camera position) to clip space. It
			// is set as a global matrix, not per shader.
			float4x4 invViewMatrix = rtpt.srpCamera.ViewMatrix;
			invViewMatrix.c3 = new float4(0.0f, 0.0f, 0.0f, 1.0f); // 将平移部分置为零
			var relativeProject = math.mul(GL.GetGPUProjectionMatrix(rtpt.srpCamera.ProjectionMatrix, false), invViewMatrix);
			cmdBuffer.SetGlobalMatrix(Uniforms.CameraRelativeViewProjectionMatrixProperty, relativeProject);
			var cameraInverseView = rtpt.srpCamera.Camera.cameraToWorldMatrix;
			cmdBuffer.SetRayTracingMatrixParam(rtpt.shader, Uniforms.CameraInverseViewProperty, cameraInverseView);

			// Set the path tracing parameters
			cmdBuffer.SetRayTracingIntParam(rayShader, Uniforms.IndirectBounceCountProperty, rtpt.indirectBounceCount);

			// reSTIR DI
			if (restir.enable)
			{
				// With ReSTIR enabled the quality sample counts are passed through; otherwise both
				// are forced to 0, which is what the SHaRC update call gets.
				cmdBuffer.SetRayTracingIntParam(rayShader, Uniforms.RisInitialSampleCountProperty, rtpt.risInitialSampleCount);
				cmdBuffer.SetRayTracingIntParam(rayShader, Uniforms.RisIndirectSampleCountProperty, rtpt.risIndirectSampleCount);
			}
			else
			{
				cmdBuffer.SetRayTracingIntParam(rayShader, Uniforms.RisInitialSampleCountProperty, 0);
				cmdBuffer.SetRayTracingIntParam(rayShader, Uniforms.RisIndirectSampleCountProperty, 0);
			}

			// Either 1.0 or 0.0, as chosen in ExecuteInternal. The SHaRC update sees the same
			// value because it shares the settings snapshot.
			cmdBuffer.SetRayTracingFloatParam(rayShader, Uniforms.EnableInitialVisibilityProperty, rtpt.enableInitialVisibility);

			// The six indices chosen by Refresh tell each pass which third of the reservoir buffer
			// to read or write. With a default ReSTIR_DI all six are 0.
			cmdBuffer.SetRayTracingIntParam(rayShader, Uniforms.InitialResamplingOutputIndexProperty, (int)restir.initialResamplingOutputIndex);
			cmdBuffer.SetRayTracingIntParam(rayShader, Uniforms.TemporalResamplingInputIndexProperty, (int)restir.temporalResamplingInputIndex);
			cmdBuffer.SetRayTracingIntParam(rayShader, Uniforms.TemporalResamplingOutputIndexProperty, (int)restir.temporalResamplingOutputIndex);
			cmdBuffer.SetRayTracingIntParam(rayShader, Uniforms.SpatialResamplingInputIndexProperty, (int)restir.spatialResamplingInputIndex);
			cmdBuffer.SetRayTracingIntParam(rayShader, Uniforms.SpatialResamplingOutputIndexProperty, (int)restir.spatialResamplingOutputIndex);
			cmdBuffer.SetRayTracingIntParam(rayShader, Uniforms.FinalResamplingInputIndexProperty, (int)restir.finalResamplingInputIndex);

			// Reservoir and neighbour-offset buffers are bound only when allocated. The neighbour
			// count comes from the buffer itself: 8192 offsets, as created in Create.
			if (restir.reservoirBuffer != null)
			{
				cmdBuffer.SetRayTracingBufferParam(rayShader, Uniforms.RWHistoryRestirDIReservoirProperty, restir.reservoirBuffer);
			}

			if (restir.neighbourOffsetsBuffer != null)
			{
				cmdBuffer.SetRayTracingBufferParam(rayShader, Uniforms.RestirDINeighbourOffsetsBufferProperty, restir.neighbourOffsetsBuffer);
				cmdBuffer.SetRayTracingIntParam(rayShader, Uniforms.RestirDINeighbourOffsetCountProperty, restir.neighbourOffsetsBuffer.count);
			}

			// The light snapshot and remap buffers are bound as a pair, together with the slot
			// that Refresh flips each frame. The remap build flag is set only when temporal
			// resampling is active.
			if (restir.lightSnapshotBuffer != null && restir.lightRemapBuffer != null)
			{
				cmdBuffer.SetRayTracingBufferParam(rayShader, Uniforms.RWRestirDILightSnapshotProperty, restir.lightSnapshotBuffer);
				cmdBuffer.SetRayTracingBufferParam(rayShader, Uniforms.RWRestirDILightRemapProperty, restir.lightRemapBuffer);
				cmdBuffer.SetRayTracingIntParam(rayShader, Uniforms.RestirDILightSnapshotSlotProperty, (int)restir.lightSnapshotSlot);

				// Build light remap when temporal resampling is active (temporal reuse needed)
				bool buildRemap = restir.mode is ReSTIR_DI.ResamplingMode.TemporalOnly or ReSTIR_DI.ResamplingMode.TemporalAndSpatial;
				cmdBuffer.SetRayTracingIntParam(rayShader, Uniforms.RestirDIBuildLightRemapProperty, buildRemap ? 1 : 0);
				cmdBuffer.SetRayTracingVectorParam(rayShader, Uniforms.RestirDICameraPositionProperty, rtpt.srpCamera.transform.position);
			}
		}

		/// <summary> 设置光追管线天空盒的参数</summary>
		private static void SetSkyboxParam(CommandBuffer commandBuffer, RayTracingShader rayTracingShader, in GPUImageInfineLight imageInfiniteLight)
		{
			// Binds the image-based infinite light's texture, Y rotation and scale under the sky
			// property names.
			commandBuffer.SetRayTracingTextureParam(rayTracingShader, Uniforms.SkyboxTextureProperty, imageInfiniteLight.texture);
			commandBuffer.SetRayTracingFloatParam(rayTracingShader, Uniforms.SkyboxRotationProperty, imageInfiniteLight.rotationY);
			commandBuffer.SetRayTracingFloatParam(rayTracingShader, Uniforms.SkyboxIlluminanceProperty, imageInfiniteLight.scale);
		}

		/// <summary> 设置光追管线辐射缓存的参数</summary>
		private static void SetRadianceCacheParam(CommandBuffer cmdBuffer, RayTracingShader rayShader, in RadianceCache sharc, Vector3 cameraPosition, Vector3 previousCameraPosition, float sceneScale)
		{
			// Must use the same parity rule as UpdateRadianceCache: even frames bind A as current
			// and B as previous.
			var currVoxelBuffer = DrasarioRenderPipeline.RenderedFrameIndex % 2 == 0 ? sharc.voxelDataABuffer : sharc.voxelDataBBuffer;
			var prevVoxelBuffer = DrasarioRenderPipeline.RenderedFrameIndex % 2 == 0 ? sharc.voxelDataBBuffer : sharc.voxelDataABuffer;

			cmdBuffer.SetRayTracingBufferParam(rayShader, Uniforms.HashEntriesBufferProperty, sharc.hashEntriesBuffer);
			cmdBuffer.SetRayTracingBufferParam(rayShader, Uniforms.CopyOffsetBufferProperty, sharc.copyOffsetBuffer);
			cmdBuffer.SetRayTracingBufferParam(rayShader, Uniforms.VoxelDataBufferProperty, currVoxelBuffer);
			cmdBuffer.SetRayTracingBufferParam(rayShader, Uniforms.VoxelDataBufferPrevProperty, prevVoxelBuffer);
			cmdBuffer.SetRayTracingFloatParam(rayShader, Uniforms.SceneScaleProperty, sceneScale);
			// The entry count is the fixed 128 × 65,536 = 8,388,608 used to size every SHaRC
			// buffer.
			cmdBuffer.SetRayTracingIntParam(rayShader, Uniforms.EntriesCountProperty, (int)SHARC_ENTRIES_COUNT);
			cmdBuffer.SetRayTracingVectorParam(rayShader, Uniforms.CameraPositionProperty, cameraPosition);
			cmdBuffer.SetRayTracingVectorParam(rayShader, Uniforms.PreviousCameraPositionProperty, previousCameraPosition);
		}

		/// <summary> 获取输入类型</summary>
		protected override void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
		{
			// The order here defines the input indices read in ExecuteInternal, from 0
			// (acceleration structure) to 12 (command buffer), and the total must be the 13 passed
			// to the base constructor. The entries created with true are the ones ExecuteInternal
			// tests with valid (0, 10, 11) or passes to GetCommandBuffer (12).
			graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.AccelerationStructure, true); // 加速结构
			graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture); // 反射率
			graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture); // 法线
			graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture); // 材质属性
			graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture); // 自定义数据
			graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture); // 二级层
			graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture); // 深度
			graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture); // 运动矢量
			graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture); // 输出
			// The sky light is described as a raw struct of UnsafeUtility.SizeOf bytes and read
			// back in ExecuteInternal with GetData<GPUImageInfineLight>.
			graphicsDataDescriptions[count++] = new GraphicsDataDescription(UnsafeUtility.SizeOf<GPUImageInfineLight>(), false); // 天光
			graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true); // 历史法线粗糙度
			graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true); // 历史深度
			graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true); // 命令缓冲
		}

		/// <summary> 获取输出类型</summary>
		protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
		{
			// Four outputs, matching the base constructor's 4 and the outputs[0..3] assignments in
			// ExecuteInternal and ByPassInternal.
			graphicsDataTypes[count++] = GraphicsDataType.RenderTexture; // 反射率
			graphicsDataTypes[count++] = GraphicsDataType.RenderTexture; // 高光
			graphicsDataTypes[count++] = GraphicsDataType.RenderTexture; // 法线+粗糙度蒙版
			graphicsDataTypes[count++] = GraphicsDataType.RenderTexture; // 高光距离
		}

		/// <summary> 历史缓冲键</summary>
		public static class HistoryBuffer
		{
			public readonly static int RisDiBuffer = "History_RisDiBuffer".GetHashCode();
		}

		/// <summary> Denoiser标识</summary>
		public static class Denoisers
		{
			/// <summary>
			/// Keys given to the two NRDDiffuseSpecularDenoiser instances in
			/// NVRealtimeDenoising.Create, so the direct and indirect denoisers are created with
			/// different keys.
			/// </summary>
			public readonly static int DirectLighting = "RTPT_DirectLighting".GetHashCode();
			public readonly static int IndirectLighting = "RTPT_IndirectLighting".GetHashCode();
		}

		/// <summary> 探查器打点</summary>
		public struct ProfilingMarkers
		{
			/// <summary> 全局</summary>
			public DrasarioSRPProfileMarker global;
			/// <summary> 辐射缓存</summary>
			public DrasarioSRPProfileMarker radianceCache;
			/// <summary> 直接追踪</summary>
			public DrasarioSRPProfileMarker directTrace;
			/// <summary> 直接降噪</summary>
			public DrasarioSRPProfileMarker directDenoise;
			/// <summary> 间接追踪</summary>
			public DrasarioSRPProfileMarker indirectTrace;
			/// <summary> 间接降噪</summary>
			public DrasarioSRPProfileMarker indirectDenoise;
			/// <summary> 组合</summary>
			public DrasarioSRPProfileMarker recomposition;

			/// <summary> 创建一个探查器打点</summary>
			public static ProfilingMarkers Create()
			{
				// Each marker is created with its debugger name. IsValid requires all seven, so
				// IsCreated fails if any one of them did not come out valid.
				ProfilingMarkers result = new ProfilingMarkers();

				DrasarioSRPProfileMarker.Create(ref result.global, RealTimePathTracingDebugger.MarkerName);
				DrasarioSRPProfileMarker.Create(ref result.radianceCache, RealTimePathTracingDebugger.MarkerRadianceCacheName);
				DrasarioSRPProfileMarker.Create(ref result.directTrace, RealTimePathTracingDebugger.MarkerDirectTraceName);
				DrasarioSRPProfileMarker.Create(ref result.directDenoise, RealTimePathTracingDebugger.MarkerDirectDenoiseName);
				DrasarioSRPProfileMarker.Create(ref result.indirectTrace, RealTimePathTracingDebugger.MarkerIndirectTraceName);
				DrasarioSRPProfileMarker.Create(ref result.indirectDenoise, RealTimePathTracingDebugger.MarkerIndirectDenoiseName);
				DrasarioSRPProfileMarker.Create(ref result.recomposition, RealTimePathTracingDebugger.MarkerRecompositionName);

				return result;
			}

			/// <summary> 销毁一个探查器打点</summary>
			public static void Dispose(ref ProfilingMarkers markers)
			{
				// Destroys the same seven markers Create made, each by ref.
				DrasarioSRPProfileMarker.Destroy(ref markers.global);
				DrasarioSRPProfileMarker.Destroy(ref markers.radianceCache);
				DrasarioSRPProfileMarker.Destroy(ref markers.directTrace);
				DrasarioSRPProfileMarker.Destroy(ref markers.directDenoise);
				DrasarioSRPProfileMarker.Destroy(ref markers.indirectTrace);
				DrasarioSRPProfileMarker.Destroy(ref markers.indirectDenoise);
				DrasarioSRPProfileMarker.Destroy(ref markers.recomposition);
			}

			/// <summary> 数据源是否有效</summary>
			public static bool IsValid(ProfilingMarkers markers)
			{
				return DrasarioSRPProfileMarker.IsValid(markers.global) && DrasarioSRPProfileMarker.IsValid(markers.radianceCache) && DrasarioSRPProfileMarker.IsValid(markers.directTrace) && DrasarioSRPProfileMarker.IsValid(markers.directDenoise) && DrasarioSRPProfileMarker.IsValid(markers.indirectTrace) && DrasarioSRPProfileMarker.IsValid(markers.indirectDenoise) && DrasarioSRPProfileMarker.IsValid(markers.recomposition);
			}
		}

		/// <summary> 辐射缓存</summary>
		public struct RadianceCache
		{
			/// <summary> 支持该辐射缓存的ComputeShader内核</summary>
			public ComputeKernel clearKernel;
			/// <summary> 在更新之前支持该辐射缓存的ComputeShader内核</summary>
			public ComputeKernel clearBeforeUpdateKernel;
			/// <summary> 支持该辐射缓存的ComputeShader内核</summary>
			public ComputeKernel resolveKernel;
			/// <summary> 支持该辐射缓存的ComputeShader内核</summary>
			public ComputeKernel hashCopyKernel;
			/// <summary> 这个辐射缓存的地址映射数据</summary>
			public GraphicsBuffer hashEntriesBuffer;
			/// <summary> 辐射缓存的数据</summary>
			public GraphicsBuffer voxelDataABuffer;
			/// <summary> 辐射缓存的数据</summary>
			public GraphicsBuffer voxelDataBBuffer;
			/// <summary> 用于排列数据的缓冲区</summary>
			public GraphicsBuffer copyOffsetBuffer;

			/// <summary> 创建辐射缓存资源</summary>
			public static RadianceCache Create(ComputeShader shader)
			{
				// All four buffers hold 8,388,608 elements: hash entries at 8 bytes (64 MiB), two
				// voxel buffers at 16 bytes (128 MiB each) and copy offsets at 4 bytes (32 MiB),
				// about 352 MiB in total.
				var rc = new RadianceCache
				{
					clearKernel = ComputeKernel.TryCreate(shader, SHARC_CLEAR_KERNEL_NAME),
					clearBeforeUpdateKernel = ComputeKernel.TryCreate(shader, SHARC_CLEAR_BEFORE_UPDATE_KERNEL_NAME),
					resolveKernel = ComputeKernel.TryCreate(shader, SHARC_RESOLVE_KERNEL_NAME),
					hashCopyKernel = ComputeKernel.TryCreate(shader, SHARC_HASH_COPY_KERNEL_NAME),
					hashEntriesBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, (int)SHARC_ENTRIES_COUNT, 8) { name = "SHaRC Hash Entries" },
					voxelDataABuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, (int)SHARC_ENTRIES_COUNT, 16) { name = "SHaRC Voxel Data A" },
					voxelDataBBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, (int)SHARC_ENTRIES_COUNT, 16) { name = "SHaRC Voxel Data B" },
					copyOffsetBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, (int)SHARC_ENTRIES_COUNT, 4) { name = "SHaRC Copy Offset" },
				};

				return rc;
			}

			/// <summary> 检查是否有有效的辐射缓存</summary>
			public static bool IsValid(in RadianceCache rc)
			{
				// Valid only if all four kernels were found in the shader and all four buffers
				// exist.
				return ComputeKernel.IsValid(rc.clearKernel) && ComputeKernel.IsValid(rc.clearBeforeUpdateKernel) && ComputeKernel.IsValid(rc.resolveKernel) && ComputeKernel.IsValid(rc.hashCopyKernel) && rc.hashEntriesBuffer != null && rc.voxelDataABuffer != null && rc.voxelDataBBuffer != null && rc.copyOffsetBuffer != null;
			}

			/// <summary> 处理辐射缓存</summary>
			public static void Dispose(ref RadianceCache rc)
			{
				GraphicsHelper.ReleaseGraphicsBuffer(ref rc.hashEntriesBuffer);
				GraphicsHelper.ReleaseGraphicsBuffer(ref rc.voxelDataABuffer);
				GraphicsHelper.ReleaseGraphicsBuffer(ref rc.voxelDataBBuffer);
				GraphicsHelper.ReleaseGraphicsBuffer(ref rc.copyOffsetBuffer);

				ComputeKernel.Dispose(ref rc.clearKernel);
				ComputeKernel.Dispose(ref rc.clearBeforeUpdateKernel);
				ComputeKernel.Dispose(ref rc.resolveKernel);
				ComputeKernel.Dispose(ref rc.hashCopyKernel);
			}

			/// <summary> 描述辐射缓存</summary>
			public struct Settings
			{
				/// <summary> 更新分辨率</summary>
				public int updateResolutionFactor;
				/// <summary> 场景缩放</summary>
				public float sceneScale;
				/// <summary> 累加帧数量</summary>
				public int accumulationFrameNum;
				/// <summary> 陈旧最大帧数量</summary>
				public int staleFrameNumMax;
			}

			/// <summary> 辐射缓存更新标记</summary>
			public enum UpdateFlags
			{
				/// <summary> 无</summary>
				None = 0,
				/// <summary> 启用更新</summary>
				EnableUpdate = 1 << 0,
				/// <summary> 启用解析</summary>
				EnableResolve = 1 << 1,
				/// <summary> 应该清理</summary>
				ShouldClear = 1 << 2,
				/// <summary> 全部</summary>
				Everything = ~0
			}
		}

		/// <summary> ReSTIR DI</summary>
		public struct ReSTIR_DI
		{
			/// <summary> 缓冲区计数</summary>
			const int ReservoirBufferCount = 3;
			/// <summary> 邻近偏移数量</summary>
			const int NeighborOffsetCount = 8192;
			/// <summary> 最大转换灯光计数</summary>
			const int MaxTranslatedLightCount = 4096;

			/// <summary> 是否启用</summary>
			public bool enable;
			/// <summary> 最后是否有效</summary>
			public bool isTemporalValid;
			/// <summary> 模式</summary>
			public ResamplingMode mode;
			/// <summary> 输出缓冲的指针</summary>
			public uint currentFrameOutputReservoirIndex;
			/// <summary> 最后输出缓冲的指针</summary>
			public uint lastFrameOutputReservoirIndex;
			/// <summary> 邻近偏移缓冲区</summary>
			public GraphicsBuffer neighbourOffsetsBuffer;
			/// <summary> 储备数据缓冲区</summary>
			public GraphicsBuffer reservoirBuffer;
			/// <summary> 灯光快照缓冲区</summary>
			public GraphicsBuffer lightSnapshotBuffer;
			/// <summary> 灯光重映射缓冲区</summary>
			public GraphicsBuffer lightRemapBuffer;
			/// <summary> 0 or 1 -- double buffered ping-pong</summary>
			public uint lightSnapshotSlot;
			/// <summary> 初始重采样输出的索引</summary>
			public uint initialResamplingOutputIndex;
			/// <summary> Index where temporal resampling reads the "old frame"</summary>
			public uint temporalResamplingInputIndex;
			/// <summary> Index where temporal resampling writes its output</summary>
			public uint temporalResamplingOutputIndex;
			/// <summary> 空间重采样读取输入的索引</summary>
			public uint spatialResamplingInputIndex;
			/// <summary> Index where spatial resampling writes its output</summary>
			public uint spatialResamplingOutputIndex;
			/// <summary> Index where shading reads the final resampled reservoirs</summary>
			public uint finalResamplingInputIndex;
			/// <summary>
			/// Allocates the fixed-size buffers and uploads the neighbour offsets: 8192 float2
			/// offsets, 4096 × 2 + 2 = 8194 uint4 snapshot entries, and 4097 uint remap entries.
			/// The reservoir buffer stays null and enable stays false until Refresh, so IsValid is
			/// false right after Create.
			/// </summary>
			public static unsafe ReSTIR_DI Create()
			{
				var restir = new ReSTIR_DI
				{
					isTemporalValid = false,
					reservoirBuffer = null,
					enable = false,
					lastFrameOutputReservoirIndex = 0,
					currentFrameOutputReservoirIndex = 0,
					initialResamplingOutputIndex = 0,
					temporalResamplingInputIndex = 0,
					temporalResamplingOutputIndex = 0,
					spatialResamplingInputIndex = 0,
					spatialResamplingOutputIndex = 0,
					finalResamplingInputIndex = 0,
					mode = ResamplingMode.None,
					neighbourOffsetsBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, NeighborOffsetCount, UnsafeUtility.SizeOf<float2>()),
					lightSnapshotBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, MaxTranslatedLightCount * 2 + 2, UnsafeUtility.SizeOf<uint4>()),
					lightRemapBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, MaxTranslatedLightCount + 1, sizeof(uint)),
					lightSnapshotSlot = 0,
				};

				// The offsets are generated into a temporary NativeArray through its pointer,
				// uploaded once with SetData and disposed immediately; nothing in this struct
				// writes them again.
				var neighborOffsets = new NativeArray<float2>(NeighborOffsetCount, Allocator.Temp, NativeArrayOptions.ClearMemory);
				FillNeighborOffsetBuffer((float2*)neighborOffsets.GetUnsafePtr(), (uint)neighborOffsets.Length);
				restir.neighbourOffsetsBuffer.SetData(neighborOffsets);
				neighborOffsets.Dispose();

				return restir;
			}

			/// <summary> 检查数据是否有效 </summary>
			public static bool IsValid(in ReSTIR_DI restir)
			{
				// Requires the lazily created reservoir buffer, so this is false between Create
				// and the first Refresh.
				return restir.reservoirBuffer != null && restir.neighbourOffsetsBuffer != null && restir.lightSnapshotBuffer != null && restir.lightRemapBuffer != null;
			}

			/// <summary> 刷新，每帧按尺寸更新 </summary>
			public static void Refresh(ref ReSTIR_DI restir, Vector2Int size, bool temporalDataValid, ResamplingMode mode)
			{
				// Called once per executed frame before any dispatch. It sets enable, decides
				// whether temporal data is usable, picks the effective mode and rotates the three
				// reservoir indices.
				restir.enable = true;
				restir.isTemporalValid = temporalDataValid;
				// The reservoir buffer holds three slices of size.x × size.y reservoirs; for
				// example 1920 × 1080 × 3 = 6,220,800 entries of the 48-byte RestirDI_Reservoir.
				// It only grows, so a smaller size reuses the larger buffer, and any reallocation
				// discards temporal validity because the old contents are gone.
				if (restir.reservoirBuffer == null)
				{
					restir.reservoirBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, size.x * size.y * ReservoirBufferCount, UnsafeUtility.SizeOf<RestirDI_Reservoir>());
					restir.isTemporalValid = false;
				}
				else if (restir.reservoirBuffer.count < size.x * size.y * ReservoirBufferCount)
				{
					restir.reservoirBuffer.Dispose();
					restir.reservoirBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, size.x * size.y * ReservoirBufferCount, UnsafeUtility.SizeOf<RestirDI_Reservoir>());
					restir.isTemporalValid = false;
				}

				if (restir.reservoirBuffer == null)
				{
					restir.isTemporalValid = false;
				}

				// disable resampling if restir is disabled OR if there's no last frame data.
				if (!restir.isTemporalValid || !restir.enable)
				{
					// Without usable temporal data, every resampling stage is off for this frame,
					// whatever mode the caller asked for.
					restir.mode = ResamplingMode.None;
				}
				else
				{
					restir.mode = mode;
				}

				// The previous frame's output index becomes this frame's starting point; the three
				// slots rotate among 0, 1 and 2.
				restir.lastFrameOutputReservoirIndex = restir.currentFrameOutputReservoirIndex;
				if (restir.mode is ResamplingMode.FusedSpatioTemporal)
				{
					// the fused mode outputs to the last frame's index
					// so we never actually read from lastFrameOutputReservoirIndex
					restir.initialResamplingOutputIndex = (restir.lastFrameOutputReservoirIndex + 1) % ReservoirBufferCount;
					// Fused example with last index 1: initial output 2, temporal output 1, final
					// input 2, and 2 becomes the next frame's last index.
					restir.temporalResamplingOutputIndex = restir.lastFrameOutputReservoirIndex;
					restir.finalResamplingInputIndex = restir.initialResamplingOutputIndex;
					restir.currentFrameOutputReservoirIndex = restir.finalResamplingInputIndex;
				}
				else
				{
					// Example with last index 0 and TemporalAndSpatial: initial output 1, temporal
					// reads 0 and writes 2, spatial reads 2 and writes 0, and shading reads 0.
					// With None and last index 0, initial and temporal output are both 1 and
					// shading reads 1.
					var usingTemporal = restir.mode is ResamplingMode.TemporalOnly or ResamplingMode.TemporalAndSpatial;
					var usingSpatial = restir.mode is ResamplingMode.SpatialOnly or ResamplingMode.TemporalAndSpatial;
					// because we don't run initial resampling if we aren't using ReSTIR (can just use the output from the past frame)
					// we have to consider this case when deciding which buffers to read/write to
					var augmentedLastFrameIndex = restir.lastFrameOutputReservoirIndex;
					restir.temporalResamplingInputIndex = augmentedLastFrameIndex;
					restir.initialResamplingOutputIndex = (augmentedLastFrameIndex + 1) % ReservoirBufferCount;
					// ping-pong between the temporal and initial resampling indices if we are using temporal
					restir.temporalResamplingOutputIndex = usingTemporal ? (augmentedLastFrameIndex + 2) % ReservoirBufferCount : restir.initialResamplingOutputIndex;
					restir.spatialResamplingInputIndex = restir.temporalResamplingOutputIndex;
					// the output of spatial resampling buffer overwrites the last frame buffer
					restir.spatialResamplingOutputIndex = augmentedLastFrameIndex;
					restir.finalResamplingInputIndex = usingSpatial ? restir.spatialResamplingOutputIndex : restir.temporalResamplingOutputIndex;
					// The carried index is the temporal output. With temporal resampling, the next
					// frame's initial output is (this index + 1) % 3, which is this frame's
					// spatial output slot, so that slot is overwritten next frame.
					restir.currentFrameOutputReservoirIndex = restir.temporalResamplingOutputIndex;
				}

				// Alternates between 0 and 1 on every Refresh, so consecutive frames use different
				// light snapshot slots.
				restir.lightSnapshotSlot = 1 - restir.lightSnapshotSlot;
			}

			/// <summary> 清空数据 </summary>
			public static void Dispose(ref ReSTIR_DI restir)
			{
				// Releases all four buffers and clears both flags. A later Refresh would allocate
				// a new reservoir buffer, but the other three buffers are only created in Create.
				GraphicsHelper.ReleaseGraphicsBuffer(ref restir.reservoirBuffer);
				GraphicsHelper.ReleaseGraphicsBuffer(ref restir.neighbourOffsetsBuffer);
				GraphicsHelper.ReleaseGraphicsBuffer(ref restir.lightSnapshotBuffer);
				GraphicsHelper.ReleaseGraphicsBuffer(ref restir.lightRemapBuffer);

				restir.enable = false;
				restir.isTemporalValid = false;
			}

			/// <summary> 初始化邻近偏移缓冲区 </summary>
			private static unsafe void FillNeighborOffsetBuffer(float2* buffer, uint neighborOffsetCount)
			{
				// R2 低差异序列，比纯随机采样分布更均匀
				var neighborOffsetIndex = 0;
				// Starting from (0.5, 0.5), each step adds a fixed fraction to each coordinate and
				// wraps into [0,1). First step: x reaches 1.2549 and wraps to 0.2549, y reaches
				// 1.0698 and wraps to 0.0698.
				var x = 0.5f;
				var y = 0.5f;
				while (neighborOffsetIndex < neighborOffsetCount)
				{
					x += 0.7548776662f;
					y += 0.5698402910f;
					if (x >= 1f)
					{
						x--;
					}
					if (y >= 1f)
					{
						y--;
					}

					// 只保留单位圆内的点
					if ((x - 0.5f) * (x - 0.5f) + (y - 0.5f) * (y - 0.5f) > 0.25f)
					{
						// Points outside the disc of radius 0.5 around (0.5, 0.5) are skipped
						// without advancing the index. About π/4 ≈ 78.5% of points are kept, so
						// filling 8192 offsets takes roughly 10,400 steps.
						continue;
					}

					// Kept points are mapped to the unit disc around the origin. The first point
					// (0.2549, 0.0698) has a squared distance of 0.2451 ≤ 0.25 and is stored as
					// about (-0.490, -0.860).
					buffer[neighborOffsetIndex++] = new float2((x - 0.5f) * 2f, (y - 0.5f) * 2f);
				}
			}

			/// <summary> 重采样模式 </summary>
			public enum ResamplingMode
			{
				/// <summary> 无重采样 </summary>
				None,
				/// <summary> 仅空间候选重采样 </summary>
				SpatialOnly,
				/// <summary> 仅时间候选重采样 </summary>
				TemporalOnly,
				/// <summary> 时间与空间重采样 </summary>
				TemporalAndSpatial,
				/// <summary> 融合时空重采样 </summary>
				FusedSpatioTemporal,
			}
		}

        /// <summary> NVIDIA实时降噪器</summary>
        public struct NVRealtimeDenoising
		{
			/// <summary> 最终组合核</summary>
			public ComputeKernel finalCompositionKernel;
			/// <summary> 直接光照降噪器</summary>
			public NRDDiffuseSpecularDenoiser directDenoiser;
			/// <summary> 间接光照降噪器</summary>
			public NRDDiffuseSpecularDenoiser indirectDenoiser;

			/// <summary> 创建并初始化实时降噪器</summary>
			public static NVRealtimeDenoising Create(ComputeShader shader)
			{
				// The final-composition kernel comes from the module's compute shader, and the two
				// denoisers are keyed with the DirectLighting and IndirectLighting hashes.
				return new NVRealtimeDenoising
				{
					finalCompositionKernel = ComputeKernel.TryCreate(shader, _FinalCompositionKernelName),
					directDenoiser = new NRDDiffuseSpecularDenoiser(Denoisers.DirectLighting),
					indirectDenoiser = new NRDDiffuseSpecularDenoiser(Denoisers.IndirectLighting)
				};
			}

			/// <summary> 检查实时降噪器是否有效</summary>
			public static bool IsValid(in NVRealtimeDenoising nrd)
			{
				return ComputeKernel.IsValid(nrd.finalCompositionKernel) && nrd.directDenoiser != null && nrd.indirectDenoiser != null;
			}

			/// <summary> 处理实时去噪数据</summary>
			public static void Dispose(ref NVRealtimeDenoising nrd)
			{
				// Null checks let Dispose run on a partly created instance. The denoiser fields
				// are nulled after disposal, so IsValid reports false afterwards.
				if (nrd.directDenoiser != null)
				{
					nrd.directDenoiser.Dispose();
					nrd.directDenoiser = null;
				}

				if (nrd.indirectDenoiser != null)
				{
					nrd.indirectDenoiser.Dispose();
					nrd.indirectDenoiser = null;
				}

				ComputeKernel.Dispose(ref nrd.finalCompositionKernel);
			}

			/// <summary>
			/// Per-frame denoiser choices, built in ExecuteInternal. A stage is enabled only when
			/// the denoiser switch is on and its RELAX settings object exists.
			/// </summary>
			public struct Settings
			{
				/// <summary> 启用直接降噪</summary>
				public bool enableDirect;
				/// <summary> 直接降噪设置</summary>
				public RELAXDenoiserSettings relaxDirect;
				/// <summary> 直接降噪设置</summary>
				public REBLURDenoiserSettings reblurDirect;
				/// <summary> 启用间接降噪</summary>
				public bool enableIndirect;
				/// <summary> 间接降噪设置</summary>
				public RELAXDenoiserSettings relaxIndirect;
				/// <summary> 间接降噪设置</summary>
				public REBLURDenoiserSettings reblurIndirect;
			}
		}

		/// <summary> 光线生成功能名称</summary>
		public static class RayGenerationName
		{
			/// <summary> 生成初始样本</summary>
			public const string ReSTIR_DI_GenerateInitialSamples = "ReSTIR_DI_GenerateInitialSamples";
			/// <summary> 时间重采样</summary>
			public const string ReSTIR_DI_TemporalResampling = "ReSTIR_DI_TemporalResampling";
			/// <summary> 空间重采样</summary>
			public const string ReSTIR_DI_SpatialResampling = "ReSTIR_DI_SpatialResampling";

			/// <summary> 计算直接照明</summary>
			public const string ComputeDirectLighting = "ComputeDirectLighting";
			public const string ComputeDirectLightingRIS = "ComputeDirectLightingRIS";
			/// <summary>
			/// Used in RIS-only mode: a single dispatch writes direct and indirect lighting into
			/// four separate targets.
			/// </summary>
			public const string ComputeDirectAndIndirectLightingRIS = "ComputeDirectAndIndirectLightingRIS";
			/// <summary>
			/// Separate indirect pass used by PathTrace_NRD outside RIS-only mode. It writes into
			/// the direct targets after they have been denoised.
			/// </summary>
			public const string ComputeIndirectLighting = "ComputeIndirectLighting";

			/// <summary> DLSS射线重建</summary>
			public const string DLSSRR_ComputeFullLighting = "DLSSRR_ComputeFullLighting";
			/// <summary>
			/// Chosen instead of DLSSRR_ComputeFullLighting when resampling is off.
			/// </summary>
			public const string DLSSRR_ComputeFullLightingRIS = "DLSSRR_ComputeFullLightingRIS";
		}

		/// <summary> 实时路径追踪设置</summary>
		public struct RealTimePathTracerSettings
		{
			/// <summary> 着色器</summary>
			public RayTracingShader shader;

			/// <summary> 着色程序</summary>
			public string shaderPass;
			/// <summary> 当前 GPU/驱动是否支持 NVIDIA 着色器执行重排序</summary>
			public bool supportsNVSER;
			/// <summary> NVIDIA 扩展缓冲区</summary>
			public UnityEngine.GraphicsBuffer nvidiaExtBuffer;
			/// <summary> 射线初始样本数量</summary>
			public int risInitialSampleCount;
			/// <summary> 启用初始可见性</summary>
			public float enableInitialVisibility;
			/// <summary> 射线间接样品数量</summary>
			public int risIndirectSampleCount;
			/// <summary> 间接反射次数</summary>
			public int indirectBounceCount;
			/// <summary> 深度偏移值</summary>
			public float depthBias;
			/// <summary> 天光数据</summary>
			public GPUImageInfineLight imageInfiniteLight;
			/// <summary> 加速结构</summary>
			public RayTracingAccelerationStructure rtas;
			/// <summary> SRP 相机</summary>
			public DrasarioSRPCamera srpCamera;
			/// <summary> 相机上一帧位置</summary>
			public Vector3 previousCameraPosition;
			/// <summary> 摄像机的当前位置</summary>
			public Vector3 cameraPosition;
			/// <summary> 追踪纹理大小</summary>
			public Vector2Int size;
			/// <summary> 输入纹理图片</summary>
			public InputTex inputTex;
			/// <summary> 输出纹理</summary>
			public OutputTex outputTex;

			/// <summary> 输入纹理图片</summary>
			public struct InputTex
			{
				/// <summary> 基本颜色</summary>
				public RenderTextureData baseColor;
				/// <summary> 法线</summary>
				public RenderTextureData normal;
				/// <summary> 历史法线与粗糙度</summary>
				public RenderTextureData historyNormalRoughness;
				/// <summary> 材质属性</summary>
				public RenderTextureData material;
				/// <summary> 自定义数据</summary>
				public RenderTextureData customData;
				/// <summary> 二级层</summary>
				public RenderTextureData secondaryLayerRT;
				/// <summary> 深度</summary>
				public RenderTextureData depth;
				/// <summary> 历史深度</summary>
				public RenderTextureData historyDepth;
				/// <summary> 运动矢量</summary>
				public RenderTextureData motion;
			}

			/// <summary> 输出纹理</summary>
			public struct OutputTex
			{
				/// <summary> 彩色（HDR，输出）</summary>
				public RenderTextureData color;
			}
		}

		/// <summary> 渲染纹理标识</summary>
		private static class RenderTextures
		{
			/// <summary> 输出漫反射</summary>
			public readonly static int OutputDiffuse = Shader.PropertyToID("_OutputDiffuse");
			/// <summary>
			/// Raw specular target. Together with OutputDiffuse it holds direct lighting, and
			/// outside RIS-only mode it later holds indirect lighting as well.
			/// </summary>
			public readonly static int OutputSpecular = Shader.PropertyToID("_OutputSpecular");
			/// <summary>
			/// Dedicated indirect targets, allocated only in RIS-only mode.
			/// </summary>
			public readonly static int OutputIndirectDiffuse = Shader.PropertyToID("_OutputIndirectDiffuse");
			public readonly static int OutputIndirectSpecular = Shader.PropertyToID("_OutputIndirectSpecular");

			///<summary> NRD处理降噪直接漫反射</summary>
			public readonly static int OutputDenoisedDirectDiffuse = Shader.PropertyToID("_OutputDenoisedDirectDiffuse");
			///<summary> NRD处理降噪直接高光</summary>
			public readonly static int OutputDenoisedDirectSpecular = Shader.PropertyToID("_OutputDenoisedDirectSpecular");
			///<summary> NRD处理降噪漫反射光照</summary>
			public readonly static int OutputDenoisedDiffuseIrradiance = Shader.PropertyToID("_OutputDenoisedDiffuseIrradiance");
			///<summary> NRD处理降噪高光照度</summary>
			public readonly static int OutputDenoisedSpecularIrradiance = Shader.PropertyToID("_OutputDenoisedSpecularIrradiance");

			///<summary> 射线重建反射率</summary>
			public readonly static int RayReconstructionAlbedo = Shader.PropertyToID("_RayReconstructionAlbedo");
			///<summary> 射线重建镜面反射率</summary>
			public readonly static int RayReconstructionSpecularAlbedo = Shader.PropertyToID("_RayReconstructionSpecularAlbedo");
			///<summary> 射线重建法线与粗糙度</summary>
			public readonly static int RayReconstructionNormalRoughness = Shader.PropertyToID("_RayReconstructionNormalRoughness");
			///<summary> 射线重建镜面命中距离</summary>
			public readonly static int RayReconstructionSpecularHitDistance = Shader.PropertyToID("_RayReconstructionSpecularHitDistance");
			///<summary> 法线与粗糙度引导</summary>
			public readonly static int NormalRoughnessGuide = Shader.PropertyToID("_NormalRoughnessGuide");
		}

		/// <summary> 着色器关键词</summary>
		private static class Keywords
		{
			/// <summary> Shader变体 - 调试模式。</summary>
			public readonly static string DebugModeEnabled = "DRASARIO_RTPT_DEBUG_MODE_ENABLED";
		}

		/// <summary> 着色器统一变量</summary>
		private static class Uniforms
		{
			/// <summary> 加速结构编号</summary>
			public static int AccelerationStructureProperty = Shader.PropertyToID("_AccelerationStructure");
			/// <summary> 追踪分辨率大小</summary>
			public static int ViewportSizeProperty = Shader.PropertyToID("_ViewportSize");
			/// <summary> 初始样本数量</summary>
			public static int RisInitialSampleCountProperty = Shader.PropertyToID("_RisInitialSampleCount");
			/// <summary> 启用初始可见性</summary>
			public static int EnableInitialVisibilityProperty = Shader.PropertyToID("_EnableInitialVisibility");
			/// <summary> 间接样本的数量</summary>
			public static int RisIndirectSampleCountProperty = Shader.PropertyToID("_RisIndirectSampleCount");
			/// <summary> 间接弹射数目</summary>
			public static int IndirectBounceCountProperty = Shader.PropertyToID("_IndirectBounceCount");
			/// <summary> 深度偏移量</summary>
			public static int DepthBiasProperty = Shader.PropertyToID("_DepthBias");

			/// <summary> G缓冲区颜色纹理</summary>
			public readonly static int BaseColorRTProperty = Shader.PropertyToID("_BaseColorRT");
			///<summary> G缓冲区法线纹理</summary>
			public readonly static int NormalRTProperty = Shader.PropertyToID("_NormalRT");
			///<summary> G缓冲区材料属性纹理</summary>
			public readonly static int MaterialRTProperty = Shader.PropertyToID("_MaterialRT");
			///<summary> G缓冲区自定义数据纹理</summary>
			public readonly static int CustomDataRTProperty = Shader.PropertyToID("_CustomDataRT");
			/// <summary> 深度纹理</summary>
			public readonly static int DepthRTProperty = Shader.PropertyToID("_DepthRT");
			/// <summary> 历史法线纹理</summary>
			public readonly static int HistoryNormalRoughnessRTProperty = Shader.PropertyToID("_HistoryNormalRoughnessRT");
			public readonly static int HistoryDepthRTProperty = Shader.PropertyToID("_HistoryDepthRT");
			/// <summary> 运动矢量纹理</summary>
			public readonly static int MotionRTProperty = Shader.PropertyToID("_MotionRT");
			/// <summary> 输出漫反射RT</summary>
			public readonly static int OutputDiffuseRTProperty = Shader.PropertyToID("_OutputDiffuseRT");
			/// <summary>
			/// Ray tracing output bindings used by PathTrace_NRD for its raw lighting targets.
			/// </summary>
			public readonly static int OutputSpecularRTProperty = Shader.PropertyToID("_OutputSpecularRT");
			public readonly static int OutputIndirectDiffuseRTProperty = Shader.PropertyToID("_OutputIndirectDiffuseRT");
			public readonly static int OutputIndirectSpecularRTProperty = Shader.PropertyToID("_OutputIndirectSpecularRT");
			/// <summary>
			/// Inputs of the final composition kernel, bound to the four denoised targets.
			/// </summary>
			public readonly static int InputDirectDiffuseRTProperty = Shader.PropertyToID("_InputDirectDiffuseRT");
			public readonly static int InputDirectSpecularRTProperty = Shader.PropertyToID("_InputDirectSpecularRT");
			public readonly static int InputIndirectDiffuseRTProperty = Shader.PropertyToID("_InputIndirectDiffuseRT");
			public readonly static int InputIndirectSpecularRTProperty = Shader.PropertyToID("_InputIndirectSpecularRT");
			/// <summary> 输出颜色纹理</summary>
			public readonly static int OutputRTProperty = Shader.PropertyToID("_OutputRT");
			/// <summary> 射线重建彩色纹理</summary>
			public readonly static int RWColorRTProperty = Shader.PropertyToID("_RWColorRT");
			/// <summary> 镜面反射率纹理</summary>
			public readonly static int RWSpecularAlbedoRTProperty = Shader.PropertyToID("_RWSpecularAlbedoRT");
			/// <summary> 漫反射率纹理</summary>
			public readonly static int RWDiffuseAlbedoRTProperty = Shader.PropertyToID("_RWDiffuseAlbedoRT");
			/// <summary> 射线击中距离</summary>
			public readonly static int RWSpecularHitTProperty = Shader.PropertyToID("_RWSpecularHitT");
			/// <summary> 法线与粗糙度纹理</summary>
			public readonly static int RWNormalRoughnessProperty = Shader.PropertyToID("_RWNormalRoughness");

			/// <summary> 邻近偏移数量</summary>
			public readonly static int RestirDINeighbourOffsetCountProperty = Shader.PropertyToID("_RestirDINeighbourOffsetCount");
			/// <summary> 邻近偏移缓冲</summary>
			public readonly static int RestirDINeighbourOffsetsBufferProperty = Shader.PropertyToID("_RestirDINeighbourOffsetsBuffer");
			/// <summary> ReSTIR DI 储备缓冲</summary>
			public readonly static int RWHistoryRestirDIReservoirProperty = Shader.PropertyToID("_RWHistoryRestirDIReservoir");
			/// <summary> 初始采样输出缓冲索引</summary>
			public readonly static int InitialResamplingOutputIndexProperty = Shader.PropertyToID("_InitialResamplingOutputIndex");
			/// <summary> 时间重采样输入索引</summary>
			public readonly static int TemporalResamplingInputIndexProperty = Shader.PropertyToID("_TemporalResamplingInputIndex");
			/// <summary> 时间重采样输出索引</summary>
			public readonly static int TemporalResamplingOutputIndexProperty = Shader.PropertyToID("_TemporalResamplingOutputIndex");
			/// <summary> 空间重采样输入索引</summary>
			public readonly static int SpatialResamplingInputIndexProperty = Shader.PropertyToID("_SpatialResamplingInputIndex");
			/// <summary> 空间重采样输出索引</summary>
			public readonly static int SpatialResamplingOutputIndexProperty = Shader.PropertyToID("_SpatialResamplingOutputIndex");
			/// <summary> 最终着色读取的索引</summary>
			public readonly static int FinalResamplingInputIndexProperty = Shader.PropertyToID("_FinalResamplingInputIndex");
			/// <summary> 灯光快照缓冲</summary>
			public readonly static int RWRestirDILightSnapshotProperty = Shader.PropertyToID("_RWRestirDILightSnapshot");
			/// <summary> 灯光重映射缓冲</summary>
			public readonly static int RWRestirDILightRemapProperty = Shader.PropertyToID("_RWRestirDILightRemap");
			/// <summary> 灯光快照槽位</summary>
			public readonly static int RestirDILightSnapshotSlotProperty = Shader.PropertyToID("_RestirDILightSnapshotSlot");
			/// <summary> 是否构建灯光重映射</summary>
			public readonly static int RestirDIBuildLightRemapProperty = Shader.PropertyToID("_RestirDIBuildLightRemap");
			/// <summary> 摄像机的世界位置</summary>
			public readonly static int RestirDICameraPositionProperty = Shader.PropertyToID("_RestirDICameraPosition");

			/// <summary> 天光贴图旋转</summary>
			public readonly static int SkyboxRotationProperty = Shader.PropertyToID("_SkyboxRotation");
			/// <summary> 天光亮度</summary>
			public readonly static int SkyboxIlluminanceProperty = Shader.PropertyToID("_SkyboxIlluminance");
			/// <summary> 天光贴图</summary>
			public readonly static int SkyboxTextureProperty = Shader.PropertyToID("_SkyboxTexture");
			/// <summary> 哈希条目缓冲</summary>
			public readonly static int HashEntriesBufferProperty = Shader.PropertyToID("_HashEntriesBuffer");
			/// <summary> 复制偏移缓冲</summary>
			public readonly static int CopyOffsetBufferProperty = Shader.PropertyToID("_CopyOffsetBuffer");
			/// <summary> 体素数据缓冲</summary>
			public readonly static int VoxelDataBufferProperty = Shader.PropertyToID("_VoxelDataBuffer");
			/// <summary> 上一帧体素数据缓冲</summary>
			public readonly static int VoxelDataBufferPrevProperty = Shader.PropertyToID("_VoxelDataBufferPrev");
			/// <summary> 场景缩放</summary>
			public readonly static int SceneScaleProperty = Shader.PropertyToID("_SharcSceneScale");
			/// <summary> 条目数量</summary>
			public readonly static int EntriesCountProperty = Shader.PropertyToID("_SharcEntriesCount");
			/// <summary> 相机位置</summary>
			public readonly static int CameraPositionProperty = Shader.PropertyToID("_SharcCameraPosition");
			/// <summary> 相机上一帧位置</summary>
			public readonly static int PreviousCameraPositionProperty = Shader.PropertyToID("_SharcPreviousCameraPosition");
			/// <summary> 更新分辨率系数</summary>
			public readonly static int UpdateResolutionFactorProperty = Shader.PropertyToID("_SharcUpdateResolutionFactor");
			/// <summary> 累加帧数量</summary>
			public readonly static int AccumulationFrameNumProperty = Shader.PropertyToID("_SharcAccumulationFrameNumProperty");
			/// <summary> 陈旧最大帧数量</summary>
			public readonly static int StaleFrameNumMaxProperty = Shader.PropertyToID("_SharcStaleFrameNumMax");

			/// <summary> 是否使用着色器执行重排序</summary>
			public static int UseNVSERProperty = Shader.PropertyToID("_UseNVSER");
			/// <summary> NVIDIA 扩展缓冲区</summary>
			public static int NvidiaExtProperty = Shader.PropertyToID("g_NvidiaExt");
			/// <summary> 调试模式</summary>
			public static int DebugModeProperty = Shader.PropertyToID("_DebugMode");

			/// <summary> 相机逆视图矩阵</summary>
			public static int CameraInverseViewProperty = Shader.PropertyToID("_CameraInverseViewMatrix");
			/// <summary> 相机相对视图投影矩阵</summary>
			public static int CameraRelativeViewProjectionMatrixProperty = Shader.PropertyToID("_CameraRelativeViewProjectionMatrix");
			/// <summary> 二级层纹理</summary>
			public static readonly int SecondaryLayerRTProperty = Shader.PropertyToID("_SecondaryLayerRT");
		}

		/// <summary> 全局着色器关键词</summary>
		private static class GlobalKeywords
		{
			/// <summary> 分层 GBuffer</summary>
			public readonly static GlobalKeyword LayeredGBufferKeyword = GlobalKeyword.Create("DRASARIO_GCU3_LAYERED_GBUFFER");
		}

		/// <summary> ReSTIR DI 储备</summary>
		public struct RestirDI_Reservoir
		{
			/// <summary> 样本</summary>
			public RestirDI_Sample sample;

			/// <summary> 样本权重</summary>
			public float sampleWeight;

			/// <summary> 权重和</summary>
			public float weightSum;

			/// <summary> M项</summary>
			public float M;

			/// <summary> 空间的距离</summary>
			public uint2 spatialDistance;

			/// <summary> 年龄</summary>
			public uint age;
		}

		/// <summary> ReSTIR DI 样本</summary>
		public struct RestirDI_Sample
		{
			/// <summary> 灯光索引</summary>
			public uint lightIndex;

			/// <summary> 灯光可见性</summary>
			public uint lightVisibility;

			/// <summary> 灯光 UV</summary>
			public float2 lightUV;

			/// <summary> 灯光 UV1</summary>
			public float2 lightUV1;
		}

		/// <summary> 光线重建结果</summary>
		public struct NVRayReconstructionResult
		{
			/// <summary> 反射漫反射(不包含法线贴图)</summary>
			public RenderTextureData albedo;

			/// <summary> 高光率</summary>
			public RenderTextureData specularAlbedo;

			/// <summary> 法线与粗糙度</summary>
			public RenderTextureData normalRoughness;
			/// <summary> 镜面命中距离</summary>
			public RenderTextureData specularHitDistance;
		}
	}
}

/*
 * Prepares the GPU resources for a physically based sky and fog. Each run gathers the celestial
 * bodies into per-light arrays and packs atmosphere and quality values into two constant buffers.
 * It then compares these with the copies kept from the previous run and re-dispatches the
 * transmittance, multiple-scattering, light and sky kernels only when their inputs or target
 * textures changed. CreateInternal allocates the buffers and calls OnQualityChanged, which sizes
 * the lookup textures; ExecuteInternal then binds every result globally and copies GPU-computed
 * light colors back into the atmosphere for a limited window of frames. When the sky cannot
 * render, ByPassInternal binds the existing buffers and white lookup textures instead.
 */
using System;
using System.Runtime.InteropServices;
using Drasario.Graphics.Quality;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics.Atmosphere
{
	public class SkyPrepareModule : IGraphicsModule
	{
		public static readonly string Identifier = "Atmosphere/SkyPrepare";
		/// <summary>
		/// Sets the element count of every per-light GPU buffer and of the readback, and caps how
		/// many celestial bodies ExecuteInternal turns into light slots each run.
		/// </summary>
		public static readonly uint DrasarioSkyMaximumLightCount = 4;

		/// <summary>
		/// Shader property IDs are resolved once, when the class is first used, so binding each
		/// frame works with integers rather than strings.
		/// </summary>
		private static class Uniforms
		{
			public static readonly int Enabled = Shader.PropertyToID("drasario_SkyEnabled");
			public static readonly int GlobalParameters = Shader.PropertyToID("drasario_SkyParameters");
			public static readonly int LightParameters = Shader.PropertyToID("drasario_SkyLightParameters");
			public static readonly int LightData = Shader.PropertyToID("drasario_SkyLightData");
			public static readonly int AlbedoTexs = Shader.PropertyToID("drasario_SkyAlbedoTexs");
			public static readonly int NormalMaps = Shader.PropertyToID("drasario_SkyNormalMaps");
			public static readonly int GenerationParameters = Shader.PropertyToID("_SkyGenerationParameters");

			public static readonly int RWTransmittanceLUT = Shader.PropertyToID("_RWTransmittanceLUT");
			public static readonly int TransmittanceLUT = Shader.PropertyToID("drasario_SkyTransmittanceLUT");

			public static readonly int RWMultipleScatteringLUT = Shader.PropertyToID("_RWMultipleScatteringLUT");
			public static readonly int MultipleScatteringLUT = Shader.PropertyToID("drasario_SkyMultipleScatteringLUT");

			public static readonly int RWSkyLUT = Shader.PropertyToID("_RWSkyLUT");
			public static readonly int SkyLUT = Shader.PropertyToID("drasario_SkyLUT");
			public static readonly int StarsTex = Shader.PropertyToID("drasario_StarsTex");

			public static readonly int LightDataRW				= Shader.PropertyToID("_LightDataRW");
			public static readonly int LightUserData				= Shader.PropertyToID("_LightUserData");
			public static readonly int SkyLightColorsRW				= Shader.PropertyToID("_SkyLightColorsRW");
			public static readonly int SkyLightColorsCountRW	= Shader.PropertyToID("_SkyLightColorsCountRW");

			public static readonly int RWAerialPerspectiveLUT	= Shader.PropertyToID("_RWAerialPerspectiveLUT");
			public static readonly int AerialPerspectiveLUT	= Shader.PropertyToID("drasario_SkyAerialPerspectiveLUT");

			// Aerial perspective's shadow blur.
			public static readonly int InputRT										= Shader.PropertyToID("_InputRT");
			public static readonly int DepthRT										= Shader.PropertyToID("_DepthRT");
			public static readonly int HiZRT										= Shader.PropertyToID("_HiZRT");
			public static readonly int OutputRT										= Shader.PropertyToID("_OutputRT");
			public static readonly int OutputSize									= Shader.PropertyToID("_OutputSize");
		}

		/// <summary>
		/// LazyInit looks up each of these names in _computeShader, so they must match the kernel
		/// names declared there.
		/// </summary>
		private static class KernelNames
		{
			// Called "Compute Constant Values" by NVidia.
			public static readonly string ComputeTransmittanceLUT					= "ComputeTransmittanceLUT";
			// Called "Prepare Multiple Scattering" by NVidia.
			public static readonly string ComputeMultipleScatteringLUT				= "ComputeMultipleScatteringLUT";
			public static readonly string ComputeEmittersData						= "ComputeEmittersData";
			public static readonly string ComputeNonEmittersData					= "ComputeNonEmittersData";
			// Called "Atmosphere LUT Computation" by NVidia.
			public static readonly string ComputeSkyLUT								= "ComputeSkyLUT";
			public static readonly string ComputeAerialPerspectiveLUT				= "ComputeAerialPerspectiveLUT";
		}

		// kernels
		private class Kernels
		{
			// initialization
			public ComputeKernel ComputeTransmittanceLUT;
			public ComputeKernel ComputeMultipleScatteringLUT;

			// per frame
			public ComputeKernel ComputeEmittersData;
			public ComputeKernel ComputeNonEmittersData;
			public ComputeKernel ComputeSkyLUT;
			/// <summary>
			/// Of these kernels, only the aerial perspective one is dispatched on every
			/// ExecuteInternal, and only while aerial perspective is enabled; the others run only
			/// when their change flags are set.
			/// </summary>
			public ComputeKernel ComputeAerialPerspectiveLUT;
		}

		/// <summary>
		/// When this is null, LazyInit fails, and ExecuteInternal returns false after the render
		/// settings have passed.
		/// </summary>
		[SerializeField] private ComputeShader _computeShader = null;

		// local and global keywords
		private static class Keywords
		{
			/// <summary>
			/// ExecuteInternal turns this keyword on at the end of every full run; ByPassInternal
			/// never touches it.
			/// </summary>
			public static readonly GlobalKeyword DrasarioSkyEnabled = GlobalKeyword.Create("DRASARIO_SKY_ENABLED");
		}

		private DrasarioSRPProfileMarker _marker;
		private DrasarioSRPProfileMarker _markerAerialPerspectiveRender;

		/// <summary>
		/// Refreshed by OnQualityChanged and set to null on destroy; a null value makes
		/// TryGetRenderSettings fail, which routes ExecuteInternal into the bypass path.
		/// </summary>
		private AtmosphereQuality _quality;

		// buffers
		private GlobalParameters _globalParameters;
		private GraphicsBuffer _globalParametersBuffer;
		/// <summary>
		/// Element 0 holds the GlobalParameters from the previous run. ExecuteInternal compares the
		/// freshly built _globalParameters against it before overwriting it, then uploads it. Its
		/// memory is cleared when it is created.
		/// </summary>
		private NativeArray<GlobalParameters> _globalParametersArray;

		/// <summary>
		/// CPU copy of the per-slot light parameters. It serves both as the upload source and as
		/// the previous values that AddLightParameters compares against. The whole array is
		/// uploaded, including slots past lightCount.
		/// </summary>
		private LightParameters[] _lightParameters;
		private GraphicsBuffer _lightParametersBuffer;

		/// <summary>
		/// Per-slot intensity, albedo and light id. Like _lightParameters, it doubles as the
		/// previous-run copy for change detection, but it is uploaded only when the sky lookup
		/// texture is regenerated.
		/// </summary>
		private LightUserData[] _lightUserData;
		private GraphicsBuffer _lightUserDataBuffer;

		/// <summary>
		/// Filled only on the GPU, by the emitter and non-emitter kernels through LightDataRW, and
		/// exposed to other shaders through the LightData global.
		/// </summary>
		private GraphicsBuffer _lightDataBuffer;

		private GenerationParameters _generationParameters;
		/// <summary>
		/// Same role as _globalParametersArray, for GenerationParameters: it holds the previous
		/// values for comparison and then the upload source.
		/// </summary>
		private NativeArray<GenerationParameters> _generationParametersArray;
		private GraphicsBuffer _generationParametersBuffer;

		private Kernels _kernels;

		// textures
		private RenderTexture _transmittanceLut;
		/// <summary>
		/// Each flag is set by ApplyLutQuality when its texture is recreated. ExecuteInternal folds
		/// it into the regeneration decisions and clears it, because a fresh texture has no
		/// computed content.
		/// </summary>
		private bool _transmittanceLutModified;
		private RenderTexture _multipleScatteringLut;
		private bool _multipleScatteringLutModified;
		private RenderTexture _skyLut;
		private bool _skyLutModified;
		private RenderTexture _aerialPerspectiveLut;
		private bool _aerialPerspectiveLutModified;
		/// <summary>
		/// Texture arrays that hold one slice per celestial body, indexed by the body id.
		/// UpdateTextures sizes them and fills them.
		/// </summary>
		private RenderTexture _albedoTextures;
		private RenderTexture _normalTextures;
		/// <summary>
		/// GPU-written LightReadback entries and their uint count, which are copied into
		/// _skyLightColorsReadback for CPU access.
		/// </summary>
		private NativeUnityResource.GraphicsBuffer _skyLightColorsBuffer;
		private NativeUnityResource.GraphicsBuffer _skyLightColorsCountBuffer;
		private GraphicsReadbackWithCount<LightReadback> _skyLightColorsReadback;
		/// <summary>
		/// Static, so all instances share them. _readbackFrameCount counts the runs still allowed
		/// to read back, and _readbackFrameIndex stops a second readback within the same rendered
		/// frame when several cameras execute.
		/// </summary>
		private static int _readbackFrameCount = 0;
		private static int _readbackFrameIndex = 0;
		public static readonly int ReadbackRequiredFrameCount = 12;

		/// <summary>
		/// Restarts the readback window. With the last index reset to 0, the next non-reflection
		/// ExecuteInternal reads back, unless RenderedFrameIndex is also 0.
		/// </summary>
		public static void ResetReadback()
		{
			_readbackFrameCount = ReadbackRequiredFrameCount;
			_readbackFrameIndex = 0;
		}

		private SkyPrepareModule() : base(1, 2) { }

		/// <summary>
		/// Both ExecuteInternal and ByPassInternal take the command buffer from inputs[0].
		/// </summary>
		protected override void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
		{
			graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
		}

		/// <summary>
		/// Output 0 carries the module itself, and output 1 carries whether the sky lookup texture
		/// was regenerated this run; ByPassInternal writes false to it.
		/// </summary>
		protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
		{
			graphicsDataTypes[count++] = GraphicsDataType.Module;
			graphicsDataTypes[count++] = GraphicsDataType.Boolean;
		}

		/// <summary>
		/// Covers the buffers, the kernel holder and the markers allocated by CreateInternal. The
		/// lookup textures and texture arrays are not part of this check.
		/// </summary>
		public override bool IsCreated()
		{
			return _globalParametersBuffer != null
				&& _lightParameters != null
				&& _lightUserDataBuffer != null
				&& _lightDataBuffer != null
				&& _skyLightColorsBuffer.unity != null
				&& _skyLightColorsCountBuffer.unity != null
				&& _generationParametersBuffer != null
				&& _kernels != null
				&& DrasarioSRPProfileMarker.IsValid(_marker)
				&& DrasarioSRPProfileMarker.IsValid(_markerAerialPerspectiveRender);
		}

		/// <summary>
		/// Allocates the fixed-size buffers, each sized by DrasarioSkyMaximumLightCount or by one
		/// element. The kernel holder is created empty; LazyInit resolves the kernels later.
		/// Calling OnQualityChanged at the end creates the lookup textures before the first
		/// ExecuteInternal.
		/// </summary>
		protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
		{
			// Buffers.
			{
				_globalParametersBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Constant, 1, GlobalParameters.Size);
				_globalParametersBuffer.name = nameof(_globalParametersBuffer);
				_globalParametersArray = new NativeArray<GlobalParameters>(1, Allocator.Persistent, NativeArrayOptions.ClearMemory);

				_lightParameters = new LightParameters[DrasarioSkyMaximumLightCount];
				_lightParametersBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, (int)DrasarioSkyMaximumLightCount, LightParameters.Size);
				_lightParametersBuffer.name = nameof(_lightParametersBuffer);

				_lightUserData = new LightUserData[DrasarioSkyMaximumLightCount];
				_lightUserDataBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, (int)DrasarioSkyMaximumLightCount, LightUserData.Size);
				_lightUserDataBuffer.name = nameof(_lightUserDataBuffer);

				_lightDataBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, (int)DrasarioSkyMaximumLightCount, LightData.Size);
				_lightDataBuffer.name = nameof(_lightDataBuffer);

				// The stride is the marshalled size of LightReadback: three floats and an int,
				// which is 16 bytes.
				var skyLightColorsBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, (int)DrasarioSkyMaximumLightCount, System.Runtime.InteropServices.Marshal.SizeOf(typeof(LightReadback)));
				skyLightColorsBuffer.name = nameof(_skyLightColorsBuffer);
				_skyLightColorsBuffer = NativeUnityResource.GraphicsBuffer.Create(skyLightColorsBuffer);

				// A single uint written by the light kernels. It is zeroed here through a
				// temporary native array, so its contents are defined before any kernel writes to
				// it.
				var skyLightColorsCountBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 1, Marshal.SizeOf(typeof(uint)));
				skyLightColorsCountBuffer.name = "SkyPrepare.LightCountBuffer";
				Unity.Collections.NativeArray<uint> skyLightColorsCountArray = new Unity.Collections.NativeArray<uint>(1, Allocator.Temp);
				skyLightColorsCountArray[0] = 0;
				skyLightColorsCountBuffer.SetData(skyLightColorsCountArray);
				skyLightColorsCountArray.Dispose();
				_skyLightColorsCountBuffer = NativeUnityResource.GraphicsBuffer.Create(skyLightColorsCountBuffer);

				_generationParametersBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Constant, 1, GenerationParameters.Size);
				_generationParametersBuffer.name = nameof(_generationParametersBuffer);
				_generationParametersArray = new NativeArray<GenerationParameters>(1, Allocator.Persistent, NativeArrayOptions.ClearMemory);
			}

			// Kernel
			_kernels = new Kernels();
			_skyLightColorsReadback = GraphicsReadbackWithCount<LightReadback>.Create(DrasarioSkyMaximumLightCount, NativeFallbackFlags.None);

			// Markers
			DrasarioSRPProfileMarker.Create(ref _marker, SkyDebugger.MarkerPrepareName);
			DrasarioSRPProfileMarker.Create(ref _markerAerialPerspectiveRender, SkyDebugger.LocalMarkerAerialPerspectiveRenderName);

			// Subscribing here and unsubscribing in DestroyInternal keeps the lookup textures in
			// step with every later quality change.
			GraphicsQuality.qualityChangedEventHandlers += OnQualityChanged;
			OnQualityChanged();

			return true;
		}

		/// <summary>
		/// Releases everything CreateInternal and OnQualityChanged allocated, plus the texture
		/// arrays made by UpdateTextures. The kernels are reached through _kernels, so they are
		/// disposed only when the holder exists.
		/// </summary>
		protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
		{
			DrasarioSRPProfileMarker.Destroy(ref _marker);
			DrasarioSRPProfileMarker.Destroy(ref _markerAerialPerspectiveRender);

			GraphicsQuality.qualityChangedEventHandlers -= OnQualityChanged;
			_quality = null;

			GraphicsReadbackWithCount<LightReadback>.Dispose(ref _skyLightColorsReadback);

			// Buffers.
			GraphicsHelper.ReleaseGraphicsBuffer(ref _globalParametersBuffer);
			GraphicsHelper.DisposeNativeArray(ref _globalParametersArray);
			GraphicsHelper.ReleaseGraphicsBuffer(ref _lightParametersBuffer);
			_lightParameters = null;
			GraphicsHelper.ReleaseGraphicsBuffer(ref _lightUserDataBuffer);
			_lightUserData = null;
			GraphicsHelper.ReleaseGraphicsBuffer(ref _lightDataBuffer);
			NativeUnityResource.GraphicsBuffer.Dispose(ref _skyLightColorsBuffer);
			NativeUnityResource.GraphicsBuffer.Dispose(ref _skyLightColorsCountBuffer);
			GraphicsHelper.ReleaseGraphicsBuffer(ref _generationParametersBuffer);
			GraphicsHelper.DisposeNativeArray(ref _generationParametersArray);

			// Kernel
			if (_kernels != null)
			{
				ComputeKernel.Dispose(ref _kernels.ComputeTransmittanceLUT);
				ComputeKernel.Dispose(ref _kernels.ComputeMultipleScatteringLUT);
				ComputeKernel.Dispose(ref _kernels.ComputeEmittersData);
				ComputeKernel.Dispose(ref _kernels.ComputeNonEmittersData);
				ComputeKernel.Dispose(ref _kernels.ComputeSkyLUT);
				ComputeKernel.Dispose(ref _kernels.ComputeAerialPerspectiveLUT);

				_kernels = null;
			}

			// Textures.
			GraphicsHelper.DisposeRenderTexture(ref _transmittanceLut);
			GraphicsHelper.DisposeRenderTexture(ref _multipleScatteringLut);
			GraphicsHelper.DisposeRenderTexture(ref _skyLut);
			GraphicsHelper.DisposeRenderTexture(ref _aerialPerspectiveLut);
			GraphicsHelper.DisposeRenderTexture(ref _albedoTextures);
			GraphicsHelper.DisposeRenderTexture(ref _normalTextures);
		}

		/// <summary>
		/// Each ApplyLutQuality call recreates its texture only when the format or size differs,
		/// and reports this through the matching modified flag. The first three textures use a
		/// depth of 0, so they are 2D; the aerial perspective texture takes its full 3D resolution.
		/// </summary>
		private void OnQualityChanged()
		{
			_quality = GetQuality<AtmosphereQuality>(true);

			ApplyLutQuality("Transmittance Lut", ref _transmittanceLut, _quality.TransmittanceLUTFormat, new Vector3Int(_quality.TransmittanceLUTResolution.x, _quality.TransmittanceLUTResolution.y, 0), out _transmittanceLutModified);
			ApplyLutQuality("Multiple Scattering Lut", ref _multipleScatteringLut, _quality.MultipleScatteringLUTFormat, new Vector3Int(_quality.MultipleScatteringLUTResolution.x, _quality.MultipleScatteringLUTResolution.y, 0), out _multipleScatteringLutModified);
			ApplyLutQuality("Sky Lut", ref _skyLut, _quality.SkyLUTFormat, new Vector3Int(_quality.SkyLUTResolution.x, _quality.SkyLUTResolution.y, 0), out _skyLutModified);
			ApplyLutQuality("Aerial Perspective Lut", ref _aerialPerspectiveLut, _quality.AerialPerspectiveLUTFormat, _quality.AerialPerspectiveLUTResolution, out _aerialPerspectiveLutModified);
		}

		/// <summary>
		/// Result of TryGetRenderSettings, telling ExecuteInternal whether to draw the default sky
		/// and whether to compute aerial perspective.
		/// </summary>
		public struct RenderSettings
		{
			public DrasarioAtmosphere atmosphere;
			public bool renderDefaultSky;
			public bool enableAerialPerspective;
		}

		/// <summary>
		/// Assigns the defaults first, so the out value is set on every return path. It returns
		/// false when there is no valid atmosphere, quality or srpCamera, or when the camera does
		/// not clear to skybox. That clear-flag test is skipped for prepare calls from
		/// non-reflection cameras. For example, a prepare call from a game camera with SolidColor
		/// continues, but a reflection camera with SolidColor returns false.
		/// </summary>
		public static bool TryGetRenderSettings(AtmosphereQuality quality, ref GraphicsModuleParams moduleParams, out RenderSettings renderSettings, bool isPrepare = false)
		{
			renderSettings.renderDefaultSky = true;
			renderSettings.enableAerialPerspective = false;

			if (!IsAtmosphereValid(out renderSettings.atmosphere))
			{
				return false;
			}

			if (quality == null || moduleParams.srpCamera == null)
			{
				return false;
			}

			var cameraType = moduleParams.camera.cameraType;
			bool isReflectionProbeCamera = cameraType == CameraType.Reflection;

			if (moduleParams.camera.clearFlags != CameraClearFlags.Skybox && (!isPrepare || isReflectionProbeCamera))
			{
				return false; // Disable sky and fog.
			}

			// Aerial perspective needs something for the fog to apply to: rendering layers, culled
			// geometry, or enabled clouds. It then also needs the quality switch and fog enabled
			// on the atmosphere.
			renderSettings.enableAerialPerspective =
				moduleParams.srpCamera.RenderingLayerMask != 0 ||
				moduleParams.camera.cullingMask != 0 ||
				quality.CloudsQuality.enabled
				;

			renderSettings.enableAerialPerspective &= quality.EnableAerialPerspective;

			if (isReflectionProbeCamera)
			{
				// A reflection probe camera that renders any geometry loses aerial perspective;
				// one with neither layers nor a culling mask may still keep it when clouds are
				// enabled.
				if (moduleParams.srpCamera.RenderingLayerMask != 0 || moduleParams.camera.cullingMask != 0)
				{
					renderSettings.enableAerialPerspective = false; // Not supported (needed when using probe volumes)
				}
			}

			renderSettings.enableAerialPerspective &= renderSettings.atmosphere.FogEnabled;

			return true;
		}

		/// <summary>
		/// Valid means the atmosphere exists and has at least one celestial body. This guarantees
		/// that ExecuteInternal fills at least one light slot.
		/// </summary>
		public static bool IsAtmosphereValid(out DrasarioAtmosphere atmosphere)
		{
			atmosphere = GraphicsSettingsContainer.Get<DrasarioAtmosphere>(DrasarioAtmosphere.GraphicsSettingsType);

			return atmosphere != null && atmosphere.CelestialBodies != null && atmosphere.CelestialBodies.Length != 0;
		}

		/// <summary>
		/// True only in a non-baked mode, with clouds enabled in both the quality and the
		/// atmosphere, and with nonzero wind.
		/// </summary>
		public static bool IsAtmosphereDynamic(AtmosphereQuality quality)
		{
			if (!IsAtmosphereValid(out DrasarioAtmosphere atmosphere))
				return false;

			return quality != null && quality.Mode != AtmosphereQuality.SkyMode.Baked && quality.CloudsQuality.enabled &&
				atmosphere.CloudsSettings.Enabled && atmosphere.CloudsSettings.Wind != Vector2.zero;
		}

		/// <summary>
		/// Runs on every ExecuteInternal once the render settings pass. The chain stops at the
		/// first kernel that fails validation, and any failure makes ExecuteInternal return false.
		/// It needs _kernels from CreateInternal.
		/// </summary>
		public bool LazyInit()
		{
			if (_computeShader == null ||
				!ComputeKernel.Validate(ref _kernels.ComputeTransmittanceLUT, _computeShader, in KernelNames.ComputeTransmittanceLUT) ||
				!ComputeKernel.Validate(ref _kernels.ComputeMultipleScatteringLUT, _computeShader, in KernelNames.ComputeMultipleScatteringLUT) ||
				!ComputeKernel.Validate(ref _kernels.ComputeEmittersData, _computeShader, in KernelNames.ComputeEmittersData) ||
				!ComputeKernel.Validate(ref _kernels.ComputeNonEmittersData, _computeShader, in KernelNames.ComputeNonEmittersData) ||
				!ComputeKernel.Validate(ref _kernels.ComputeSkyLUT, _computeShader, in KernelNames.ComputeSkyLUT) ||
				!ComputeKernel.Validate(ref _kernels.ComputeAerialPerspectiveLUT, _computeShader, in KernelNames.ComputeAerialPerspectiveLUT))
			{
				return false;
			}

			return true;
		}

		protected override bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
		{
			var commandBufferData = GetCommandBuffer(in moduleParams, in inputs[0]);
			var cmdBuffer = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, in commandBufferData);

			if (cmdBuffer == null)
			{
				return false;
			}

			if (!TryGetRenderSettings(_quality, ref moduleParams, out RenderSettings renderSettings, isPrepare: true))
			{
				return ByPassInternal(ref context, in commandBufferDataPool, ref moduleParams, inputs, ref outputs);
			}

			if (!LazyInit())
			{
				return false;
			}

			var debug = SkyDebugger.IsEnabled();

			DrasarioSRPProfileMarker.Begin(ref _marker, cmdBuffer);

			var atmosphere = renderSettings.atmosphere;

			// module parameters
			_globalParameters.lightCount = 0;
			_globalParameters.sunDiskAngularRadius = 0.0f;
			bool isAtmosphereChanged = false;
			{
				int celestialBodyCount = atmosphere.CelestialBodies.Length;
				// Stops at DrasarioSkyMaximumLightCount, so extra celestial bodies are ignored. An
				// active body beyond that limit never sets sunDiskAngularRadius or
				// activeLightIndex.
				for (int celestialBodyId = 0; celestialBodyId < celestialBodyCount && _globalParameters.lightCount < DrasarioSkyMaximumLightCount; ++celestialBodyId)
				{
					isAtmosphereChanged |= AddLightParameters(atmosphere, celestialBodyId, moduleParams.camera);
				}
			}

			// With forceUpload false, the textures are blitted only when UpdateTextures recreates
			// an array.
			UpdateTextures(cmdBuffer, atmosphere, false);
			// A change in how many bodies fit under DrasarioSkyMaximumLightCount counts as an
			// atmosphere change, even when every stored slot compares equal.
			isAtmosphereChanged |= (_globalParameters.lightCount != _globalParametersArray[0].lightCount);

			float y = moduleParams.srpCamera.transform.position.y;

			// Baked mode pins the height to a fixed value and zeroes XZ, so camera movement does
			// not alter the lookup textures.
			if (_quality.Mode == AtmosphereQuality.SkyMode.Baked)
			{
				y = atmosphere.BakedCameraHeight;
				_globalParameters.wsCameraPositionXZ = Vector2.zero;
			}
			else
			{
				_globalParameters.wsCameraPositionXZ = new Vector2(moduleParams.srpCamera.transform.position.x, moduleParams.srpCamera.transform.position.z);
			}

			// The height is clamped to at least 10 and scaled by 0.001 onto EarthRadius. For
			// example, y = 1500 gives EarthRadius + 1.5, and y = -50 gives EarthRadius + 0.01.
			float cameraYPositionInKilometer = atmosphere.EarthRadius + Mathf.Max(y, 10.0f) * 0.001f;
			_globalParameters.wsCameraPosition = new Vector3(0, cameraYPositionInKilometer, 0);

			_globalParameters.transmittanceLUTSize = TextureHelper.GetTextureTexelSize(_quality.TransmittanceLUTResolution);
			_globalParameters.multipleScatteringLUTSize = TextureHelper.GetTextureTexelSize(_quality.MultipleScatteringLUTResolution);
			_globalParameters.skyLUTSize = TextureHelper.GetTextureTexelSize(_quality.SkyLUTResolution);
			_globalParameters.earthRadius = atmosphere.EarthRadius;
			_globalParameters.atmosphereHeight = atmosphere.AtmosphereHeight;
			_globalParameters.aerialPerspectiveLUTSize = _quality.AerialPerspectiveLUTResolution;
			_globalParameters.aerialPerspectiveStartDistance = _quality.AerialPerspectiveStartDistance;
			_globalParameters.aerialPerspectiveEndDistance = _quality.AerialPerspectiveEndDistance;
			_globalParameters.aerialPerspectiveFadeLength = _quality.AerialPerspectiveFadeLength;
			// Zeroing the strength lets shaders drop fog without a separate branch when the
			// atmosphere has fog disabled.
			_globalParameters.fogStrength = atmosphere.FogEnabled ? atmosphere.FogStrength : 0.0f;
			_globalParameters.starsIntensity = atmosphere.StarsIntensity;
			_globalParameters.starsRotation = Matrix4x4.TRS(Vector3.zero, Quaternion.Euler(atmosphere.StarsRotation), Vector3.one);
			bool isReflectionProbeCamera = moduleParams.camera.cameraType == CameraType.Reflection;

			// This mirrors the aerial perspective decision rather than the atmosphere's own fog
			// flag, and it feeds IsAerialModified.
			_globalParameters.fogEnabled = renderSettings.enableAerialPerspective ? 1.0f : 0.0f;

			// All three comparisons must run before the store below overwrites the previous
			// values.
			bool isAtmosphereModified = _globalParameters.IsAtmosphereModified(_globalParametersArray[0]);
			bool aerialModified = isAtmosphereChanged | _globalParameters.IsAerialModified(_globalParametersArray[0]);
			// Compares heights truncated to steps of 0.1. For example, 6360.05 and 6360.12 give
			// 63600 and 63601, which counts as a change, while 6360.11 and 6360.19 both give
			// 63601.
			bool cameraPositionOnYAxisModified = ((int)(_globalParameters.wsCameraPosition.y / 0.1f)) != ((int)(_globalParametersArray[0].wsCameraPosition.y / 0.1f));
			_globalParametersArray[0] = _globalParameters;

			_generationParameters.groundAlbedo = new Vector3(atmosphere.GroundAlbedo.r, atmosphere.GroundAlbedo.g, atmosphere.GroundAlbedo.b);
			_generationParameters.fogLightMultiplier = atmosphere.FogLightMultiplier;
			_generationParameters.rayleighScattering = new Vector3(atmosphere.AirScatteringColor.r, atmosphere.AirScatteringColor.g, atmosphere.AirScatteringColor.b) * atmosphere.AirScatteringScale;
			_generationParameters.rayleighExponentialHeight = atmosphere.AirExponentialHeight;
			_generationParameters.mieScattering = new Vector3(atmosphere.AerosolScatteringColor.r, atmosphere.AerosolScatteringColor.g, atmosphere.AerosolScatteringColor.b) * atmosphere.AerosolScatteringScale;
			_generationParameters.mieExponentialHeight = atmosphere.AerosolExponentialHeight;
			_generationParameters.mieExtinction = new Vector3(atmosphere.AerosolExtinctionColor.r, atmosphere.AerosolExtinctionColor.g, atmosphere.AerosolExtinctionColor.b) * atmosphere.AerosolExtinctionScale;
			_generationParameters.mieAnisotropy = atmosphere.AerosolAnisotropy;
			_generationParameters.ozoneAbsorption = new Vector3(atmosphere.OzoneAbsorptionColor.r, atmosphere.OzoneAbsorptionColor.g, atmosphere.OzoneAbsorptionColor.b) * atmosphere.OzoneAbsorptionScale;
			_generationParameters.ozoneAbsorptionTentAltitude = atmosphere.OzoneAbsorptionTentAltitude;
			_generationParameters.ozoneAbsorptionTentWidth = atmosphere.OzoneAbsorptionTentWidth;
			_generationParameters.transmittanceSampleCount = _quality.TransmittanceSampleCount;
			_generationParameters.multipleScatteringSampleCount = _quality.MultipleScatteringSampleCount;
			_generationParameters.skySampleCountMin = _quality.SkySampleCountMin;
			_generationParameters.skySampleCountMax = _quality.SkySampleCountMax;
			// A zero SkySampleCountMaxDistance produces positive infinity here, as float division
			// does, rather than an exception.
			_generationParameters.skySampleCountMaxDistanceInv = 1.0f / _quality.SkySampleCountMaxDistance;
			_generationParameters.aerialPerspectiveSampleCountPerSlice = _quality.AerialPerspectiveSampleCountPerSlice;
			_generationParameters.aerialPerspectiveScale = atmosphere.FogDensity;
			_generationParameters.shadowsSampleCount = (uint)_quality.ShadowsSampleCount;
			// LightFade applies only in baked mode; other modes always use 1.
			_generationParameters.lightFade = _quality.Mode == AtmosphereQuality.SkyMode.Baked ? atmosphere.LightFade : 1.0f;
			// Keeps the frame index within 0 to 63. It is not part of either change test, so its
			// advance alone never triggers a regeneration, although it is uploaded every run.
			_generationParameters.frameIndex = moduleParams.srpCamera.CameraFrameIndex % 64;

			bool isAtmosphereGenerationModified = isAtmosphereModified | _generationParameters.IsAtmosphereModified(_generationParametersArray[0]);
			aerialModified |= _generationParameters.IsAerialModified(_generationParametersArray[0]);

			// Transmittance and multiple scattering regenerate on atmosphere changes, on a
			// recreated texture or on their own sample count. The sky lookup texture regenerates
			// on any of these, and also on light, aerial or texture changes.
			bool transModified = isAtmosphereGenerationModified || _transmittanceLutModified || _generationParameters.transmittanceSampleCount != _generationParametersArray[0].transmittanceSampleCount;
			bool multipleScatteringLutModified = isAtmosphereGenerationModified || _multipleScatteringLutModified || _generationParameters.multipleScatteringSampleCount != _generationParametersArray[0].multipleScatteringSampleCount;
			bool skyLutModified = aerialModified || isAtmosphereChanged || _skyLutModified || _aerialPerspectiveLutModified || transModified || multipleScatteringLutModified;

			// Cleared after use, so a recreated texture forces exactly one regeneration.
			_transmittanceLutModified = false;
			_multipleScatteringLutModified = false;
			_skyLutModified = false;
			_aerialPerspectiveLutModified = false;

			// Probes are notified before the camera height change is folded in, so vertical camera
			// movement alone does not notify them. Reflection probe cameras never notify.
			if (skyLutModified && !isReflectionProbeCamera)
			{
				ReflectionProbesManager.NotifySkyModified();
			}

			skyLutModified |= cameraPositionOnYAxisModified;

			_generationParametersArray[0] = _generationParameters;

			// The light parameters and global constants are uploaded and bound globally on every
			// full run, whether or not any kernel is dispatched.
			cmdBuffer.SetBufferData(_lightParametersBuffer, _lightParameters);
			cmdBuffer.SetGlobalBuffer(Uniforms.LightParameters, _lightParametersBuffer);
			cmdBuffer.SetGlobalBuffer(Uniforms.LightData, _lightDataBuffer);
			cmdBuffer.SetBufferData(_globalParametersBuffer, _globalParametersArray);
			cmdBuffer.SetGlobalConstantBuffer(_globalParametersBuffer, Uniforms.GlobalParameters, 0, GlobalParameters.Size);
			cmdBuffer.SetGlobalTexture(Uniforms.AlbedoTexs, _albedoTextures);
			cmdBuffer.SetGlobalTexture(Uniforms.NormalMaps, _normalTextures);

			cmdBuffer.SetBufferData(_generationParametersBuffer, _generationParametersArray);
			cmdBuffer.SetGlobalConstantBuffer(_generationParametersBuffer, Uniforms.GenerationParameters, 0, GenerationParameters.Size);

			// Binds the generation constants directly to _computeShader as well as globally.
			SetGenerationParameters(cmdBuffer, _computeShader);

			// Generate transmittance LUT.
			if (transModified)
			{
				// Runs first because the multiple-scattering and sky kernels sample its result.
				cmdBuffer.BeginSample("TransmittanceLUT");
				_kernels.ComputeTransmittanceLUT.SetComputeTextureParam(cmdBuffer, Uniforms.RWTransmittanceLUT, _transmittanceLut);
				_kernels.ComputeTransmittanceLUT.CeilDispatch(cmdBuffer, _transmittanceLut.width, _transmittanceLut.height, 1);
				cmdBuffer.EndSample("TransmittanceLUT");
			}

			// Bound even when not regenerated, so shaders keep reading the contents kept from an
			// earlier run.
			cmdBuffer.SetGlobalTexture(Uniforms.TransmittanceLUT, _transmittanceLut);

			// Generate multiple-scattering LUT.
			if (multipleScatteringLutModified)
			{
				cmdBuffer.BeginSample("MultipleScatteringLUT");
				// The multiple-scattering kernel reads the transmittance texture, which is bound
				// to it explicitly.
				_kernels.ComputeMultipleScatteringLUT.SetComputeTextureParam(cmdBuffer, Uniforms.TransmittanceLUT, _transmittanceLut);
				_kernels.ComputeMultipleScatteringLUT.SetComputeTextureParam(cmdBuffer, Uniforms.RWMultipleScatteringLUT, _multipleScatteringLut);
				_kernels.ComputeMultipleScatteringLUT.Dispatch(cmdBuffer, _multipleScatteringLut.width, _multipleScatteringLut.height, 1);
				cmdBuffer.EndSample("MultipleScatteringLUT");
			}

			cmdBuffer.SetGlobalTexture(Uniforms.MultipleScatteringLUT, _multipleScatteringLut);

			if (skyLutModified)
			{
				// Both kernels share the same four buffers and are recorded in this order, each
				// dispatched over lightCount. IsAtmosphereValid ensures lightCount is between 1
				// and DrasarioSkyMaximumLightCount.
				cmdBuffer.BeginSample("Compute Light Intensities");
				cmdBuffer.SetBufferData(_lightUserDataBuffer, _lightUserData);

				_kernels.ComputeEmittersData.SetComputeBufferParam(cmdBuffer, Uniforms.LightUserData,		_lightUserDataBuffer);
				_kernels.ComputeEmittersData.SetComputeBufferParam(cmdBuffer, Uniforms.SkyLightColorsRW,		_skyLightColorsBuffer.unity);
				_kernels.ComputeEmittersData.SetComputeBufferParam(cmdBuffer, Uniforms.SkyLightColorsCountRW,	_skyLightColorsCountBuffer.unity);
				_kernels.ComputeEmittersData.SetComputeBufferParam(cmdBuffer, Uniforms.LightDataRW,				_lightDataBuffer);
				_kernels.ComputeEmittersData.CeilDispatch(cmdBuffer, (int)_globalParameters.lightCount, 1, 1);

				_kernels.ComputeNonEmittersData.SetComputeBufferParam(cmdBuffer, Uniforms.LightUserData,		_lightUserDataBuffer);
				_kernels.ComputeNonEmittersData.SetComputeBufferParam(cmdBuffer, Uniforms.SkyLightColorsRW,		_skyLightColorsBuffer.unity);
				_kernels.ComputeNonEmittersData.SetComputeBufferParam(cmdBuffer, Uniforms.SkyLightColorsCountRW,	_skyLightColorsCountBuffer.unity);
				_kernels.ComputeNonEmittersData.SetComputeBufferParam(cmdBuffer, Uniforms.LightDataRW,				_lightDataBuffer);
				_kernels.ComputeNonEmittersData.CeilDispatch(cmdBuffer, (int)_globalParameters.lightCount, 1, 1);

				cmdBuffer.EndSample("Compute Light Intensities");

				// Generate view-LUT (sky).
				cmdBuffer.BeginSample("SkyLUT");
				// Reads both earlier lookup textures, so it is recorded after them within the same
				// command buffer.
				_kernels.ComputeSkyLUT.SetComputeTextureParam(cmdBuffer, Uniforms.TransmittanceLUT, _transmittanceLut);
				_kernels.ComputeSkyLUT.SetComputeTextureParam(cmdBuffer, Uniforms.MultipleScatteringLUT, _multipleScatteringLut);
				_kernels.ComputeSkyLUT.SetComputeTextureParam(cmdBuffer, Uniforms.RWSkyLUT, _skyLut);
				_kernels.ComputeSkyLUT.CeilDispatch(cmdBuffer, _skyLut.width, _skyLut.height, 1);
				cmdBuffer.EndSample("SkyLUT");
			}

			cmdBuffer.SetGlobalTexture(Uniforms.SkyLUT, _skyLut);

			// Generate Aerial Perspective LUT.
			if (renderSettings.enableAerialPerspective)
			{
				// Dispatched over width, height and depth slices on every run while enabled. The
				// texture is bound globally below even when disabled, in which case it keeps its
				// earlier contents.
				DrasarioSRPProfileMarker.Begin(ref _markerAerialPerspectiveRender, cmdBuffer);

				_kernels.ComputeAerialPerspectiveLUT.SetComputeTextureParam(cmdBuffer, Uniforms.RWAerialPerspectiveLUT, _aerialPerspectiveLut);
				_kernels.ComputeAerialPerspectiveLUT.CeilDispatch(cmdBuffer, _aerialPerspectiveLut.width, _aerialPerspectiveLut.height, _aerialPerspectiveLut.volumeDepth);

				DrasarioSRPProfileMarker.End(ref _markerAerialPerspectiveRender, cmdBuffer);
			}

			cmdBuffer.SetGlobalTexture(Uniforms.AerialPerspectiveLUT, _aerialPerspectiveLut);

			if (!isReflectionProbeCamera)
			{
				if (skyLutModified)
				{
					// Every sky regeneration restarts the full window of readback runs.
					_readbackFrameCount = ReadbackRequiredFrameCount;
				}

				// The static frame index allows at most one readback per rendered frame across all
				// cameras, and each readback spends one run of the window.
				if (_readbackFrameCount > 0 && _readbackFrameIndex != DrasarioRenderPipeline.RenderedFrameIndex)
				{
					// Records the copy of the colors and their count into cmdBuffer;
					// ExecuteReadBack then reads whatever BeginRead returns from the readback
					// helper.
					GraphicsReadbackWithCount<LightReadback>.CopyToReadback(ref _skyLightColorsReadback,
							in _skyLightColorsBuffer,
							in _skyLightColorsCountBuffer,
							cmdBuffer,
							NativeGraphics.ResourceStageFlags.ShaderWrite);

					ExecuteReadBack(atmosphere);
					--_readbackFrameCount;

					_readbackFrameIndex = DrasarioRenderPipeline.RenderedFrameIndex;
				}
			}

			// Set global resources.
			cmdBuffer.SetGlobalTexture(Uniforms.StarsTex, atmosphere.StarsCubemap);

			// Turns on the global keyword and the enabled uniform only after a full run; the
			// bypass path does neither.
			moduleParams.SetKeyword(Keywords.DrasarioSkyEnabled, true, cmdBuffer);
			moduleParams.EnableUniformKeyword(Uniforms.Enabled, cmdBuffer);

			SkyAerialShadowsRenderModule.Disable(cmdBuffer);

			// Output data.
			outputs[0] = CreateData(in moduleParams, this);
			outputs[1] = CreateData(in moduleParams, skyLutModified);

			DrasarioSRPProfileMarker.End(ref _marker, cmdBuffer);

			return true;
		}

		/// <summary>
		/// Copies the GPU-computed light colors into the atmosphere when BeginRead yields a nonzero
		/// count and a valid pointer. With a count of zero, LightReadbackCount keeps its old value.
		/// EndRead is called on every path after BeginRead.
		/// </summary>
		private unsafe void ExecuteReadBack(DrasarioAtmosphere atmosphere)
		{
			uint lightCount = 0;
			LightReadback* readbackData = GraphicsReadbackWithCount<LightReadback>.BeginRead(in _skyLightColorsReadback, out lightCount);

			if (lightCount > 0 && readbackData != null && atmosphere.LightReadback != null)
			{
				fixed (LightReadback* destination = atmosphere.LightReadback)
				{
					// Copies lightCount entries into atmosphere.LightReadback without comparing
					// against its length, so the array must hold at least DrasarioSkyMaximumLightCount
					// entries.
					UnsafeUtility.MemCpy(destination, readbackData, UnsafeUtility.SizeOf<LightReadback>() * lightCount);
				}

				atmosphere.LightReadbackCount = lightCount;
			}

			GraphicsReadbackWithCount<LightReadback>.EndRead(in _skyLightColorsReadback);
		}

		public void SetGenerationParameters(CommandBuffer cmdBuffer, ComputeShader shader)
		{
			cmdBuffer.SetComputeConstantBufferParam(shader, Uniforms.GenerationParameters, _generationParametersBuffer, 0, GenerationParameters.Size);
		}

		/// <summary>
		/// Unlike the compute overload, this overload binds nothing when the buffer is missing,
		/// such as before creation or after destruction.
		/// </summary>
		public void SetGenerationParameters(CommandBuffer cmdBuffer, RayTracingShader shader)
		{
			if (_generationParametersBuffer != null)
			{
				cmdBuffer.SetRayTracingConstantBufferParam(shader, Uniforms.GenerationParameters, _generationParametersBuffer, 0, GenerationParameters.Size);
			}
		}

		/// <summary>
		/// Recreates the texture when it is missing or differs in format, width, height or depth,
		/// and reports modified = true. A depth of 0 gives Tex2D; for example, (256, 64, 0) makes a
		/// 2D texture and (32, 32, 32) makes a 3D one. Random write is enabled so the compute
		/// kernels can write to it.
		/// </summary>
		public static void ApplyLutQuality(string name, ref RenderTexture texture, RenderTextureFormat format, Vector3Int resolution, out bool modified)
		{
			modified = false;

			if (texture == null ||
				texture.format != format ||
				texture.width != resolution.x ||
				texture.height != resolution.y ||
				texture.volumeDepth != resolution.z)
			{
				if (texture != null)
				{
					texture.Release();
				}

				texture = new RenderTexture(resolution.x, resolution.y, 0, format)
				{
					name = name,
					dimension = resolution.z == 0 ? TextureDimension.Tex2D : TextureDimension.Tex3D,
					volumeDepth = resolution.z,
					enableRandomWrite = true,
					hideFlags = HideFlags.HideAndDontSave,
				};
				texture.Create();

				modified = true;
			}
		}

		/// <summary>
		/// Layout of each GPU-written readback entry. The uid corresponds to LightUserData.uid, the
		/// light's instance ID, which ties each color back to its light.
		/// </summary>
		public struct LightReadback
		{
			public float r;
			public float g;
			public float b;
			public int uid;
		}

		/// <summary>
		/// Fills slot lightCount from one celestial body and returns whether that slot, or the
		/// active light index, differs from the previous run. The direction is the third column of
		/// the light's local-to-world matrix, and the disk radius is never smaller than the body
		/// radius.
		/// </summary>
		private bool AddLightParameters(DrasarioAtmosphere atmosphere, int celestialBodyId, Camera camera)
		{
			var celestialBody = atmosphere.CelestialBodies[celestialBodyId];
			var light = celestialBody.light;
			var compactLightData = light.Data;

			{
				LightParameters lightParameters = default;
				lightParameters.wsDirection = compactLightData.localToWorldMatrix.c2.xyz;
				lightParameters.radius = celestialBody.radius;
				lightParameters.diskRadius = celestialBody.radius * Mathf.Max(celestialBody.diskScale, 1.0f);
				lightParameters.distance = celestialBody.distance;
				lightParameters.isBillboard = celestialBody.isBillboard ? 1.0f : 0.0f;
				lightParameters.isEmitter = celestialBody.type == DrasarioAtmosphere.CelestialBodyType.Star ? 1.0f : 0.0f;
				lightParameters.haveAlbedoTex = celestialBody.albedoTex != null ? 1.0f : 0.0f;
				lightParameters.haveNormalMap = celestialBody.normalMap != null ? 1.0f : 0.0f;

				// create Matrix
				Quaternion rotation = Quaternion.Euler(celestialBody.diskRotation);
				// alwaysFacing turns the disk to face along the light direction, flipped 180
				// degrees about X, and then applies the body's own disk rotation.
				if (celestialBody.alwaysFacing)
				{
					Quaternion rotationAxis = Quaternion.Euler(new Vector3(180, 0, 0));
					rotation = Quaternion.LookRotation(-lightParameters.wsDirection) * rotationAxis * rotation;
				}

				if (celestialBody.isBillboard) // Overrides previous permutation.
				{
					rotation = Quaternion.LookRotation(-lightParameters.wsDirection, camera.transform.up);
				}

				// The matrix holds only a rotation, so its inverse maps world directions into the
				// disk's local frame.
				lightParameters.worldToLocalRotation = Matrix4x4.Inverse(Matrix4x4.TRS(Vector3.zero, rotation, Vector3.one));

				// is valid flags
				bool isModified = !_lightParameters[_globalParameters.lightCount].Equals(lightParameters);
				_lightParameters[_globalParameters.lightCount] = lightParameters;

				LightUserData userData;
				userData.intensity = celestialBody.intensity;
				userData.albedo = new Vector3(celestialBody.albedo.r, celestialBody.albedo.g, celestialBody.albedo.b);
				userData.uid = light.GetInstanceID();

				isModified |= !_lightUserData[_globalParameters.lightCount].Equals(userData);
				_lightUserData[_globalParameters.lightCount] = userData;

				if (atmosphere.ActiveCelestialBodyId == celestialBodyId)
				{
					// The angular radius is atan(radius / distance); for example, a radius of 1
					// and a distance of 100 give about 0.01 radians.
					_globalParameters.sunDiskAngularRadius = Mathf.Atan(celestialBody.radius / celestialBody.distance);
					isModified |= !(_globalParameters.activeLightIndex == _globalParameters.lightCount);
					_globalParameters.activeLightIndex = _globalParameters.lightCount;
				}

				// Incremented for every body processed, so lightCount ends at min(body count,
				// DrasarioSkyMaximumLightCount).
				_globalParameters.lightCount++;

				return isModified;
			}
		}

		/// <summary>
		/// Uploads the texture arrays that will be used for rendering lights with textures. 
		/// </summary>
		private void UpdateTextures(CommandBuffer cmdBuffer, DrasarioAtmosphere atmosphere, bool forceUpload)
		{
			// The arrays are square. Their side is the smallest width among all albedo and normal
			// textures, capped at 512; for example, widths 1024 and 256 give 256, and no textures
			// give 512. The depth is at least 1, so a one-slice array still exists when there are
			// no bodies.
			int celestialBodyCount = atmosphere.CelestialBodies.Length;
			int textureResolutionX = 512;

			// Find min resolution of all used textures
			for (int celestialBodyId = 0; celestialBodyId < celestialBodyCount; ++celestialBodyId)
			{
				if (atmosphere.CelestialBodies[celestialBodyId].albedoTex != null)
				{
					textureResolutionX = Mathf.Min(atmosphere.CelestialBodies[celestialBodyId].albedoTex.width, textureResolutionX);
				}
				if (atmosphere.CelestialBodies[celestialBodyId].normalMap != null)
				{
					textureResolutionX = Mathf.Min(atmosphere.CelestialBodies[celestialBodyId].normalMap.width, textureResolutionX);
				}
			}

			bool changedTexture = forceUpload;
			int volumeDepth = Mathf.Max(celestialBodyCount, 1);

			if (_albedoTextures != null)
			{
				if ((_albedoTextures.volumeDepth != volumeDepth) || (_albedoTextures.width != textureResolutionX))
				{
					GraphicsHelper.DisposeRenderTexture(ref _albedoTextures);
				}
			}

			if (_albedoTextures == null)
			{
				_albedoTextures = new RenderTexture(textureResolutionX, textureResolutionX, 0, RenderTextureFormat.BGRA32)
				{
					name = nameof(_albedoTextures),
					dimension = TextureDimension.Tex2DArray,
					volumeDepth = volumeDepth,
					useMipMap = true,
					autoGenerateMips = false,
					hideFlags = HideFlags.HideAndDontSave,
				};
				_albedoTextures.Create();

				changedTexture = true;
			}

			if (_normalTextures != null)
			{
				if (_normalTextures.volumeDepth != volumeDepth || _normalTextures.width != textureResolutionX)
				{
					GraphicsHelper.DisposeRenderTexture(ref _normalTextures);
				}
			}

			if (_normalTextures == null)
			{
				_normalTextures = new RenderTexture(textureResolutionX, textureResolutionX, 0, RenderTextureFormat.BGRA32)
				{
					name = nameof(_normalTextures),
					dimension = TextureDimension.Tex2DArray,
					volumeDepth = volumeDepth,
					hideFlags = HideFlags.HideAndDontSave,
				};
				_normalTextures.Create();
				
				changedTexture = true;
			}

			// Uploads only when an array was recreated or an upload is forced. Slices of bodies
			// without a texture are left unwritten.
			if (changedTexture)
			{
				var celestialBodyCountWithTexture = 0;

				for (int celestialBodyId = 0; celestialBodyId < celestialBodyCount; ++celestialBodyId)
				{
					var albedoTexture = atmosphere.CelestialBodies[celestialBodyId].albedoTex;
					var normalMap = atmosphere.CelestialBodies[celestialBodyId].normalMap;

					if (albedoTexture != null)
					{
						// Writes into the slice at the body's index, so slice numbers follow the
						// body ids rather than a compacted list.
						cmdBuffer.Blit(albedoTexture, _albedoTextures, 0, celestialBodyId);
						celestialBodyCountWithTexture++;
					}

					if (normalMap != null)
					{
						cmdBuffer.Blit(normalMap, _normalTextures, 0, celestialBodyId);
					}
				}

				// Only the albedo array has mipmaps, and they are built only when at least one
				// albedo texture was blitted.
				if (celestialBodyCountWithTexture > 0)
				{
					cmdBuffer.GenerateMips(_albedoTextures);
				}
			}
		}

		/// <summary>
		/// Keeps the sky bindings valid without running any kernel. It binds the last uploaded
		/// light and global buffers and white lookup textures, and disables clouds and aerial
		/// shadows. Output 0 is a new module data that does not reference this instance, and output
		/// 1 is false.
		/// </summary>
		protected override bool ByPassInternal(ref ScriptableRenderContext context, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
		{
			var commandBufferData = GetCommandBuffer(in moduleParams, in inputs[0]);
			var cmdBuffer = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, in commandBufferData);

			if (cmdBuffer == null)
			{
				return false;
			}

			cmdBuffer.SetGlobalBuffer(Uniforms.LightParameters, _lightParametersBuffer);
			cmdBuffer.SetGlobalBuffer(Uniforms.LightData, _lightDataBuffer);
			cmdBuffer.SetGlobalConstantBuffer(_globalParametersBuffer, Uniforms.GlobalParameters, 0, GlobalParameters.Size);
			cmdBuffer.SetGlobalTexture(Uniforms.MultipleScatteringLUT, Texture2D.whiteTexture);
			cmdBuffer.SetGlobalTexture(Uniforms.TransmittanceLUT, Texture2D.whiteTexture);

			SkyAerialShadowsRenderModule.Disable(cmdBuffer);
			CloudsRenderModule.Disable(cmdBuffer);

			outputs[0] = new GraphicsData(GraphicsDataType.Module);
			outputs[1] = CreateData(in moduleParams, false);

			return true;
		}

		/// <summary>
		/// Its field order and size set the layout of the structured buffer the shaders read.
		/// Equals drives the per-slot change test in AddLightParameters.
		/// </summary>
		private struct LightParameters
		{
			public Vector3 wsDirection;
			public float radius;
			public float diskRadius;
			public float distance;
			public float isEmitter;
			public float isBillboard;
			public float haveAlbedoTex;
			public float haveNormalMap;
			public Matrix4x4 worldToLocalRotation;

			public bool Equals(LightParameters parameters)
			{
				return wsDirection == parameters.wsDirection &&
					radius == parameters.radius &&
					diskRadius == parameters.diskRadius &&
					distance == parameters.distance &&
					isEmitter == parameters.isEmitter &&
					isBillboard == parameters.isBillboard &&
					haveAlbedoTex == parameters.haveAlbedoTex &&
					haveNormalMap == parameters.haveNormalMap;

			}

			/// <summary>
			/// Used as the buffer stride, so it must equal the shader-side struct size.
			/// </summary>
			public static readonly int Size = UnsafeUtility.SizeOf<LightParameters>();
		}

		private struct LightUserData
		{
			public Vector3 albedo;
			public float intensity;
			public int uid;

			public bool Equals(LightUserData parameters)
			{
				return intensity == parameters.intensity &&
					albedo == parameters.albedo &&
					uid == parameters.uid;

			}

			public static readonly int Size = UnsafeUtility.SizeOf<LightUserData>();
		}

		/// <summary>
		/// Never filled on the CPU; only its size is used, as the stride of the GPU-written
		/// _lightDataBuffer.
		/// </summary>
		private struct LightData
		{
			public Vector3 intensity;
			public Vector3 albedo;
			public Vector3 textureAlbedo;
			public float angularSize;
			public float diskAngularSize;
			public float viewAttenuation;

			public static readonly int Size = UnsafeUtility.SizeOf<LightData>();
		}

		/// <summary>
		/// Packed for the constant buffer in 16-byte groups; the unused fields are padding. The
		/// groups add up to 48 + 16 + 16 + 16 + 16 + 64 + 16 + 16 = 208 bytes.
		/// </summary>
		private struct GlobalParameters
		{
			public Vector4 transmittanceLUTSize;
			public Vector4 multipleScatteringLUTSize;
			public Vector4 skyLUTSize;
			public Vector3 wsCameraPosition;
			public uint lightCount;
			public float earthRadius;
			public float atmosphereHeight;
			public float aerialPerspectiveStartDistance;
			public float aerialPerspectiveEndDistance;
			// ---
			public Vector3Int aerialPerspectiveLUTSize;
			public float aerialPerspectiveFadeLength;
			public float sunDiskAngularRadius;
			public float starsIntensity;
			public uint activeLightIndex;
			public float unused0;
			public Matrix4x4 starsRotation;
			// ---
			public float fogEnabled;
			public float unused1;
			public float fogStrength;
			public float unused2;
			public Vector2 wsCameraPositionXZ;
			public Vector2 unused3;
			public static readonly int Size = UnsafeUtility.SizeOf<GlobalParameters>();

			/// <summary>
			/// Only these three values feed the transmittance and multiple-scattering decisions on
			/// the global side.
			/// </summary>
			public bool IsAtmosphereModified(in GlobalParameters reference)
			{
				return earthRadius != reference.earthRadius
					|| atmosphereHeight != reference.atmosphereHeight
					|| starsIntensity != reference.starsIntensity;
			}

			/// <summary>
			/// Changes in the aerial perspective range, the fade length or the fog switch force the
			/// sky lookup texture to regenerate.
			/// </summary>
			public bool IsAerialModified(in GlobalParameters reference)
			{
				return earthRadius != reference.earthRadius
					|| aerialPerspectiveStartDistance != reference.aerialPerspectiveStartDistance
					|| aerialPerspectiveEndDistance != reference.aerialPerspectiveEndDistance
					|| aerialPerspectiveFadeLength != reference.aerialPerspectiveFadeLength
					|| fogEnabled != reference.fogEnabled ;
			}
		}

		/// <summary>
		/// Packed for the constant buffer: one 16-byte group, four 16-byte groups of a vector and a
		/// scalar, then twelve 4-byte scalars, for 128 bytes in all.
		/// </summary>
		private struct GenerationParameters
		{
			public Vector3 groundAlbedo;
			public float fogLightMultiplier;
			// ---
			public Vector3 rayleighScattering;
			public float rayleighExponentialHeight;
			public Vector3 mieScattering;
			public float mieExponentialHeight;
			public Vector3 mieExtinction;
			public float mieAnisotropy;
			public Vector3 ozoneAbsorption;
			public float ozoneAbsorptionTentAltitude;
			// ---
			public float ozoneAbsorptionTentWidth;
			public int transmittanceSampleCount;
			public int multipleScatteringSampleCount;
			public int skySampleCountMin;
			public int skySampleCountMax;
			public float skySampleCountMaxDistanceInv;
			public int aerialPerspectiveSampleCountPerSlice;
			public float aerialPerspectiveScale;
			public uint shadowsSampleCount;
			public uint unused0;
			public uint frameIndex;
			public float lightFade;

			public static readonly int Size = UnsafeUtility.SizeOf<GenerationParameters>();

			/// <summary>
			/// Covers only the physical medium. The sample counts are compared separately in
			/// ExecuteInternal, and frameIndex and lightFade are not compared at all.
			/// </summary>
			public bool IsAtmosphereModified(in GenerationParameters reference)
			{
				return groundAlbedo != reference.groundAlbedo
					|| fogLightMultiplier != reference.fogLightMultiplier
					|| rayleighScattering != reference.rayleighScattering
					|| rayleighExponentialHeight != reference.rayleighExponentialHeight
					|| mieScattering != reference.mieScattering
					|| mieExponentialHeight != reference.mieExponentialHeight
					|| mieExtinction != reference.mieExtinction
					|| mieAnisotropy != reference.mieAnisotropy
					|| ozoneAbsorption != reference.ozoneAbsorption
					|| ozoneAbsorptionTentAltitude != reference.ozoneAbsorptionTentAltitude
					|| ozoneAbsorptionTentWidth != reference.ozoneAbsorptionTentWidth;
			}

			/// <summary>
			/// Only the fog density scale counts as an aerial change among the generation values.
			/// </summary>
			public bool IsAerialModified(in GenerationParameters reference)
			{
				return aerialPerspectiveScale != reference.aerialPerspectiveScale;
			}
		}
	}
}

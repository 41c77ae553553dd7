/*
 * Renders screen-space reflections as a graph module. It traces rays at a reduced resolution,
 * optionally denoises the result and upsamples it back to the input size. On creation it builds
 * the profiler marker and shader keywords and subscribes to quality changes, and those changes
 * decide which denoiser object exists. Execution reads inputs by fixed index, binds them to the
 * trace kernel, runs the ray marcher, passes the traced texture to an NRD denoiser or the
 * ReflectionsDenoiser, then upsamples. Each stage allocates a temporary texture and releases the
 * previous one, so the current result property always names the last stage's output, which is
 * published globally and as the single output.
 */
using System.Runtime.CompilerServices;
using Drasario.Common;
using Drasario.Core;
using Drasario.Graphics.Denoisers;
using Drasario.Graphics.Quality;
using Drasario.Graphics.Tools;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.Rendering;
using UnityEngine.UIElements;

namespace Drasario.Graphics.Reflections
{
	[UseVisualElements]
	public class CheapReflectionsModule : IGraphicsModule
	{
		/// <summary>
		/// Passed as the owner tag to every RenderTextureAllocator call in this module, so each
		/// temporary texture is allocated and released under the same tag.
		/// </summary>
		public static readonly string Identifier = "Reflections/CheapReflectionsModule";

		/// <summary>
		/// When set, the module traces reflections for transparent surfaces using inputs 8 and 9 as
		/// depth and normals, uses the transparent profiler marker and enables the TRANSPARENT_PASS
		/// variant.
		/// </summary>
		[SerializeField]
		private bool _transparentPass;

		[SerializeField]
		private ComputeShader _computeShader;

		[SerializeField]
		private NRDRELAXSettings _relaxSettings;

		/// <summary>
		/// Passed to the NRD REBLUR path each frame when that denoiser type is selected.
		/// </summary>
		[SerializeField]
		private NRDREBLURSettings _reblurSettings;

		/// <summary>
		/// Its validity doubles as the created flag that IsCreated reports.
		/// </summary>
		private DrasarioSRPProfileMarker _marker;

		/// <summary>
		/// The trace and upsample kernels are validated by LazyInit on each execution; all three
		/// kernels are disposed in DestroyInternal.
		/// </summary>
		private ComputeKernel _traceKernel;
		private ComputeKernel _resolveKernel;
		private ComputeKernel _upsampleKernel;

		/// <summary>
		/// Refreshed by OnQualityChanged; while it is null, execution takes the bypass path.
		/// </summary>
		private CheapReflectionsQuality _quality;
		private RayMarcher.LocalKeywords _localKeywords;

		/// <summary>
		/// At most one of the two denoisers exists at a time, because OnQualityChanged derives both
		/// from a single denoiser type.
		/// </summary>
		private NRDSpecularDenoiser _nrdDenoiser;
		private ReflectionsDenoiser _reflectionsDenoiser;

		/// <summary>
		/// These keywords are set on the compute shader through the command buffer on every
		/// execution, before any dispatch.
		/// </summary>
		private LocalKeyword _useDenoiserKeyword;
		private LocalKeyword _transparentPassKeyword;
		private LocalKeyword _useReprojectionValidityKeyword;
		private LocalKeyword _useFallbackHintKeyword;

		private static readonly string _TraceKernelName = "Trace";
		private static readonly string _UpsampleKernelName = "Upsample";

		/// <summary>
		/// SSRResult holds the traced image, OutputTexture holds the denoised image and
		/// UpsampleOutput holds the full-size image; the stage that runs last decides which one is
		/// published.
		/// </summary>
		private static class Uniforms
		{
			public static readonly int OutputTextureProperty                                     = Shader.PropertyToID("_OutputTexture");
			public static readonly int SSRResultTextureProperty                                  = Shader.PropertyToID("_SSRResultTexture");
			public static readonly int ColorTextureProperty                                      = Shader.PropertyToID("_ColorTexture");
			public static readonly int HistoryExposureBufferProperty                             = Shader.PropertyToID("_HistoryExposureBuffer");
			public static readonly int UpsampleInputTextureProperty                              = Shader.PropertyToID("_UpsampleInputTexture");
			public static readonly int UpsampleOutputTextureProperty                             = Shader.PropertyToID("_UpsampleOutputTexture");
			public static readonly int TransparentDepthTextureProperty                           = Shader.PropertyToID("_TransparentDepthTexture");
			public static readonly int TransparentNormalTextureProperty                          = Shader.PropertyToID("_TransparentNormalRT");
			public static readonly int ReprojectionValidityRTProperty                            = Shader.PropertyToID("_ReprojectionValidityRT");
			public static readonly int FallbackHintRTProperty                                  = Shader.PropertyToID("_FallbackHintRT");
			public static readonly int FallbackHintRWRTProperty                                = Shader.PropertyToID("_FallbackHintRWRT");
			public static readonly int MaximumRoughnessProperty                                 = Shader.PropertyToID("_MaximumRoughness");
		}

		private static class HistoryTexture
		{
			/// <summary>
			/// Key passed to the camera's UpdateHistoryTexture on the ReflectionsDenoiser path.
			/// </summary>
			public static readonly int CheapReflections = "CheapReflections".GetHashCode();
		}

		private static class Denoisers
		{
			/// <summary>
			/// Identifier handed to the NRDSpecularDenoiser constructor.
			/// </summary>
			public static readonly int CheapReflections = "CheapReflections".GetHashCode();
		}

		private static class KeywordNames
		{
			public static readonly string UseDenoiser = "USE_DENOISER";
			public static readonly string TransparentPass = "TRANSPARENT_PASS";
			public static readonly string UseReprojectionValidity = "USE_REPROJECTION_VALIDITY";
			public static readonly string UseFallbackHint = "USE_FALLBACK_HINT";
		}

		/// <summary>
		/// The counts 11 and 1 match the eleven input descriptions and the one output type declared
		/// at the end of the class.
		/// </summary>
		private CheapReflectionsModule() : base(11, 1)
		{
		}

		public override bool IsCreated()
		{
			return DrasarioSRPProfileMarker.IsValid(_marker);
		}

		protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
		{
			// Without a shader, no marker is created, so IsCreated keeps returning false.
			if (_computeShader == null)
				return false;

			DrasarioSRPProfileMarker.Create(ref _marker, _transparentPass ? CheapReflectionsPostProcessDebugger.TransparentMarkerName : CheapReflectionsPostProcessDebugger.MarkerName);
			RayMarcher.CreateKeywords(ref _localKeywords, _computeShader);
			_useDenoiserKeyword = new LocalKeyword(_computeShader, KeywordNames.UseDenoiser);
			_transparentPassKeyword = new LocalKeyword(_computeShader, KeywordNames.TransparentPass);
			_useReprojectionValidityKeyword = new LocalKeyword(_computeShader, KeywordNames.UseReprojectionValidity);
			_useFallbackHintKeyword = new LocalKeyword(_computeShader, KeywordNames.UseFallbackHint);

			// The handler is called once right after subscribing, so _quality and the denoisers
			// are in place before the first execution.
			GraphicsQuality.qualityChangedEventHandlers += OnQualityChanged;
			OnQualityChanged();

			return true;
		}

		protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
		{
			// Unsubscribing first stops a later quality change from creating new denoisers on a
			// destroyed module.
			GraphicsQuality.qualityChangedEventHandlers -= OnQualityChanged;

			_quality = null;

			DrasarioSRPProfileMarker.Destroy(ref _marker);
			ComputeKernel.Dispose(ref _traceKernel);
			ComputeKernel.Dispose(ref _resolveKernel);
			ComputeKernel.Dispose(ref _upsampleKernel);

			if (_nrdDenoiser != null)
			{
				_nrdDenoiser.Dispose();
				_nrdDenoiser = null;
			}

			if (_reflectionsDenoiser != null)
			{
				_reflectionsDenoiser.Dispose();
				_reflectionsDenoiser = null;
			}
		}

		/// <summary>
		/// Both NRD variants share one NRDSpecularDenoiser instance.
		/// </summary>
		private static bool IsNRDDenoiserType(CheapReflectionsQuality.ReflectionsDenoiserType denoiserType)
		{
			return denoiserType == CheapReflectionsQuality.ReflectionsDenoiserType.NRD_Reblur ||
			       denoiserType == CheapReflectionsQuality.ReflectionsDenoiserType.NRD_Relax;
		}

		private void OnQualityChanged()
		{
			_quality = this.GetQuality<CheapReflectionsQuality>(true);

			// A denoiser is needed only when quality exists, the ray marcher is enabled and the
			// type is not None.
			bool denoiserActive = _quality != null &&
			                       _quality.RayMarcherQuality.enabled &&
			                       _quality.DenoiserType != CheapReflectionsQuality.ReflectionsDenoiserType.None;

			bool needsNrd = denoiserActive && IsNRDDenoiserType(_quality.DenoiserType);
			bool needsReflections = denoiserActive && _quality.DenoiserType == CheapReflectionsQuality.ReflectionsDenoiserType.ReflectionsDenoiser;

			// On an unsupported platform no NRD denoiser is kept, and ExecuteInternal then
			// bypasses because the instance is null.
			if (needsNrd && !NRDDenoiserPlugin.IsPlatformSupported())
				needsNrd = false;

			// An existing instance is kept rather than recreated. For example, switching from
			// NRD_Reblur to NRD_Relax keeps the same NRDSpecularDenoiser.
			if (needsNrd)
			{
				if (_nrdDenoiser == null)
					_nrdDenoiser = new NRDSpecularDenoiser(Denoisers.CheapReflections);
			}
			else if (_nrdDenoiser != null)
			{
				_nrdDenoiser.Dispose();
				_nrdDenoiser = null;
			}

			if (needsReflections)
			{
				if (_reflectionsDenoiser == null)
					_reflectionsDenoiser = new ReflectionsDenoiser();
			}
			else if (_reflectionsDenoiser != null)
			{
				_reflectionsDenoiser.Dispose();
				_reflectionsDenoiser = null;
			}
		}

		/// <summary>
		/// Short-circuits, so the upsample kernel is not validated when the trace kernel fails.
		/// This runs on every execution.
		/// </summary>
		private bool LazyInit()
		{
			return ComputeKernel.Validate(ref _traceKernel, _computeShader, in _TraceKernelName) &&
			       ComputeKernel.Validate(ref _upsampleKernel, _computeShader, in _UpsampleKernelName);
		}

		protected override bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
		{
			ReflectionsQuality          globalQuality;
			RayMarcherQuality           marcherQuality;

			// Depth and transparent normals are read before the early checks because the
			// transparent-pass validation needs them.
			RenderTextureData depthRT         = IGraphicsModule.GetData<RenderTextureData>(in moduleParams, in inputs[8]);
			RenderTextureData transparentNormalRT = IGraphicsModule.GetData<RenderTextureData>(in moduleParams, in inputs[9]);

			// Disabled or missing quality is not an error; the bypass writes an invalid texture as
			// the output.
			if (_quality == null || !_quality.RayMarcherQuality.enabled)
			{
				return ByPassInternal(ref context, in commandBufferDataPool, ref moduleParams, inputs, ref outputs);
			}

			bool denoiserRequested = _quality.DenoiserType != CheapReflectionsQuality.ReflectionsDenoiserType.None;
			bool needsNrdDenoiserRuntime = denoiserRequested && IsNRDDenoiserType(_quality.DenoiserType);
			bool needsReflectionsDenoiser = denoiserRequested && _quality.DenoiserType == CheapReflectionsQuality.ReflectionsDenoiserType.ReflectionsDenoiser;
			bool needsDenoiserRuntime = needsNrdDenoiserRuntime || needsReflectionsDenoiser;

			// NRD requested but no instance exists, for example on an unsupported platform, so the
			// module bypasses instead of failing.
			if (needsNrdDenoiserRuntime && _nrdDenoiser == null)
				return ByPassInternal(ref context, in commandBufferDataPool, ref moduleParams, inputs, ref outputs);

			if (needsReflectionsDenoiser)
			{
				// Unlike the NRD case, a missing or uncreated ReflectionsDenoiser makes execution
				// fail.
				if (_reflectionsDenoiser == null || !_reflectionsDenoiser.IsCreated())
					return false;
			}

			if (_transparentPass)
			{
				if (!depthRT.IsValid || !transparentNormalRT.IsValid)
					return false;
			}

			globalQuality = _quality.GlobalQuality;
			marcherQuality = _quality.RayMarcherQuality;

			if (!LazyInit())
				return false;

			RenderTextureData colorRT = IGraphicsModule.GetData<RenderTextureData>(in moduleParams, in inputs[0]);
			RenderTextureData motionLengthRT = IGraphicsModule.GetData<RenderTextureData>(in moduleParams, in inputs[2]);
			RenderTextureData normalRT = IGraphicsModule.GetData<RenderTextureData>(in moduleParams, in inputs[3]);
			RenderTextureData materialRT = IGraphicsModule.GetData<RenderTextureData>(in moduleParams, in inputs[4]);
			RenderTextureData diffuseRT = IGraphicsModule.GetData<RenderTextureData>(in moduleParams, in inputs[5]);
			RenderTextureData specularRT = IGraphicsModule.GetData<RenderTextureData>(in moduleParams, in inputs[6]);
			// Optional input; when it is absent the texture stays invalid and the
			// USE_REPROJECTION_VALIDITY variant is turned off.
			RenderTextureData reprojectionValidityRT = inputs[7].valid ?
				IGraphicsModule.GetData<RenderTextureData>(in moduleParams, in inputs[7]) :
				RenderTextureData.Invalid;

			// These five inputs are required; any invalid one fails execution before a command
			// buffer is fetched.
			if (!motionLengthRT.IsValid || !normalRT.IsValid || !materialRT.IsValid || !diffuseRT.IsValid || !specularRT.IsValid)
				return false;

			// Optional; a null buffer leads to the empty-output return below.
			GraphicsBuffer exposureBuffer = inputs[1].valid ? IGraphicsModule.GetManagedData<GraphicsBuffer>(in moduleParams, in inputs[1]) : null;
			CommandBufferData commandBufferInput = IGraphicsModule.GetCommandBuffer(in moduleParams, in inputs[10]);
			CommandBuffer cmd = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, in commandBufferInput);

			if (cmd is null)
				return false;

			// Resolution factor
			int resolution = (int)globalQuality.resolution;

			// Render Science Resolution (Note that the input can be smaller due to dynamic resolution scaling)
			int scaleWidth = motionLengthRT.Descriptor.width;
			int scaleHeight = motionLengthRT.Descriptor.height;
			bool useDynamicScale = motionLengthRT.Descriptor.useDynamicScale;

			// Trace size is the input size divided by the resolution factor. For example,
			// 1920x1080 with factor 2 gives 960x540. Integer division drops remainders, such as
			// 1081/2 = 540.
			int width = scaleWidth / resolution;
			int height = scaleHeight / resolution;

			DynamicResolutionScaler.GetDRSSize(width, height, useDynamicScale);
			// The full-size DRS extent is what the upsample dispatch covers.
			Vector2Int drsSize = DynamicResolutionScaler.GetDRSSize(scaleWidth, scaleHeight, useDynamicScale);

			// Allocate outputs globally if unavailable
			if (!colorRT.IsValid || exposureBuffer is null)
			{
				// Returns success with an empty RenderTexture output and records no GPU work. This
				// happens before the marker begins, so no marker is left open.
				outputs[0] = new GraphicsData(GraphicsDataType.RenderTexture);
				return true;
			}

			RenderTextureDescriptor descriptor = new();
			bool reflectionsResolved = true;
			int resultTextureProperty;

			bool hasReprojectionValidity = reprojectionValidityRT.IsValid;
			// The fallback hint is used only when tracing below full resolution and the quality
			// asks for it; with factor 1 it is never created.
			bool hasRayMarchFallback = resolution > 1 && _quality.ApplyFullResFallback;

			DrasarioSRPProfileMarker.Begin(ref _marker, cmd);
			cmd.SetKeyword(_computeShader, ref _useDenoiserKeyword, needsDenoiserRuntime);
			cmd.SetKeyword(_computeShader, ref _transparentPassKeyword, _transparentPass);
			cmd.SetKeyword(_computeShader, ref _useReprojectionValidityKeyword, hasReprojectionValidity);
			cmd.SetKeyword(_computeShader, ref _useFallbackHintKeyword, hasRayMarchFallback);

			if (hasRayMarchFallback)
			{
				// A single-channel hint at trace resolution. The trace kernel writes it, the
				// upsample kernel reads it, and it is released after upsampling.
				var fallbackDescriptor = new RenderTextureDescriptor(width, height, RenderTextureFormat.R8, 0, 0)
				{
					enableRandomWrite = true,
					useDynamicScale = useDynamicScale
				};
				RenderTextureAllocator.GetTemporaryRT(cmd, Identifier, Uniforms.FallbackHintRTProperty, fallbackDescriptor);
			}

			// Trace
			cmd.BeginSample("Trace");

			// With any denoiser the trace target is forced to ARGBHalf; otherwise it uses the
			// configured format.
			descriptor = new RenderTextureDescriptor(width, height, (RenderTextureFormat)(needsDenoiserRuntime ? ReflectionsQuality.ReflectionFormat.ARGBHalf : globalQuality.format), 0, 0)
			{
				enableRandomWrite = true,
				useDynamicScale = useDynamicScale
			};

			RenderTextureAllocator.GetTemporaryRT(cmd, Identifier, Uniforms.SSRResultTextureProperty, descriptor);

			if (_transparentPass)
			{
				_traceKernel.SetComputeTextureParam(cmd, Uniforms.TransparentDepthTextureProperty, depthRT.RenderTargetID);
				_traceKernel.SetComputeTextureParam(cmd, Uniforms.TransparentNormalTextureProperty, transparentNormalRT.RenderTargetID);
			}

			if (hasReprojectionValidity)
			{
				_traceKernel.SetComputeTextureParam(cmd, Uniforms.ReprojectionValidityRTProperty, reprojectionValidityRT.RenderTargetID);
			}

			if (hasRayMarchFallback)
			{
				// The trace kernel binds the hint under its read-write name.
				_traceKernel.SetComputeTextureParam(cmd, Uniforms.FallbackHintRWRTProperty, Uniforms.FallbackHintRTProperty);
			}

			// Set on the shader rather than on one kernel, so every kernel sees the same roughness
			// cutoff.
			cmd.SetComputeFloatParam(_computeShader, Uniforms.MaximumRoughnessProperty, globalQuality.maximumRoughness);

			_traceKernel.SetComputeTextureParam(cmd, RayMarcher.Uniforms.NormalRTProperty, normalRT.RenderTargetID);
			_traceKernel.SetComputeTextureParam(cmd, Globals.Uniforms.MaterialRTProperty, materialRT.RenderTargetID);
			_traceKernel.SetComputeTextureParam(cmd, Uniforms.OutputTextureProperty, Uniforms.SSRResultTextureProperty);
			_traceKernel.SetComputeTextureParam(cmd, Globals.Uniforms.MotionRTProperty, motionLengthRT.RenderTargetID);
			_traceKernel.SetComputeTextureParam(cmd, Uniforms.ColorTextureProperty, colorRT.RenderTargetID);
			_traceKernel.SetComputeBufferParam(cmd, Uniforms.HistoryExposureBufferProperty, exposureBuffer);

			// The ray marcher receives the resolution factor and depth bias and dispatches the
			// bound trace kernel.
			RayMarcher.Trace(
				cmd,
				ref _traceKernel,
				ref marcherQuality,
				ref _localKeywords,
				ref depthRT,
				ref normalRT,
				resolution,
				globalQuality.depthBias
			);

			resultTextureProperty = Uniforms.SSRResultTextureProperty;

			cmd.EndSample("Trace");

			if (needsDenoiserRuntime)
			{
				cmd.BeginSample("Denoise");
				// Wraps the traced texture with the descriptor it was allocated with, as the
				// denoiser input.
				RenderTextureData reflectionsRT = new RenderTextureData(resultTextureProperty, descriptor);

				// The ReflectionsDenoiser writes ARGBHalf, while NRD writes the configured format,
				// at trace resolution.
				RenderTextureFormat outputFormat = (RenderTextureFormat)(needsReflectionsDenoiser ? ReflectionsQuality.ReflectionFormat.ARGBHalf : globalQuality.format);
				descriptor = new RenderTextureDescriptor(width, height, outputFormat, 0, 0)
				{
					enableRandomWrite = true,
					useDynamicScale = useDynamicScale
				};

				RenderTextureAllocator.GetTemporaryRT(cmd, Identifier, Uniforms.OutputTextureProperty, descriptor);

				RenderTextureData denoisedRT = new RenderTextureData(Uniforms.OutputTextureProperty, descriptor);

				if (needsNrdDenoiserRuntime)
				{
					// Only the two NRD types reach this switch; the denoiser's return value
					// decides whether the reflections keyword is enabled later.
					switch (_quality.DenoiserType)
					{
						case CheapReflectionsQuality.ReflectionsDenoiserType.NRD_Reblur:
							reflectionsResolved = _nrdDenoiser.ReflectionsDenoise_REBLUR(
									context,
									cmd,
									this,
									moduleParams.srpCamera,
									reflectionsRT,
									denoisedRT,
									depthRT,
									normalRT,
									materialRT,
									motionLengthRT,
									_reblurSettings.settings
								);
							break;
						case CheapReflectionsQuality.ReflectionsDenoiserType.NRD_Relax:
							reflectionsResolved = _nrdDenoiser.ReflectionsDenoise_RELAX(
									context,
									cmd,
									this,
									moduleParams.srpCamera,
									reflectionsRT,
									denoisedRT,
									depthRT,
									normalRT,
									materialRT,
									motionLengthRT,
									_relaxSettings.settings
								);
							break;
					}
				}
				else
				{
					// The camera keeps a history texture keyed by the history id and shaped like
					// the output descriptor. It is named after the camera to make it identifiable.
					RenderTexture historyCheapReflections = moduleParams.srpCamera.UpdateHistoryTexture(
						HistoryTexture.CheapReflections,
						descriptor,
						out int historyID).current;
					historyCheapReflections.name = $"CheapReflections History ({moduleParams.camera.name})";

					reflectionsResolved = _reflectionsDenoiser.Denoise(
						cmd,
						moduleParams.srpCamera,
						reflectionsRT,
						denoisedRT,
						historyCheapReflections,
						historyID,
						globalQuality.maximumRoughness,
						_quality.DenoiserSettings,
						reprojectionValidityRT,
						depthRT,
						normalRT,
						materialRT,
						motionLengthRT);
				}

				// The traced texture is released after the denoise commands are recorded; from
				// here on the result is the denoised texture.
				RenderTextureAllocator.ReleaseTemporaryRT(cmd, Identifier, resultTextureProperty);
				resultTextureProperty = Uniforms.OutputTextureProperty;
				cmd.EndSample("Denoise");
			}

			// Upsampling
			if (resolution > 1)
			{
				cmd.BeginSample("Upsample");

				// The output uses the full input size and the configured format.
				descriptor = new RenderTextureDescriptor(scaleWidth, scaleHeight, (RenderTextureFormat)globalQuality.format, 0, 0)
				{
					enableRandomWrite = true,
					useDynamicScale = useDynamicScale
				};

				RenderTextureAllocator.GetTemporaryRT(cmd, Identifier, Uniforms.UpsampleOutputTextureProperty, descriptor);

				_upsampleKernel.SetComputeTextureParam(cmd, Uniforms.UpsampleOutputTextureProperty, Uniforms.UpsampleOutputTextureProperty);
				_upsampleKernel.SetComputeTextureParam(cmd, Uniforms.UpsampleInputTextureProperty, resultTextureProperty);

				// The transparent pass binds transparent depth and normals under their own names,
				// while the opaque pass binds them under the ray marcher's names.
				if (_transparentPass)
				{
					_upsampleKernel.SetComputeTextureParam(cmd, Uniforms.TransparentDepthTextureProperty, depthRT.RenderTargetID);
					_upsampleKernel.SetComputeTextureParam(cmd, Uniforms.TransparentNormalTextureProperty, transparentNormalRT.RenderTargetID);
				}
				else
				{
					_upsampleKernel.SetComputeTextureParam(cmd, RayMarcher.Uniforms.DepthTextureProperty, depthRT.RenderTargetID);
					_upsampleKernel.SetComputeTextureParam(cmd, RayMarcher.Uniforms.NormalRTProperty, normalRT.RenderTargetID);
				}

				if (hasRayMarchFallback)
				{
					_upsampleKernel.SetComputeTextureParam(cmd, Uniforms.FallbackHintRTProperty, Uniforms.FallbackHintRTProperty);
					_upsampleKernel.SetComputeTextureParam(cmd, Globals.Uniforms.MaterialRTProperty, materialRT.RenderTargetID);
				}

				_upsampleKernel.SetComputeTextureParam(cmd, Globals.Uniforms.MaterialRTProperty, materialRT.RenderTargetID);
				// Dispatches over the full-size DRS extent, rounding up the thread groups.
				_upsampleKernel.CeilDispatch(cmd, drsSize);

				if (hasRayMarchFallback)
				{
					// Released here because upsampling is its last reader; the fallback only
					// exists when factor > 1, so this branch always runs when it does.
					RenderTextureAllocator.ReleaseTemporaryRT(cmd, Identifier, Uniforms.FallbackHintRTProperty);
				}

				// Releases the denoised or traced input, whichever stage ran last.
				RenderTextureAllocator.ReleaseTemporaryRT(cmd, Identifier, resultTextureProperty);
				resultTextureProperty = Uniforms.UpsampleOutputTextureProperty;

				cmd.EndSample("Upsample");
			}

			DrasarioSRPProfileMarker.End(ref _marker, cmd);

			if (_transparentPass)
			{
				// Make sure to only enable reflections if valid
				if (reflectionsResolved)
				{
					moduleParams.EnableKeyword(Globals.Keywords.ReflectionsTransparentEnabled, cmd);
					// Transparent reflections also publish the transparent normal texture as their
					// validity source.
					cmd.SetGlobalTexture(Globals.Uniforms.GlobalReflectionsTransparentValidityProperty, transparentNormalRT.RenderTargetID);
				}
			}
			else
			{
				// Make sure to only enable reflections if valid
				if (reflectionsResolved)
					moduleParams.EnableKeyword(Globals.Keywords.ReflectionsEnabled, cmd);
			}

			// The descriptor at this point is the one from the last stage that allocated a
			// texture, so it matches resultTextureProperty.
			RenderTextureData cheapReflectionsRT = new RenderTextureData(resultTextureProperty, descriptor);

			// The global texture is bound even when the keyword stayed off.
			cmd.SetGlobalTexture(Globals.Uniforms.GlobalReflectionsProperty, resultTextureProperty);

			outputs[0] = IGraphicsModule.CreateData(in moduleParams, cheapReflectionsRT);

			return true;
		}

		protected override bool ByPassInternal(ref ScriptableRenderContext context, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
		{
			// Downstream modules receive an invalid texture and so see no reflections.
			outputs[0] = IGraphicsModule.CreateData(in moduleParams, RenderTextureData.Invalid);
			return true;
		}

		protected override void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
		{
			// This order defines the indices read in ExecuteInternal: 0 color, 1 exposure, 2
			// motion, 3 normal, 4 material, 5 diffuse, 6 specular, 7 reprojection validity, 8
			// depth, 9 transparent normals, 10 command buffer.
			graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true); // color
			graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.GraphicsBuffer, true); // history exposure
			graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false); // motion length
			graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false); // normal
			graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false); // material
			graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false); // diffuse
			graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false); // specular
			graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true); // reprojection validity RT (optional)
			graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true); // TransparentDepthTexture
			graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true); // TransparentNormalRT
			graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true); // command buffer
		}

		protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
		{
			// The single output is read as outputs[0] on every path.
			graphicsDataTypes[count++] = GraphicsDataType.RenderTexture; // reflections resolved
		}
	}
}

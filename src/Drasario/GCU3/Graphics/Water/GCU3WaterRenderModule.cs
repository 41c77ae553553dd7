/*
 * Renders water surfaces and tagged custom meshes into a copy of the input color buffer, as one
 * stage of the graphics pipeline. CreateInternal builds the material, profiler marker, shader
 * keywords and patch mesh, and subscribes to quality changes, which rebuild the mesh.
 * ExecuteInternal reads color, depth, an optional water culling result, an optional normal texture
 * and a command buffer. It copies color and depth into temporaries, draws the tagged meshes, then
 * calls DrawWater for infinite and rect zones. DrawWater can first render a caustics texture
 * through a top-down orthographic projector built by GetCausticsMatrices. Keywords and samples
 * opened on the command buffer are closed again before Execute returns.
 */
using Drasario.Common;
using Drasario.Graphics;
using Drasario.Graphics.Quality;
using Drasario.Graphics.Shadow;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using static Unity.Mathematics.math;

namespace Drasario.GCU3.Graphics.Water
{
    using GraphicsFormat = UnityEngine.Experimental.Rendering.GraphicsFormat;
	/// <summary>
	/// The 5 and 1 given to the base constructor match the five input descriptions and one output
	/// type declared in GetInputTypesInternal and GetOutputTypesInternal.
	/// </summary>
	public class GCU3WaterRenderModule : IGraphicsModule {
		/// <summary>
		/// Also used as the owner key when temporary render textures are allocated and released, so
		/// every allocation under this key must be paired with a release.
		/// </summary>
		public static readonly string Identifier = "GCU3/Water/Render";

		public static readonly string DefaultShaderName = "Drasario/GCU3/3D/Water";

		private const int FRUSTUM_PLANES_COUNT = 6;

		/// <summary>
		/// Turned into the ShaderTagId that selects which renderers the "Draw Custom Meshes"
		/// renderer list draws.
		/// </summary>
		[SerializeField]
		private string _shaderTag;
		/// <summary>
		/// Looked up by name on the material in CreateInternal; its index drives the main water
		/// draw in DrawWater.
		/// </summary>
		[SerializeField]
		private string _shaderPass;
		
		[SerializeField]
		private Shader _shader;
		/// <summary>
		/// When set, a global keyword is enabled for the whole Execute call and disabled on each
		/// return path that reaches it.
		/// </summary>
		[SerializeField]
		private bool _useUnjitteredProjection;
		/// <summary>
		/// When set, color validation, the output texture, the color copy and caustics are skipped,
		/// and the module outputs an invalid texture.
		/// </summary>
		[SerializeField]
		private bool _renderMeshesOnly;

		
		private DrasarioSRPProfileMarker _marker;
		
		private ShaderTagId _shaderTagId;
		
		private Mesh _patchMesh;
		private Material _material;
		
		/// <summary>
		/// Stays -1 until CreateInternal finds the pass; DrawWater skips the main draw while it is
		/// -1.
		/// </summary>
		private int _shaderPassIndex = -1;

		// Keywords that are managed per pass
		private LocalKeywords _localKeywords;
		
		// Graphics scriptable quality
		private GCU3WaterQuality _quality;
		/// <summary>
		/// Cast to int for RendererListDesc, so the all-bits default becomes -1, which keeps every
		/// layer.
		/// </summary>
		[SerializeField]
		private uint _layerMask = 0xFFFFFFFF;

		#region GraphicsModule interface

		private GCU3WaterRenderModule() : base(5, 1) { }

		/// <summary>
		/// Reports creation only once the mesh, material, shader and a valid profiler marker all
		/// exist.
		/// </summary>
		public override bool IsCreated() {
			if (_patchMesh == null || _material == null || _shader == null || _material == null || !DrasarioSRPProfileMarker.IsValid(_marker)) return false;

			return true;
		}

		/// <summary>
		/// The material must exist before OnQualityChanged runs, because that handler writes
		/// _ZWrite on it. Returns false when no shader is assigned or the named pass is absent.
		/// </summary>
		protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool) {
			if (_shader == null) return false;

			_material = new Material(_shader);
			DrasarioSRPProfileMarker.Create(ref _marker, GCU3WaterDebugger.MarkerName);
			GraphicsQuality.qualityChangedEventHandlers += OnQualityChanged;
			// Called once by hand so the patch mesh and _ZWrite value exist before the first
			// quality change event.
			OnQualityChanged();
			
			_shaderTagId = new ShaderTagId(_shaderTag);
			
			_shaderPassIndex = _material.FindPass(_shaderPass);
			if (_shaderPassIndex == -1) {
				IDrasarioLogger.LogError<GraphicsLogTag.FramegraphTag>("On " + nameof(GCU3WaterRenderModule) + " " + _shader.name + " can't find pass " + _shaderPass);
				return false;
			}

			_localKeywords = new LocalKeywords() {
				drasarioWaterInstance                    = new LocalKeyword(_material.shader, KeywordNames.DrasarioWaterInstanceKeywordName),
				drasarioWaterDrawCausticsEnabled         = new LocalKeyword(_material.shader, KeywordNames.DrasarioWaterCausticsEnabledKeywordName),
				drasarioWaterCausticsNormalFilterEnabled = new LocalKeyword(_material.shader, KeywordNames.DrasarioWaterCausticsNormalFilterEnabledKeywordName),
			};
			
			return true;
		}
		
		/// <summary>
		/// Rebuilds the patch mesh at the current PatchResolution, destroying any previous mesh
		/// first so one mesh is held at a time. Depth writing is turned on only when displacement
		/// is used.
		/// </summary>
		private void OnQualityChanged() {
			_quality = GraphicsQuality.GetQuality<GCU3WaterQuality>(null, true);
			
			if (_patchMesh != null) {
				DestroyImmediate(_patchMesh);
				_patchMesh = null;
			}
			
			_patchMesh = GraphicsHelper.BuildQuadMesh(_quality.PatchResolution);

			_material.SetFloat("_ZWrite", _quality.UseDisplacement ? 1 : 0);
		}

		/// <summary>
		/// Unsubscribes from quality changes before the mesh and material go away, so a later event
		/// cannot rebuild a mesh on a destroyed material.
		/// </summary>
		protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool) {
		
			_shaderTagId = default;
			
			GraphicsQuality.qualityChangedEventHandlers -= OnQualityChanged;
			
			DrasarioSRPProfileMarker.Destroy(ref _marker);
		
			_quality = null;
			
			if (_patchMesh != null) {
				DestroyImmediate(_patchMesh);
				_patchMesh = null;
			}
			
			GraphicsHelper.DisposeMaterial(ref _material);
		}

		/// <summary>
		/// Forwards the color input unchanged as the single output.
		/// </summary>
		protected override bool ByPassInternal(
			ref ScriptableRenderContext context,
			in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams,
			GraphicsData[] inputs,
			ref GraphicsData[] outputs
		) {
			outputs[0] = GraphicsData.Preserve(ref inputs[0]);

			return true;
		}

		/// <summary>
		/// Inputs by index: 0 color, 1 depth, 2 water culling result, 3 normal texture, 4 command
		/// buffer. Returns false when required buffers are invalid or mismatched, and otherwise
		/// writes outputs[0].
		/// </summary>
		protected override bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs) {
			RenderTextureData colorBuffer = GetData<RenderTextureData>(moduleParams, inputs[0]);
			RenderTextureData depthBuffer = GetData<RenderTextureData>(moduleParams, inputs[1]);

			// Depth is required in every mode; color is only checked when it is actually used.
			if (!depthBuffer.IsValid)
				return false;

			if (!_renderMeshesOnly) {
				// Color and depth are bound together as one render target below, so their sizes
				// must match.
				if (!colorBuffer.IsValid || colorBuffer.Descriptor.width != depthBuffer.Descriptor.width || colorBuffer.Descriptor.height != depthBuffer.Descriptor.height)
					return false;
			}
			
			WaterCullingResult cullResult = null;
			if (inputs[2].valid) {
				cullResult = GetManagedData<WaterCullingResult>(moduleParams, inputs[2]);
			}

			RenderTextureData normalData = RenderTextureData.Invalid;
			if (inputs[3].valid) {
				normalData = GetData<RenderTextureData>(moduleParams, inputs[3]);
			}
			
			CommandBufferData commandBufferData = GetCommandBuffer(moduleParams, inputs[4]);
			
			CommandBuffer cmdBuffer = CommandBufferDataPool.GetCommandBuffer(commandBufferDataPool, commandBufferData);
			if (cmdBuffer == null) {
				return false;
			}

			RenderQueueRange queueRange = RenderQueueRange.all;

			// With no culling result the input passes straight through. This happens before any
			// temporary texture, marker or keyword is set, so nothing needs undoing.
			if (cullResult == null) {
				ByPassInternal(ref context, in commandBufferDataPool, ref moduleParams, inputs, ref outputs);
				return true;
			}

			// Transparent-style ordering: render queue first, then back to front, so blended
			// custom meshes composite in the correct order.
			var desc = new UnityEngine.Rendering.RendererUtils.RendererListDesc(_shaderTagId, cullingParams.srpCullingResults, moduleParams.camera) {
				renderQueueRange         = queueRange,
				layerMask                = (int)_layerMask,
				excludeObjectMotionVectors = false,
				sortingCriteria          = SortingCriteria.RenderQueue | SortingCriteria.BackToFront | SortingCriteria.OptimizeStateChanges,
				rendererConfiguration    = PerObjectData.None
			};
			
			// The dynamic-resolution size only feeds the texel size uniform; the textures keep
			// their own descriptors.
			Vector2Int drsSize = DynamicResolutionScaler.GetDRSSize(depthBuffer.Descriptor.width, depthBuffer.Descriptor.height, depthBuffer.Descriptor.useDynamicScale);
			int width = drsSize.x;
			int height = drsSize.y;
		
			RenderTextureDescriptor outputDesc = colorBuffer.Descriptor;
			if (!_renderMeshesOnly) {
				// The output texture uses the color descriptor so the input color can be copied
				// into it one to one.
				RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier, Uniforms.OutputTexProperty, outputDesc, false, FilterMode.Trilinear);
			}
			
			RenderTextureDescriptor depthDesc = depthBuffer.Descriptor;
			// Water renders against a copy of depth, so the input depth buffer is left as it was
			// while shaders still sample it through _SourceDepth.
			bool useTmpDepth = true;
			if (useTmpDepth) {
				RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier, Uniforms.TmpWaterDepthTexProperty, depthDesc, false, FilterMode.Trilinear);
			}
				
			UnityEngine.Camera camera = moduleParams.camera;

			DrasarioSRPProfileMarker.Begin(ref _marker, cmdBuffer);

			if (_useUnjitteredProjection)
				cmdBuffer.EnableKeyword(GlobalKeywords.UseUnjitteredProjection);
			
			if (!_renderMeshesOnly) {
				cmdBuffer.BeginSample("Copy Input Color");
				if (useTmpDepth) {
					// Clears both targets, then overwrites depth and color with copies of the
					// inputs; the clears only matter where a copy does not cover them.
					cmdBuffer.SetRenderTarget(Uniforms.OutputTexProperty, Uniforms.TmpWaterDepthTexProperty);
					cmdBuffer.ClearRenderTarget(true, true, Color.clear);
					cmdBuffer.CopyTexture(depthBuffer.RenderTargetID, Uniforms.TmpWaterDepthTexProperty);
				} else {
					cmdBuffer.SetRenderTarget(Uniforms.OutputTexProperty, depthBuffer.RenderTargetID);
					cmdBuffer.ClearRenderTarget(false, true, Color.clear);
				}
				cmdBuffer.CopyTexture(colorBuffer.RenderTargetID, Uniforms.OutputTexProperty);
				cmdBuffer.EndSample("Copy Input Color");
			
			}


			cmdBuffer.BeginSample("Additionnal Lighting Data");

			// With these constants the vector is (0.6, 0.06, 0.8, 0.53): the last two components
			// are lerp(0.5, 1, x) of the first two.
			const float rayleighSunIntensity = 0.6f;
			const float mieSunIntensity = 0.06f;
			float4 terrainScatteringLambertLighting = new(rayleighSunIntensity, mieSunIntensity, lerp(0.5f, 1.0f, rayleighSunIntensity), lerp(0.5f, 1.0f, mieSunIntensity));
			cmdBuffer.SetGlobalVector(Uniforms.ScatteringLambertLightingProperty, terrainScatteringLambertLighting);

			if (!_renderMeshesOnly) {
				cmdBuffer.SetGlobalTexture(Uniforms.SourceColorProperty, colorBuffer.NameID);
			}
			// Shaders read the original input depth here, while writes go to the temporary depth
			// bound below.
			cmdBuffer.SetGlobalTexture(Uniforms.SourceDepthProperty, depthBuffer.RenderTargetID);
		
			
			// The normal filter keyword is enabled only when a normal texture is supplied; it is
			// disabled again after both water draws.
			if (inputs[3].valid) {
				cmdBuffer.EnableKeyword(_material, ref _localKeywords.drasarioWaterCausticsNormalFilterEnabled);
				cmdBuffer.SetGlobalTexture(Uniforms.SourceNormalProperty, normalData.NameID);
			}

			// Texel size is computed from the dynamic-resolution size, not the full descriptor
			// size.
			cmdBuffer.SetGlobalVector(Uniforms.TexelSizeProperty, TextureHelper.GetTextureTexelSize(width, height));

			cmdBuffer.EndSample("Additionnal Lighting Data");
			
			cmdBuffer.BeginSample("Draw Custom Meshes");
			// Tagged custom meshes are drawn whether or not any water zone exists.
			var rendererList = context.CreateRendererList(desc);
			cmdBuffer.DrawRendererList(rendererList);
			cmdBuffer.EndSample("Draw Custom Meshes");

			// Early exit when no rect or infinite zones are registered. It releases the temporary
			// depth, publishes the output and closes the marker and keyword exactly as the main
			// path does.
			if ((GCU3WaterZone.InstancesRect == null || GCU3WaterZone.InstancesRect.Count <= 0)
				&& (GCU3WaterZone.InstancesInfinite == null || GCU3WaterZone.InstancesInfinite.Count <= 0)) {
				if (useTmpDepth) {
					RenderTextureAllocator.ReleaseTemporaryRT(cmdBuffer, Identifier, Uniforms.TmpWaterDepthTexProperty);
				}
				
				if (_renderMeshesOnly) {
					outputs[0] = CreateData(moduleParams, RenderTextureData.Invalid);
				}
				else {
					RenderTextureData denoiseData = new RenderTextureData(Uniforms.OutputTexProperty, outputDesc, false);
					outputs[0] = CreateData(moduleParams, denoiseData, commandBufferData);
				}
				
				DrasarioSRPProfileMarker.End(ref _marker, cmdBuffer);
				
				if (_useUnjitteredProjection)
					cmdBuffer.DisableKeyword(GlobalKeywords.UseUnjitteredProjection);
				
				return true;
			}

			// The instance keyword stays on for both zone types; the infinite keyword is turned
			// off between the infinite and rect draws.
			cmdBuffer.EnableKeyword(_material, ref _localKeywords.drasarioWaterInstance);
			cmdBuffer.EnableKeyword(GlobalKeywords.DrasarioWaterInfinite);
			cmdBuffer.SetKeyword(GlobalKeywords.DrasarioWaterUseDisplacement, _quality.UseDisplacement);

			// Patches are square grids: a PatchResolution of 16 gives 17 vertices per side and 17
			// * 17 = 289 per patch.
			cmdBuffer.SetGlobalInt(Uniforms.VertsPerPatchProperty, (_quality.PatchResolution + 1) * (_quality.PatchResolution + 1));
			cmdBuffer.SetGlobalInt(Uniforms.VertsPerPatchSideProperty, _quality.PatchResolution + 1);
			cmdBuffer.SetGlobalInt(Uniforms.MinLODToFadeUnderTerrain, _quality.MinLODToFadeUnderTerrain);
			cmdBuffer.SetGlobalFloat(Uniforms.WaveDetailsBias, _quality.WaveDetailsBias);

			// The water draws use the temporary depth as their depth target.
			RenderTargetIdentifier depthRTID = useTmpDepth ? Uniforms.TmpWaterDepthTexProperty : depthBuffer.RenderTargetID;
			
			// Taken by reference so the culling data struct and its per-type outputs are not
			// copied.
			ref var cullRes = ref cullResult.data;
			
			if (cullRes.infinite.waterZoneCount > 0) {
				DrawWater(cmdBuffer, camera, cullingParams.shadowedLights, depthRTID, ref cullRes.infinite, cullRes.waterMaterialBuffer, cullRes.waveBuffer, _quality.FoamTexture, _quality.InfiniteCausticsFarDistance, _quality.CausticsResolution, _quality.CausticsEnabled, _quality.InfiniteFarDistance, Type.Infinite);
			}
			
			cmdBuffer.DisableKeyword(GlobalKeywords.DrasarioWaterInfinite);

			if (cullRes.rect.waterZoneCount > 0) {
				// Rect zones reuse the caustics resolution and the infinite far distance, but use
				// their own caustics far distance.
				DrawWater(cmdBuffer, camera, cullingParams.shadowedLights, depthRTID, ref cullRes.rect, cullRes.waterMaterialBuffer, cullRes.waveBuffer, _quality.FoamTexture, _quality.RectCausticsFarDistance, _quality.CausticsResolution, _quality.CausticsEnabled, _quality.InfiniteFarDistance, Type.Rect);
			}
			
			if (inputs[3].valid) {
				cmdBuffer.DisableKeyword(_material, ref _localKeywords.drasarioWaterCausticsNormalFilterEnabled);
			}
			
			cmdBuffer.DisableKeyword(_material, ref _localKeywords.drasarioWaterInstance);
				
			if (useTmpDepth) {
				RenderTextureAllocator.ReleaseTemporaryRT(cmdBuffer, Identifier, Uniforms.TmpWaterDepthTexProperty);
			}
			
			if (_useUnjitteredProjection)
				cmdBuffer.DisableKeyword(GlobalKeywords.UseUnjitteredProjection);
			
			DrasarioSRPProfileMarker.End(ref _marker, cmdBuffer);
			
			if (_renderMeshesOnly) {
				outputs[0] = CreateData(moduleParams, RenderTextureData.Invalid);
			}
			else {
				RenderTextureData denoiseData = new RenderTextureData(Uniforms.OutputTexProperty, outputDesc, false);
				outputs[0] = CreateData(moduleParams, denoiseData, commandBufferData);
			}
				
			
			return true;
		}

		/// <summary>
		/// The order here fixes the input indices read in ExecuteInternal; index 2 carries managed
		/// data, the culling result.
		/// </summary>
		protected override void GetInputTypesInternal(
			ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count
		) {
			graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true);
			graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
			graphicsDataDescriptions[count++] = new GraphicsDataDescription(true);
			graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true);
			graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
		}

		protected override void GetOutputTypesInternal(
			ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count
		) {
			graphicsDataTypes[count++] = GraphicsDataType.RenderTexture;
		}

		#endregion

		#region Drawing

		/// <summary>
		/// Caustics projector basis in world space: X stays X, Y maps to world Z and Z points down
		/// (world -Y).
		/// </summary>
		private static readonly float3 CausticAxisX = new(1, 0, 0);
		private static readonly float3 CausticAxisY = new(0, 0, 1);
		private static readonly float3 CausticAxisZ = new(0, -1, 0);

		/// <summary>
		/// The Caustics value is cast to pass index 1 in DrawWater, so the water shader must keep
		/// its caustics pass at that index.
		/// </summary>
		private enum ShaderPass {
			Lighting,
			Caustics,
		}

		private enum Type {
			Infinite,
			Rect,
		}
		
		/// <summary>
		/// Binds the culling buffers, optionally renders caustics, then draws all culled patches
		/// with one indirect instanced draw. The indirect arguments come from the culling result
		/// for the given zone type.
		/// </summary>
		private void DrawWater(
			CommandBuffer cmdBuffer, UnityEngine.Camera camera, ShadowedLights shadowedLights, RenderTargetIdentifier depthRTID,
			ref WaterCullingResult.WaterCullingOutput cullResult,
			GraphicsBuffer waterMaterialBuffer, GraphicsBuffer waveBuffer,
			Texture foamTexture, float causticsFarDistance, CausticsResolution causticsResolution, bool causticsEnabled, float infiniteFarDistance,
			Type type
		) {
			cmdBuffer.BeginSample("Water Tiled Rendering");

			cmdBuffer.BeginSample("Draw Water");

			cmdBuffer.SetGlobalBuffer(Uniforms.TileDataBufferProperty, cullResult.tileDataBuffer);
			cmdBuffer.SetGlobalBuffer(Uniforms.WaterZoneDataBufferProperty, cullResult.waterZoneBuffer);
			cmdBuffer.SetGlobalBuffer(Uniforms.WaterMaterialBufferProperty, waterMaterialBuffer);
			cmdBuffer.SetGlobalBuffer(Uniforms.WaveDataBufferProperty, waveBuffer);
			
			
			cmdBuffer.SetGlobalFloat(Uniforms.FarPlaneDistanceProperty, camera.farClipPlane);

			// Must run before GetConsumerBuffer is read by either indirect draw below.
			AsyncIndirectBuffer.PrepareForDraw(cullResult.indirectArgsBuffer, cmdBuffer);

			
			// Caustics need the option, a main directional light and an output texture; the same
			// condition gates the release further down.
			if (causticsEnabled && shadowedLights.HasMainDirectionalLight && !_renderMeshesOnly) {
				ref var dl = ref GraphicsObjectManager<LightsManager, LightData, DrasarioLight>.Get(shadowedLights.MainDirectionalLightHandle);
				
				GetCausticsMatrices(camera, causticsFarDistance, (float)causticsResolution, (Matrix4x4)dl.localToWorldMatrix,
					out Matrix4x4 view,
					out Matrix4x4 projection,
					out var causticsCamPos
				);
		
				// Single-channel half-float square texture whose side in pixels is the
				// CausticsResolution value.
				var desc = new RenderTextureDescriptor((int) causticsResolution, (int) causticsResolution, GraphicsFormat.R16_SFloat, GraphicsFormat.None);
				var rt = new RenderTargetIdentifier(Uniforms.CausticTextureProperty);
				cmdBuffer.BeginSample("Draw Caustic");
				// Prepare caustic 
				{
					RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier, Uniforms.CausticTextureProperty, desc, false, FilterMode.Trilinear);
				}

				// Draw caustic
				{
					cmdBuffer.SetRenderTarget(rt);
					cmdBuffer.ClearRenderTarget(false, true, Color.clear);
					// Replaces the camera matrices with the projector's for the caustic draw; the
					// camera matrices are restored further down before the main water draw.
					cmdBuffer.SetViewProjectionMatrices(view, projection);
					float4 col2 = dl.localToWorldMatrix.c2;
					// Angle of the light's forward axis in its XY plane, clamped to [-0.7π,
					// -0.3π], about -126° to -54°. For example, a forward of (0, -1) gives -π/2
					// and is kept, while (1, 0) gives 0 and is clamped to -0.3π. The resulting
					// direction is (cos, sin, 0, 0).
					float sunAngle = Mathf.Atan2(col2.y, col2.x);
					float eliminationMargin = 0.3f * Mathf.PI;
					if (sunAngle > -eliminationMargin)
					{
						sunAngle = -eliminationMargin;
					}
					else if (sunAngle < (-Mathf.PI + eliminationMargin))
					{
						sunAngle = (-Mathf.PI + eliminationMargin);
					}
					col2 = new float4(cos(sunAngle), sin(sunAngle), 0, 0);
					cmdBuffer.SetGlobalVector(Uniforms.CausticsIncidentDirectionProperty, col2);
					
					// Draws the same culled patches with the caustics pass into the caustic
					// texture.
					cmdBuffer.DrawMeshInstancedIndirect(_patchMesh, 0, _material, (int)ShaderPass.Caustics,  AsyncIndirectBuffer.GetConsumerBuffer(cullResult.indirectArgsBuffer), 0);
				}
				Matrix4x4 causticsVPMatrix = new Matrix4x4();
				// Combines the projector's projection and view over the full unit viewport into
				// the matrix the water pass uses to sample the caustic texture.
				ShadowUtility.GetShadowMatrix(projection, view, new Rect(0.0f, 0.0f, 1.0f, 1.0f), out causticsVPMatrix);
				// The caustic draw changed the render target, so the output color and water depth
				// must be bound again.
				cmdBuffer.SetRenderTarget(Uniforms.OutputTexProperty, depthRTID);
				cmdBuffer.EnableKeyword(_material, ref _localKeywords.drasarioWaterDrawCausticsEnabled);
				
				cmdBuffer.SetGlobalTexture(Uniforms.CausticTextureProperty, rt);
				cmdBuffer.SetGlobalFloat(Uniforms.CausticFarDistanceProperty, causticsFarDistance);
				cmdBuffer.SetGlobalMatrix(Uniforms.CausticsVPMatrixProperty, causticsVPMatrix);
				
				cmdBuffer.SetViewProjectionMatrices(camera.worldToCameraMatrix, camera.projectionMatrix);
				cmdBuffer.SetGlobalVector(Uniforms.CausticsCameraPosProperty, causticsCamPos);
				
				cmdBuffer.EndSample("Draw Caustic");
			}

			if (foamTexture != null)
				cmdBuffer.SetGlobalTexture(Uniforms.FoamTextureProperty, foamTexture);
			
			// Foam fades out at three quarters of the infinite far distance; for example, 4000
			// gives 3000.
			float waterFarPlaneDistance = infiniteFarDistance * 0.75f;
			cmdBuffer.SetGlobalFloat(Uniforms.FarFoamFadeProperty, waterFarPlaneDistance);
			
			// draw water
			if (_shaderPassIndex != -1)
				cmdBuffer.DrawMeshInstancedIndirect(_patchMesh, 0, _material, _shaderPassIndex, AsyncIndirectBuffer.GetConsumerBuffer(cullResult.indirectArgsBuffer), 0);
			
			if (causticsEnabled && shadowedLights.HasMainDirectionalLight && !_renderMeshesOnly) {
				RenderTextureAllocator.ReleaseTemporaryRT(cmdBuffer, Identifier, Uniforms.CausticTextureProperty);
				
				cmdBuffer.DisableKeyword(_material, ref _localKeywords.drasarioWaterDrawCausticsEnabled);
			}
			cmdBuffer.EndSample("Draw Water");


			cmdBuffer.EndSample("Water Tiled Rendering");
		}

		private static float CausticsProjectionPlaneOffsetFactor = 0.1f;
	
		/// <summary>
		/// Fits an orthographic top-down projector around the bounding sphere of the camera frustum
		/// slice between near and min(far, causticsFarDistance). It outputs the view matrix,
		/// projection matrix and projector position.
		/// </summary>
		private static void GetCausticsMatrices(
			UnityEngine.Camera camera, float causticsFarDistance,
			float causticsResolution, in Matrix4x4 lightLocalToWorld,
			out Matrix4x4 view, out Matrix4x4 projection, out float4 causticsCamPos) {

			// For example, a camera far of 1000 and a caustics distance of 100 give a far of 100.
			float far = math.min(camera.farClipPlane, causticsFarDistance);

            float4x4 invProj = math.inverse(camera.projectionMatrix);
            float splitNear = camera.nearClipPlane;
            float splitFar = far;
            // Fraction of the frustum depth to keep: near 0.3, far 1000 and splitFar 100 give (100
            // - 0.3) / 999.7 ≈ 0.0997.
            float splitNearRatio = (splitFar - splitNear) / (camera.farClipPlane - camera.nearClipPlane);
            
            var frLocal = GraphicsFrustum.CreateCorners(invProj);
            var cornersSplit = GraphicsFrustum.Split(ref frLocal, 0, splitNearRatio);
            float4 boundingSphere = GraphicsFrustum.ComputeSphere(ref cornersSplit);
			// Frustum corners are in camera space, so the sphere center is moved to world space;
			// the radius in w is unchanged.
			boundingSphere.xyz = math.mul((float4x4)camera.cameraToWorldMatrix, new float4(boundingSphere.xyz, 1)).xyz;
			
			// The projector sits 1.2 radii away, or 1.2 times the near plane when that is larger.
			float projectorRange = math.max(boundingSphere.w, camera.nearClipPlane) * 1.2f;
        
	        // Subtracting the downward axis places the projector above the sphere center by
	        // projectorRange.
	        var lightPosition = boundingSphere.xyz - CausticAxisZ * projectorRange;

	        float4x4 cookieToWorld = new float4x4(
		        new float4(CausticAxisX, 0),
		        new float4(CausticAxisY, 0),
		        new float4(CausticAxisZ, 0),
		        new float4(lightPosition, 1)
	        );

	        // The bounds form a cube of side twice the radius, so the orthographic half width and
	        // half height both equal the radius.
	        var bounds = new Bounds(new Vector3(0,0,projectorRange), new Vector3(boundingSphere.w*2, boundingSphere.w*2,boundingSphere.w*2));
		
		var bSize = bounds.max - bounds.min;
		var orthoHalfWidth = bSize.x * 0.5f;
		var orthoHalfHeight = bSize.y * 0.5f;
		
		// With radius 50 and near 0.3, the near plane is 50 * 0.1 - 3 = 2 and the far plane is 50
		// * 2.3 = 115. That range contains the sphere center at depth 60.
		float offsetCoef = bSize.z * 0.5f * CausticsProjectionPlaneOffsetFactor;
		float farClipCoef = bSize.z * 0.5f * (2f + 3f * CausticsProjectionPlaneOffsetFactor ); 
		
		// define V and P matrices
		offsetCoef -= camera.nearClipPlane*10;
		causticsCamPos = new float4(lightPosition.x, lightPosition.y, lightPosition.z, 1);
		// Unity view space looks down -Z, so pointing the Z column up makes the inverted matrix
		// look straight down.
		cookieToWorld.c2.xyz = -CausticAxisZ; // Needed for the view matrix to match the camera view
		view = math.inverse(cookieToWorld);
		projection = Unity.Mathematics.float4x4.OrthoOffCenter(-orthoHalfWidth, orthoHalfWidth, -orthoHalfHeight, orthoHalfHeight, offsetCoef, farClipCoef);
		
	}
	#endregion

		/// <summary>
		/// Shader property IDs resolved once and shared by all instances.
		/// </summary>
		private static class Uniforms {
			public static readonly int TmpWaterDepthTexProperty = Shader.PropertyToID("_TmpWaterDepthTexProperty");
			public static readonly int OutputTexProperty = Shader.PropertyToID("_WaterOutputRT");
			public static readonly int SourceColorProperty = Shader.PropertyToID("_SourceColor");
			public static readonly int SourceDepthProperty = Shader.PropertyToID("_SourceDepth");
			public static readonly int SourceNormalProperty = Shader.PropertyToID("_SourceNormal");
			public static readonly int TexelSizeProperty = Shader.PropertyToID("_TexelSize");
			public static readonly int TileDataBufferProperty = Shader.PropertyToID("_TileDataBuffer");
			public static readonly int WaterZoneDataBufferProperty = Shader.PropertyToID("_WaterZoneDataBuffer");
			public static readonly int WaterMaterialBufferProperty = Shader.PropertyToID("_WaterMaterialBuffer");
			public static readonly int WaveDataBufferProperty = Shader.PropertyToID("_WaveDataBuffer");
			public static readonly int VertsPerPatchSideProperty = Shader.PropertyToID("_VertsPerPatchSide");
			public static readonly int VertsPerPatchProperty = Shader.PropertyToID("_VertsPerPatch");
			public static readonly int ScatteringLambertLightingProperty = Shader.PropertyToID("_ScatteringLambertLighting");
			public static readonly int FarPlaneDistanceProperty = Shader.PropertyToID("_FarPlaneDistance");
			public static readonly int CausticTextureProperty = Shader.PropertyToID("_CausticTexture");
			public static readonly int CausticFarDistanceProperty = Shader.PropertyToID("_CausticFarDistance");
			public static readonly int CausticsCameraPosProperty = Shader.PropertyToID("_CausticCameraPos");
			public static readonly int CausticsVPMatrixProperty = Shader.PropertyToID("_CausticsVPMatrix");
			public static readonly int CausticsIncidentDirectionProperty = Shader.PropertyToID("_CausticsIncidentDirection");
			public static readonly int FoamTextureProperty = Shader.PropertyToID("_FoamTexture");
			public static readonly int FarFoamFadeProperty = Shader.PropertyToID("_FarFoamFade");
			public static readonly int MinLODToFadeUnderTerrain = Shader.PropertyToID("_MinLODToFadeUnderTerrain");
			public static readonly int WaveDetailsBias = Shader.PropertyToID("_WaveDetailsBias");
		}

		/// <summary>
		/// Names used to build the per-material LocalKeywords in CreateInternal.
		/// </summary>
		private static class KeywordNames {
			public static readonly string DrasarioWaterInstanceKeywordName = "DRASARIO_WATER_INSTANCE";
			public static readonly string DrasarioWaterCausticsEnabledKeywordName = "DRASARIO_WATER_CAUSTICS_ENABLED";
			public static readonly string DrasarioWaterCausticsNormalFilterEnabledKeywordName = "DRASARIO_WATER_CAUSTICS_NORMAL_FILTER_ENABLED";
		}

		/// <summary>
		/// Global keywords toggled on the command buffer, which affect every shader drawn while
		/// they are set.
		/// </summary>
		private static class GlobalKeywords {
			public static readonly GlobalKeyword UseUnjitteredProjection = GlobalKeyword.Create("DRASARIO_WATER_USE_UNJITTERED_PROJECTION");
			public static readonly GlobalKeyword DrasarioWaterInfinite = GlobalKeyword.Create("DRASARIO_WATER_INFINITE");
			public static readonly GlobalKeyword DrasarioWaterUseDisplacement = GlobalKeyword.Create("DRASARIO_WATER_USE_DISPLACEMENT");
		}

		/// <summary>
		/// Held per instance and passed by reference to the material keyword calls on the command
		/// buffer.
		/// </summary>
		private struct LocalKeywords {
			public LocalKeyword drasarioWaterInstance;
			public LocalKeyword drasarioWaterDrawCausticsEnabled;
			public LocalKeyword drasarioWaterCausticsNormalFilterEnabled;
			public LocalKeyword drasarioWaterUseDisplacement;
		}
	}
}

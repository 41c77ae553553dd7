using System;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics.Atmosphere
{
	[Serializable]
	public class CloudsRenderer
	{
		private static readonly string Identifier = nameof(CloudsRenderer);

		private static class Uniforms
		{
			public static readonly int Parameters = Shader.PropertyToID("drasario_CloudsParameters");
			public static readonly int DrasarioCloudsLUT = Shader.PropertyToID("drasario_CloudsLUT");
			public static readonly int DrasarioCloudsWeatherMap = Shader.PropertyToID("drasario_CloudsWeatherMap");
			public static readonly int DrasarioCloudsDensityTex = Shader.PropertyToID("drasario_CloudsDensityTex");
			public static readonly int DrasarioCloudsDetailsTex = Shader.PropertyToID("drasario_CloudsDetailsTex");
			public static readonly int DrasarioCloudsDisplacementTex = Shader.PropertyToID("drasario_CloudsDisplacementTex");
			public static readonly int DrasarioCloudsTex = Shader.PropertyToID("drasario_CloudsTex");
			public static readonly int DrasarioCloudsEnabled = Shader.PropertyToID("drasario_CloudsEnabled");
			
			public static readonly int OutputRT = Shader.PropertyToID("_OutputRT");
			public static readonly int OutputSize = Shader.PropertyToID("_OutputSize");
			public static readonly int DepthRT = Shader.PropertyToID("_DepthRT");
			public static readonly int HiZRT = Shader.PropertyToID("_HiZRT");
			public static readonly int PreviousFrameHizRT = Shader.PropertyToID("_PreviousFrameHiZRT");
			
			public static readonly int Downsample = Shader.PropertyToID("_Downsample");
			public static readonly int TemporaryTex = Shader.PropertyToID("_TemporaryTex");
			
			public static readonly int InputRT = Shader.PropertyToID("_InputRT");
			public static readonly int TemporalRT = Shader.PropertyToID("_CloudsTemporalTex");
			public static readonly int HistoryTex = Shader.PropertyToID("_CloudsHistoryTex");
			public static readonly int MotionTex = Shader.PropertyToID("_MotionRT");
			public static readonly int TemporalSpeed = Shader.PropertyToID("_TemporalSpeed");
			public static readonly int TemporalNoise = Shader.PropertyToID("_TemporalNoise");
			
			public static readonly int ReconstructionRT = Shader.PropertyToID("_CloudsReconstructionTemporalTex");
			public static readonly int ReconstructionHistoryTex = Shader.PropertyToID("_CloudsReconstructionHistoryTex");

			public static readonly int DrasarioCloudsShadowsTex = Shader.PropertyToID("drasario_CloudsShadowsTex");
			public static readonly int DrasarioCloudsShadowsTexTexelSize = Shader.PropertyToID("drasario_CloudsShadowsTex_TexelSize");
			public static readonly int DrasarioCloudsShadowsEnabled = Shader.PropertyToID("drasario_CloudsShadowsEnabled");
			public static readonly int DrasarioCloudsShadowsMatrix = Shader.PropertyToID("drasario_CloudsShadowsMatrix");
			public static readonly int DrasarioCloudsDepthOffset = Shader.PropertyToID("drasario_CloudsDepthOffset");

			public static readonly int CloudsShadowRT = Shader.PropertyToID("_CloudsShadowRT");
			public static readonly int InverseShadowsViewProjectionMatrix = Shader.PropertyToID("_InverseShadowsViewProjectionMatrix");
			public static readonly int CloudsShadowsZProjectionParams = Shader.PropertyToID("_CloudsShadowsZProjectionParams");
			public static readonly int CloudsShadowsSampleCount = Shader.PropertyToID("_CloudsShadowsSampleCount");
#if UNITY_EDITOR
			public static readonly int Debug_CloudsTex = Shader.PropertyToID("debug_CloudsTex");
#endif
		}

		private class Kernels
		{
			public ComputeShaderKernel RenderClouds = new ComputeShaderKernel("RenderCloudsKernel");
			public ComputeShaderKernel Reconstruct = new ComputeShaderKernel("Reconstruct");
			public ComputeShaderKernel TemporalFilter = new ComputeShaderKernel("TemporalFilter");
			public ComputeShaderKernel Upsample = new ComputeShaderKernel("Upsample");

			public ComputeShaderKernel RenderShadows = new ComputeShaderKernel("RenderShadows");
		}

		private class Keywords
		{
			public static readonly GlobalKeyword DrasarioCloudsEnabled = GlobalKeyword.Create("DRASARIO_CLOUDS_ENABLED");

			public ShaderLocalKeyword EnableDepthRT = new ShaderLocalKeyword("ENABLE_DEPTH_RT");
			public ShaderLocalKeyword EnableTemporalFilter = new ShaderLocalKeyword("ENABLE_TEMPORAL_FILTER");
			public ShaderLocalKeyword EnableReconstruction = new ShaderLocalKeyword("ENABLE_RECONSTRUCTION");
			public ShaderLocalKeyword PreviousFrameHizAvailable = new ShaderLocalKeyword("PREVIOUS_FRAME_HIZ_AVAILABLE");
		}

		private struct Parameters
		{
			public static readonly int Size = UnsafeUtility.SizeOf<CloudsRenderer.Parameters>();
			
			public uint cloudSampleCount;
			public uint lightSampleCount;
			public float height;
			public float size;
			public Vector2 weatherMapOffset;
			public float weatherMapScale;
			public float altitudeDistortion;
			public Vector2 wind;
			public float densityTexScale;
			public float detailsTexScale;
			public float displacementTexScale;
			public float powderEffectIntensity;
			public float unused1;
			public float unused2;
			public Vector3 densityFrequencies;
			public float densityCoverage;
			public float densityMultiplier;
			public float detailsMultiplier;
			public float displacementStrength;
			public float unused3;
		}

		[SerializeField]
		private ComputeShader _computeShader;
		[SerializeField]
		private bool _renderInRenderTexture = true;

		private AtmosphereQuality _quality;

		private Kernels _kernels;
		private Keywords _keywords;

		private NativeArray<Parameters> _parametersArray;
		private GraphicsBuffer _parametersBuffer;
		private RenderTexture _emptyTexture;

		private Vector3[] _wsFrustumCorners;
		private Vector3[] _wsLightFrustumCorners;

		private DrasarioSRPProfileMarker _markerPrepare;
		private DrasarioSRPProfileMarker _markerRenderShadows;
		private DrasarioSRPProfileMarker _markerRender;

		private bool _enabled;
		
		public bool IsCreated()
		{
			return _kernels != null &&
				   _keywords != null &&
				   ComputeKernel.IsValid(in _kernels.RenderClouds.kernel) &&
				   ComputeKernel.IsValid(in _kernels.Reconstruct.kernel) &&
				   ComputeKernel.IsValid(in _kernels.TemporalFilter.kernel) &&
				   ComputeKernel.IsValid(in _kernels.Upsample.kernel) &&
				   ComputeKernel.IsValid(in _kernels.RenderShadows.kernel) &&
				   _parametersBuffer != null &&
				   DrasarioSRPProfileMarker.IsValid(_markerPrepare) &&
				   DrasarioSRPProfileMarker.IsValid(_markerRenderShadows) &&
				   DrasarioSRPProfileMarker.IsValid(_markerRender);
		}

		public bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool, AtmosphereQuality quality)
		{
			if (_computeShader == null)
			{
				return false;
			}

			_kernels = new Kernels();
			if (!ComputeShaderKernel.TryCreate(ref _kernels.RenderClouds, _computeShader) ||
				!ComputeShaderKernel.TryCreate(ref _kernels.Reconstruct, _computeShader) ||
				!ComputeShaderKernel.TryCreate(ref _kernels.TemporalFilter, _computeShader) ||
				!ComputeShaderKernel.TryCreate(ref _kernels.Upsample, _computeShader) ||
				!ComputeShaderKernel.TryCreate(ref _kernels.RenderShadows, _computeShader))
			{
				return false;
			}

			_keywords = new Keywords();
			ShaderLocalKeyword.Create(ref _keywords.EnableDepthRT, _computeShader);
			ShaderLocalKeyword.Create(ref _keywords.EnableTemporalFilter, _computeShader);
			ShaderLocalKeyword.Create(ref _keywords.EnableReconstruction, _computeShader);
			ShaderLocalKeyword.Create(ref _keywords.PreviousFrameHizAvailable, _computeShader);
			
			_parametersArray = new NativeArray<Parameters>(1, Allocator.Persistent);
			_parametersBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Constant, GraphicsBuffer.UsageFlags.None, 1, Parameters.Size);
			_parametersBuffer.name = "parametersBuffer";
			_emptyTexture = new RenderTexture(1, 1, 0, UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_UNorm)
			{
				name = "_emptyTexture",
				dimension = TextureDimension.Tex3D,
				volumeDepth = 1,
				enableRandomWrite = true,
				useMipMap = true,
				autoGenerateMips = false
			};
			_emptyTexture.Create();
			
			_wsFrustumCorners = new Vector3[4];
			_wsLightFrustumCorners = new Vector3[4];
			
			DrasarioSRPProfileMarker.Create(ref _markerPrepare, SkyDebugger.LocalMarkerCloudsPrepareName);
			DrasarioSRPProfileMarker.Create(ref _markerRenderShadows, SkyDebugger.LocalMarkerCloudsRenderShadowsName);
			DrasarioSRPProfileMarker.Create(ref _markerRender, SkyDebugger.LocalMarkerCloudsRenderName);

			OnQualityChanged(quality);
			
			return true;
		}

		public void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
		{
			_quality = null;

			DrasarioSRPProfileMarker.Destroy(ref _markerPrepare);
			DrasarioSRPProfileMarker.Destroy(ref _markerRenderShadows);
			DrasarioSRPProfileMarker.Destroy(ref _markerRender);
			
			_wsFrustumCorners = null;
			_wsLightFrustumCorners = null;
			
			GraphicsHelper.DisposeRenderTexture(ref _emptyTexture);

			if (_kernels != null)
			{
				ComputeKernel.Dispose(ref _kernels.RenderClouds.kernel);
				ComputeKernel.Dispose(ref _kernels.Reconstruct.kernel);
				ComputeKernel.Dispose(ref _kernels.TemporalFilter.kernel);
				ComputeKernel.Dispose(ref _kernels.Upsample.kernel);
				ComputeKernel.Dispose(ref _kernels.RenderShadows.kernel);
				_kernels = null;
			}
			_keywords = null;
			
			GraphicsHelper.ReleaseGraphicsBuffer(ref _parametersBuffer);
			GraphicsHelper.DisposeNativeArray(ref _parametersArray);
		}

		public void OnQualityChanged(AtmosphereQuality quality)
		{
			_quality = quality;
		}

		private void ByPassShadowsInternal(CommandBuffer cmdBuffer)
		{
			cmdBuffer.SetGlobalFloat(Uniforms.DrasarioCloudsShadowsEnabled, 0.0f);
			cmdBuffer.SetGlobalTexture(Uniforms.DrasarioCloudsShadowsTex, Texture2D.whiteTexture);
			cmdBuffer.SetGlobalVector(Uniforms.DrasarioCloudsShadowsTexTexelSize, Vector4.one);
			cmdBuffer.SetGlobalMatrix(Uniforms.DrasarioCloudsShadowsMatrix, Matrix4x4.identity);
			cmdBuffer.SetGlobalFloat(Uniforms.DrasarioCloudsDepthOffset, 0.0f);
		}

		public void ByPassInternal(CommandBuffer cmdBuffer)
		{
			cmdBuffer.SetGlobalTexture(Uniforms.DrasarioCloudsLUT, Texture2D.whiteTexture);
			cmdBuffer.SetGlobalTexture(Uniforms.DrasarioCloudsWeatherMap, Texture2D.whiteTexture);
			cmdBuffer.SetGlobalTexture(Uniforms.DrasarioCloudsDensityTex, _emptyTexture);
			cmdBuffer.SetGlobalTexture(Uniforms.DrasarioCloudsDetailsTex, _emptyTexture);
			cmdBuffer.SetGlobalTexture(Uniforms.DrasarioCloudsDisplacementTex, Texture2D.whiteTexture);
			cmdBuffer.SetGlobalFloat(Uniforms.DrasarioCloudsEnabled, 0.0f);
			
			ByPassShadowsInternal(cmdBuffer);
		}
		
		private bool TryGetSettings(out DrasarioAtmosphere atmosphere)
		{
			atmosphere = GraphicsSettingsContainer.Get<DrasarioAtmosphere>(DrasarioAtmosphere.GraphicsSettingsType);
			return _quality != null && _quality.CloudsQuality.enabled && atmosphere != null && atmosphere.CloudsSettings.Enabled;
		}
		
		public void Prepare(CommandBuffer cmdBuffer, ref GraphicsModuleParams moduleParams, out bool modified)
		{
			modified = false;

			if (!TryGetSettings(out DrasarioAtmosphere atmosphere))
			{
				modified |= _enabled;
				_enabled = false;
				ByPassInternal(cmdBuffer);
				return;
			}

			modified |= _enabled == false;
			_enabled = true;

			modified |= _quality.Mode == AtmosphereQuality.SkyMode.Baked && atmosphere.CloudsSettings.Wind != Vector2.zero;
			
			DrasarioSRPProfileMarker.Begin(ref _markerPrepare, cmdBuffer);
			
			moduleParams.EnableUniformKeyword(Uniforms.DrasarioCloudsEnabled, cmdBuffer);
			cmdBuffer.SetGlobalTexture(Uniforms.DrasarioCloudsLUT, atmosphere.CloudsSettings.CloudsLUT);
			cmdBuffer.SetGlobalTexture(Uniforms.DrasarioCloudsWeatherMap, atmosphere.CloudsSettings.WeatherMap);
			cmdBuffer.SetGlobalTexture(Uniforms.DrasarioCloudsDensityTex, atmosphere.CloudsSettings.DensityTexture);
			cmdBuffer.SetGlobalTexture(Uniforms.DrasarioCloudsDetailsTex, atmosphere.CloudsSettings.DetailsTexture);
			cmdBuffer.SetGlobalTexture(Uniforms.DrasarioCloudsDisplacementTex, atmosphere.CloudsSettings.DisplacementTexture);
			
			var parameters = new Parameters();
			parameters.cloudSampleCount = (uint)_quality.CloudsQuality.cloudSampleCount;
			parameters.lightSampleCount = (uint)_quality.CloudsQuality.lightSampleCount;
			parameters.height = atmosphere.CloudsSettings.Height;
			parameters.size = atmosphere.CloudsSettings.Size;
			parameters.weatherMapOffset = atmosphere.CloudsSettings.WeatherMapOffset;
			parameters.weatherMapScale = 1.0f / atmosphere.CloudsSettings.WeatherMapSize;
			parameters.altitudeDistortion = atmosphere.CloudsSettings.AltitudeDistortion;
			parameters.wind = _quality.Mode != AtmosphereQuality.SkyMode.Baked ? Vector2.zero : atmosphere.CloudsSettings.Wind / 3600.0f;
			parameters.densityTexScale = 1.0f / atmosphere.CloudsSettings.DensitySize;
			parameters.detailsTexScale = 1.0f / atmosphere.CloudsSettings.DetailsSize;
			parameters.displacementTexScale = 1.0f / atmosphere.CloudsSettings.DisplacementSize;
			parameters.powderEffectIntensity = atmosphere.CloudsSettings.PowderEffectIntensity;

			Vector3 densityFrequencies0 = new Vector3(0.625f, 0.25f, 0.125f);
			Vector3 densityFrequencies1 = new Vector3(0.125f, 0.25f, 0.625f);
			Vector3 densityFrequencies = Vector3.Lerp(densityFrequencies0, densityFrequencies1, atmosphere.CloudsSettings.DensityFrequency);
			parameters.densityFrequencies = densityFrequencies / (densityFrequencies.x + densityFrequencies.y + densityFrequencies.z);
			
			parameters.densityCoverage = atmosphere.CloudsSettings.DensityCoverage;
			parameters.densityMultiplier = atmosphere.CloudsSettings.DensityMultiplier;
			parameters.detailsMultiplier = atmosphere.CloudsSettings.DetailsMultiplier;
			parameters.displacementStrength = atmosphere.CloudsSettings.DisplacementStrength;

			_parametersArray[0] = parameters;
			cmdBuffer.SetBufferData(_parametersBuffer, _parametersArray);
			cmdBuffer.SetGlobalConstantBuffer(_parametersBuffer, Uniforms.Parameters, 0, Parameters.Size);

			moduleParams.EnableKeyword(Keywords.DrasarioCloudsEnabled, cmdBuffer);
			
			DrasarioSRPProfileMarker.End(ref _markerPrepare, cmdBuffer);
		}

		public RenderTextureData RenderShadows(CommandBuffer cmdBuffer, SkyPrepareModule skyModule, 
			ref GraphicsCullingParams cullingParams, ref GraphicsModuleParams moduleParams, in RenderTextureData depthRenderTexture)
		{
			if (!TryGetSettings(out DrasarioAtmosphere atmosphere) ||
			    _quality.Mode == AtmosphereQuality.SkyMode.Baked ||
			    _quality.CloudsQuality.enableShadows == false ||
			    !cullingParams.mainDirectionalLight.IsValid ||
                atmosphere.ActiveCelestialBodyId == -1 ||
				!depthRenderTexture.IsValid)
			{
				ByPassShadowsInternal(cmdBuffer);
				return RenderTextureData.Invalid;
			}

			DrasarioSRPProfileMarker.Begin(ref _markerRenderShadows, cmdBuffer);
			
			Vector3 camPosition = Vector3.up * atmosphere.EarthRadius;
			float shadowsDistance = _quality.CloudsQuality.shadowsDistance;
			float cameraOffset = Mathf.Sqrt(atmosphere.EarthRadius * atmosphere.EarthRadius - shadowsDistance * shadowsDistance);
			float shadowsCameraOffset = -(atmosphere.EarthRadius - cameraOffset);
			camPosition += new Vector3(0.0f, shadowsCameraOffset, 0.0f);
			
			_wsFrustumCorners[0] = camPosition + new Vector3(-shadowsDistance, 0, shadowsDistance);
			_wsFrustumCorners[1] = camPosition + new Vector3(shadowsDistance, 0, shadowsDistance);
			_wsFrustumCorners[2] = camPosition + new Vector3(shadowsDistance, 0, -shadowsDistance);
			_wsFrustumCorners[3] = camPosition + new Vector3(-shadowsDistance, 0, -shadowsDistance);
			
			float projectionDist = Mathf.Min(atmosphere.CelestialBodies[atmosphere.ActiveCelestialBodyId].distance, 1e5f);
			ref LightData mainDirectionalLight = ref GraphicsObjectManager<LightsManager, LightData, DrasarioLight>.Get(cullingParams.mainDirectionalLight.lightHandle);
			
			Matrix4x4 lightMat = mainDirectionalLight.localToWorldMatrix;
			Vector3 lightProjectionCenter = -lightMat.MultiplyPoint(new Vector3(0.0f, 0.0f, projectionDist));
			
			Vector3 lightDir = (camPosition - lightProjectionCenter).normalized;
			Plane projectionPlane = new Plane(lightDir, lightProjectionCenter);
			bool validProjection = true;
			
			for (int i = 0; i < 4; ++i)
			{
				Ray ray = new Ray(_wsFrustumCorners[i], -lightDir);
				if (!projectionPlane.Raycast(ray, out float projectionDistance))
				{
					validProjection = false;
				}
				_wsLightFrustumCorners[i] = ray.origin + ray.direction * projectionDistance;
			}

			float cloudsBottom = atmosphere.EarthRadius + atmosphere.CloudsSettings.Height;
			float cloudsTop = cloudsBottom + atmosphere.CloudsSettings.Size;
			float minTop = float.MaxValue;
			float maxBottom = float.MinValue;

			for (int i = 0; i < 4; ++i)
			{
				float topDistance = GraphicsGeometryHelper.RayIntersectSphere(
					_wsLightFrustumCorners[i], -lightDir, cloudsTop);
				minTop = Mathf.Min(minTop, topDistance);
				
				float bottomDistance = GraphicsGeometryHelper.RayIntersectSphere(
					_wsLightFrustumCorners[i], -lightDir, cloudsBottom);
				maxBottom = Mathf.Max(maxBottom, bottomDistance);

				if (topDistance < 0.0f || bottomDistance < 0.0f)
				{
					validProjection = false;
				}
			}

			if (maxBottom - minTop < 0.01f)
			{
				validProjection = false;
			}

			if (!validProjection)
			{
				DrasarioSRPProfileMarker.End(ref _markerRenderShadows, cmdBuffer);
				ByPassShadowsInternal(cmdBuffer);
				return RenderTextureData.Invalid;
			}
			
			float orthoSizeX = Vector3.Distance(_wsLightFrustumCorners[0], _wsLightFrustumCorners[1]) * 0.5f;
			float orthoSizeY = Vector3.Distance(_wsLightFrustumCorners[1], _wsLightFrustumCorners[2]) * 0.5f;
			float nearPlane = 0.01f;
			Matrix4x4 depthProjectionMatrix = Matrix4x4.Ortho(-orthoSizeX, orthoSizeX, 
				-orthoSizeY, orthoSizeY, nearPlane, (maxBottom - minTop) + nearPlane);
			
			Vector3 viewPosition = camPosition + lightDir * (minTop - nearPlane);
			Matrix4x4 inverseShadows = new Matrix4x4();
			inverseShadows.SetTRS(viewPosition, ((Matrix4x4)mainDirectionalLight.localToWorldMatrix).rotation, Vector3.one);
			inverseShadows = inverseShadows.inverse;
			Matrix4x4 shadowsViewProjectionMatrix = depthProjectionMatrix * inverseShadows;
			
			RenderTextureDescriptor rtDescriptor = new RenderTextureDescriptor(
				_quality.CloudsQuality.shadowsResolution, _quality.CloudsQuality.shadowsResolution, RenderTextureFormat.ARGBHalf, 0);
			rtDescriptor.useMipMap = false;
			rtDescriptor.enableRandomWrite = true;
			rtDescriptor.useDynamicScale = depthRenderTexture.Descriptor.useDynamicScale;

			RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier,
				Uniforms.DrasarioCloudsShadowsTex, rtDescriptor, false);

			int shadowsWidth = rtDescriptor.width;
			int shadowsHeight = rtDescriptor.height;
			Vector2Int cloudsSize = DynamicResolutionScaler.GetDRSSize(shadowsWidth, shadowsHeight, depthRenderTexture.Descriptor.useDynamicScale);
            
			skyModule.SetGenerationParameters(cmdBuffer, _computeShader);
			cmdBuffer.SetComputeConstantBufferParam(_computeShader, Uniforms.Parameters, _parametersBuffer, 0, Parameters.Size);
			
			cmdBuffer.SetKeyword(_computeShader, 
				_keywords.EnableTemporalFilter, moduleParams.camera.cameraType != CameraType.SceneView);
			
			_kernels.RenderShadows.kernel.SetComputeTextureParam(cmdBuffer,
				Uniforms.CloudsShadowRT, Uniforms.DrasarioCloudsShadowsTex);
			cmdBuffer.SetComputeVectorParam(_computeShader, Uniforms.OutputSize, TextureHelper.GetTextureTexelSize(cloudsSize));
			cmdBuffer.SetComputeMatrixParam(_computeShader, Uniforms.InverseShadowsViewProjectionMatrix, shadowsViewProjectionMatrix.inverse);
			cmdBuffer.SetComputeVectorParam(_computeShader, Uniforms.CloudsShadowsZProjectionParams, 
				new Vector2(nearPlane, (maxBottom - minTop)));
			cmdBuffer.SetComputeIntParam(_computeShader, Uniforms.CloudsShadowsSampleCount, _quality.CloudsQuality.shadowsSampleCount);
			
			_kernels.RenderShadows.kernel.CeilDispatch(cmdBuffer, cloudsSize);

			cmdBuffer.SetGlobalFloat(Uniforms.DrasarioCloudsShadowsEnabled, 1.0f);
			cmdBuffer.SetGlobalTexture(Uniforms.DrasarioCloudsShadowsTex, Uniforms.DrasarioCloudsShadowsTex);
			cmdBuffer.SetGlobalVector(Uniforms.DrasarioCloudsShadowsTexTexelSize, TextureHelper.GetTextureTexelSize(cloudsSize));
			cmdBuffer.SetGlobalMatrix(Uniforms.DrasarioCloudsShadowsMatrix, shadowsViewProjectionMatrix);
			cmdBuffer.SetGlobalFloat(Uniforms.DrasarioCloudsDepthOffset, _quality.CloudsQuality.shadowsDepthOffset);
			
			DrasarioSRPProfileMarker.End(ref _markerRenderShadows, cmdBuffer);
			
			return new RenderTextureData(Uniforms.DrasarioCloudsShadowsTex, 
				rtDescriptor, true);
		}
		
		public RenderTextureData Render(CommandBuffer cmdBuffer, SkyPrepareModule skyModule, 
			ref GraphicsModuleParams moduleParams, in RenderTextureData depthRenderTexture, 
			in RenderTextureData hizRenderTexture,
			in RenderTextureData motionRenderTexture, in RenderTextureData previousFrameHizTexture)
		{
			bool validDepth = depthRenderTexture.IsValid;
			
			if (!TryGetSettings(out DrasarioAtmosphere atmosphere) ||
			    _renderInRenderTexture == false ||
			    _quality.Mode == AtmosphereQuality.SkyMode.Baked)
			{
				return RenderTextureData.Invalid;
			}

			DrasarioSRPProfileMarker.Begin(ref _markerRender, cmdBuffer);
			
			bool useHalfResolutionReconstruction =
				validDepth && _quality.CloudsQuality.enableReconstruction && motionRenderTexture.IsValid;
			bool useTemporalFilter = validDepth && _quality.CloudsQuality.enableTemporalFilter && motionRenderTexture.IsValid;
			
			int pixelWidth = validDepth ? depthRenderTexture.Descriptor.width : moduleParams.camera.pixelWidth;
			int pixelHeight = validDepth ? depthRenderTexture.Descriptor.height : moduleParams.camera.pixelHeight;
			
			int downsample = (int)_quality.CloudsQuality.resolution;
			int cloudsWidth = pixelWidth / downsample;
			int cloudsHeight = pixelHeight / downsample;

			RenderTextureDescriptor rtDescriptor = new RenderTextureDescriptor(cloudsWidth, cloudsHeight, RenderTextureFormat.ARGBHalf, 0);
			rtDescriptor.useMipMap = false;
			rtDescriptor.enableRandomWrite = true;
			rtDescriptor.useDynamicScale = depthRenderTexture.Descriptor.useDynamicScale;
			
			HistoryRenderTexture reconstructionHistoryTexture = null;
			if (useHalfResolutionReconstruction)
			{
				reconstructionHistoryTexture = moduleParams.srpCamera.UpdateHistoryTexture(
					Uniforms.ReconstructionHistoryTex,  rtDescriptor, out int count);
				if (count == 0)
				{
					useHalfResolutionReconstruction = false;
				}
			}
			
			HistoryRenderTexture temporalHistoryTexture = null;
			if (useTemporalFilter)
			{
				temporalHistoryTexture = moduleParams.srpCamera.UpdateHistoryTexture(
					Uniforms.HistoryTex,  rtDescriptor, out int count);
				if (count == 0)
				{
					useTemporalFilter = false;
				}
			}

			int cloudsRT = (downsample == 1 && !useHalfResolutionReconstruction && !useTemporalFilter) ?
				Uniforms.DrasarioCloudsTex : Uniforms.TemporaryTex;

			bool validPreviousFrameHizTexture = validDepth && previousFrameHizTexture.IsValid;

			Vector2Int cloudsSize = DynamicResolutionScaler.GetDRSSize(
				cloudsWidth, cloudsHeight, depthRenderTexture.Descriptor.useDynamicScale);
            
			cmdBuffer.BeginSample("Raymarch");
			cmdBuffer.SetKeyword(_computeShader, _keywords.EnableTemporalFilter, useTemporalFilter);
			cmdBuffer.SetKeyword(_computeShader, _keywords.EnableDepthRT, validDepth);
			cmdBuffer.SetKeyword(_computeShader, _keywords.EnableReconstruction, useHalfResolutionReconstruction);
			cmdBuffer.SetKeyword(_computeShader, _keywords.PreviousFrameHizAvailable, validPreviousFrameHizTexture);
			skyModule.SetGenerationParameters(cmdBuffer, _computeShader);
			cmdBuffer.SetComputeConstantBufferParam(_computeShader, Uniforms.Parameters, _parametersBuffer, 0, Parameters.Size);

			RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier,
				cloudsRT, rtDescriptor, false);

			cmdBuffer.SetComputeIntParam(_computeShader, Uniforms.Downsample, (int) _quality.CloudsQuality.resolution);
			        
			_kernels.RenderClouds.kernel.SetComputeTextureParam(cmdBuffer, 
				Uniforms.OutputRT, cloudsRT);
			cmdBuffer.SetComputeVectorParam(_computeShader, Uniforms.OutputSize, TextureHelper.GetTextureTexelSize(cloudsSize));
			
			cmdBuffer.SetComputeFloatParam(_computeShader, Uniforms.TemporalNoise, _quality.CloudsQuality.temporalNoise);

			if (validDepth)
			{
				_kernels.RenderClouds.kernel.SetComputeTextureParam(cmdBuffer,
					Uniforms.DepthRT, depthRenderTexture.RenderTargetID);
				_kernels.RenderClouds.kernel.SetComputeTextureParam(cmdBuffer,
					Uniforms.HiZRT, hizRenderTexture.RenderTargetID);
			}

			int tracingDivider = useHalfResolutionReconstruction ? 2 : 1;
			
			int dispatchX = cloudsSize.x / tracingDivider + cloudsSize.x % 2;
			int dispatchY = cloudsSize.y / tracingDivider + cloudsSize.y % 2;
			
			_kernels.RenderClouds.kernel.CeilDispatch(cmdBuffer, dispatchX, dispatchY, 1);
			cmdBuffer.EndSample("Raymarch");

			if (useHalfResolutionReconstruction)
			{
				cmdBuffer.BeginSample("Reconstruction");
				int reconstructedCloudsRT = Uniforms.ReconstructionRT;
				RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier,
					reconstructedCloudsRT, rtDescriptor, false);

				_kernels.Reconstruct.kernel.SetComputeTextureParam(cmdBuffer, 
					Uniforms.MotionTex, motionRenderTexture.RenderTargetID);
				_kernels.Reconstruct.kernel.SetComputeTextureParam(cmdBuffer, Uniforms.InputRT, cloudsRT);
				_kernels.Reconstruct.kernel.SetComputeTextureParam(cmdBuffer, 
					Uniforms.OutputRT, reconstructedCloudsRT);
				_kernels.Reconstruct.kernel.SetComputeTextureParam(cmdBuffer, 
					Uniforms.HistoryTex, reconstructionHistoryTexture.previous);

				if (validPreviousFrameHizTexture)
				{
					_kernels.Reconstruct.kernel.SetComputeTextureParam(cmdBuffer, 
						Uniforms.HiZRT, hizRenderTexture.RenderTargetID);
					_kernels.Reconstruct.kernel.SetComputeTextureParam(cmdBuffer,
						Uniforms.PreviousFrameHizRT, previousFrameHizTexture.RenderTargetID);
				}
				
				_kernels.Reconstruct.kernel.CeilDispatch(cmdBuffer, cloudsSize);
			
				RenderTextureAllocator.ReleaseTemporaryRT(cmdBuffer, Identifier, cloudsRT);
				
				moduleParams.srpCamera.CopyHistoryTexture(cmdBuffer, 
					reconstructedCloudsRT, reconstructionHistoryTexture);

				cloudsRT = reconstructedCloudsRT;
				cmdBuffer.EndSample("Reconstruction");
			}
			else if (reconstructionHistoryTexture != null)
			{
				// after camera change, update reconstruction history texture
				moduleParams.srpCamera.CopyHistoryTexture(cmdBuffer, 
					cloudsRT, reconstructionHistoryTexture);
			}

			if (useTemporalFilter)
			{
				cmdBuffer.BeginSample("Temporal Filter");
				int temporalCloudsRT = Uniforms.TemporalRT;
				RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier,
					temporalCloudsRT, rtDescriptor, false);

				cmdBuffer.SetComputeFloatParam(_computeShader, Uniforms.TemporalSpeed, _quality.CloudsQuality.temporalSpeed);
				
				_kernels.TemporalFilter.kernel.SetComputeTextureParam(cmdBuffer, 
					Uniforms.MotionTex, motionRenderTexture.RenderTargetID);
				_kernels.TemporalFilter.kernel.SetComputeTextureParam(cmdBuffer, Uniforms.InputRT, cloudsRT);
				_kernels.TemporalFilter.kernel.SetComputeTextureParam(cmdBuffer, 
					Uniforms.OutputRT, temporalCloudsRT);
				_kernels.TemporalFilter.kernel.SetComputeTextureParam(cmdBuffer, 
					Uniforms.HistoryTex, temporalHistoryTexture.previous);
				
				if (validPreviousFrameHizTexture)
				{
					_kernels.TemporalFilter.kernel.SetComputeTextureParam(cmdBuffer, 
						Uniforms.HiZRT, hizRenderTexture.RenderTargetID);
					_kernels.TemporalFilter.kernel.SetComputeTextureParam(cmdBuffer,
						Uniforms.PreviousFrameHizRT, previousFrameHizTexture.RenderTargetID);
				}

				_kernels.TemporalFilter.kernel.CeilDispatch(cmdBuffer, cloudsSize);
			
				RenderTextureAllocator.ReleaseTemporaryRT(cmdBuffer, Identifier, cloudsRT);
				
				moduleParams.srpCamera.CopyHistoryTexture(cmdBuffer, temporalCloudsRT, temporalHistoryTexture);

				cloudsRT = temporalCloudsRT;
				cmdBuffer.EndSample("Temporal Filter");
			}
			else if (temporalHistoryTexture != null)
			{
				// after camera change, update temporal history texture
				moduleParams.srpCamera.CopyHistoryTexture(cmdBuffer, 
					cloudsRT, temporalHistoryTexture);
			}

			if (downsample > 1 || useHalfResolutionReconstruction || useTemporalFilter)
			{
				cmdBuffer.BeginSample("Upsample");
				
				rtDescriptor = new RenderTextureDescriptor(pixelWidth, pixelHeight,
					RenderTextureFormat.ARGBHalf, 0);
				rtDescriptor.useMipMap = false;
				rtDescriptor.enableRandomWrite = true;
				rtDescriptor.useDynamicScale = depthRenderTexture.Descriptor.useDynamicScale;
				
				RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier,
					Uniforms.DrasarioCloudsTex, rtDescriptor, false);

				Vector2Int upsampleSize = DynamicResolutionScaler.GetDRSSize(
					pixelWidth, pixelHeight, depthRenderTexture.Descriptor.useDynamicScale);
				
				_kernels.Upsample.kernel.SetComputeTextureParam(cmdBuffer,
					Uniforms.InputRT, cloudsRT);
				_kernels.Upsample.kernel.SetComputeTextureParam(cmdBuffer,
					Uniforms.OutputRT, Uniforms.DrasarioCloudsTex);
				cmdBuffer.SetComputeVectorParam(_computeShader, Uniforms.OutputSize, TextureHelper.GetTextureTexelSize(upsampleSize));

				if (validDepth)
				{
					_kernels.Upsample.kernel.SetComputeTextureParam(cmdBuffer,
						Uniforms.DepthRT, depthRenderTexture.RenderTargetID);
					_kernels.Upsample.kernel.SetComputeTextureParam(cmdBuffer,
						Uniforms.HiZRT, hizRenderTexture.RenderTargetID);
				}
				
				_kernels.Upsample.kernel.CeilDispatch(cmdBuffer, upsampleSize);
				
				RenderTextureAllocator.ReleaseTemporaryRT(cmdBuffer, Identifier, cloudsRT);
				cmdBuffer.EndSample("Upsample");
			}

			cmdBuffer.SetGlobalTexture(Uniforms.DrasarioCloudsTex, Uniforms.DrasarioCloudsTex);
			
			DrasarioSRPProfileMarker.End(ref _markerRender, cmdBuffer);
			
#if UNITY_EDITOR
			cmdBuffer.SetGlobalTexture(Uniforms.Debug_CloudsTex, Uniforms.DrasarioCloudsTex);
#endif
			
			return new RenderTextureData(Uniforms.DrasarioCloudsTex, 
				rtDescriptor, true);
		}

		public void SetParameters(CommandBuffer cmdBuffer, RayTracingShader shader)
		{
			if (_parametersBuffer != null)
			{
				cmdBuffer.SetRayTracingConstantBufferParam(shader, Uniforms.Parameters, 
					_parametersBuffer, 0, Parameters.Size);
			}
		}
	}
}

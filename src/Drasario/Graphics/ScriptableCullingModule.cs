/*
 * Runs the scene culling for a camera during the prepare step and hands the results to later
 * modules. It builds Unity culling parameters from the camera, applies the shadow distance and
 * optional culling overrides, culls projected decals and pre-culls lights. It then calls
 * context.Cull and uploads the visible lights into a GPU light buffer with a frustum-culling
 * compute kernel. The outcome is written into the shared GraphicsCullingParams, and
 * ExecuteInternal itself records nothing. Shadow and shader quality are cached on creation and
 * refreshed on each quality change.
 */
using System.IO;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Serialization;
using Unity.Mathematics;
using UnityEngine.Assertions;
using RendererUtils = UnityEngine.Rendering.RendererUtils;
using RenderQueueRange = UnityEngine.Rendering.RenderQueueRange;
using SortingCriteria = UnityEngine.Rendering.SortingCriteria;
using ProfilingSampler = UnityEngine.Rendering.ProfilingSampler;
using Drasario.Graphics.Quality;
using Drasario.Graphics.Shadow;
using Unity.Burst.Intrinsics;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine.Scripting.APIUpdating;

namespace Drasario.Graphics
{
    public class ScriptableCullingModule : IGraphicsModule
    {
		/// <summary>
		/// Bit flags that are read only when _overrideCullingOptions is set; for example, 20
		/// combines DisableLighting and DisableOcclusionCulling, and Everything sets every bit.
		/// </summary>
		public enum CullingFlags
		{
            None = 0,
			DisableOcclusionCulling = 4,
            DisableShadowCastersCulling = 8,
			DisableLighting = 16,
            DisableProjectedDecals = 32,
            
            Everything = ~0,
		}

        private static readonly string Identifier = "Context/ScriptableCulling";

        private static readonly string LightCullingKernelName = "CullingKernel";

        private static class SettingsProperties
        {
            /// <summary>
            /// Looked up in shader quality during prepare to choose whether light intensities are
            /// uploaded pre-exposed, with false as the default.
            /// </summary>
            public static readonly int UsePreExposedLightIntensity = GraphicsShaderDefine.PropertyToID("UsePreExposedLightIntensity");
        }

        [SerializeField]
        private bool _skipBakedLights = true;
        [SerializeField]
        private bool _overrideCullingOptions = false;
        [SerializeField]
        private CullingFlags _cullingFlags = CullingFlags.None;
        [SerializeField]
        private ComputeShader _lightsFrustumCullingShader = null;

        /// <summary>
        /// Created in CreateInternal; IsCreated treats a null value as not created.
        /// </summary>
        private LightManagement _lightManagement;

        private ShadowQuality _shadowQuality;

        private ShaderQuality _shaderQuality;

        private ComputeKernel _lightsFrustumCullingKernel;

        private ScriptableCullingModule()
        : base(1, 0)
        {}

        protected override void GetInputTypesInternal(
            ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions,
            ref int count)
        {
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
        }

        protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {}

        public override bool IsCreated()
        {
            return _lightManagement != null && ComputeKernel.IsValid(in _lightsFrustumCullingKernel);
        }

        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            // Without the light culling shader, creation fails before subscribing to quality
            // changes or building the light manager.
            if (_lightsFrustumCullingShader == null)
            {
                return false;
            }

            // The handler runs here before _lightManagement exists, so its null check skips the
            // light update and only the quality fields are filled; later events also forward to
            // the light manager.
            GraphicsQuality.qualityChangedEventHandlers += OnQualityChanged;
            OnQualityChanged();

            _lightsFrustumCullingKernel = ComputeKernel.TryCreate(_lightsFrustumCullingShader, LightCullingKernelName);
            _lightManagement = new LightManagement();
            _lightManagement.Create();
            
            return true;
        }

        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            GraphicsQuality.qualityChangedEventHandlers -= OnQualityChanged;
            _shadowQuality = null;

            if (_lightManagement != null)
            {
                _lightManagement.Destroy();
            }

            _lightManagement = null;

            ComputeKernel.Dispose(ref _lightsFrustumCullingKernel);
        }

        private void OnQualityChanged()
        {
            if (_lightManagement != null)
            {
                _lightManagement.OnQualityChanged();
            }

            _shadowQuality = GetQuality<ShadowQuality>(true);
            _shaderQuality = GetQuality<ShaderQuality>(true);
        }

        protected override bool PrepareInternal(
            ref ScriptableRenderContext context,
            ref GraphicsCullingParams cullingParams,
            CommandBuffer cmdBuffer,
            DrasarioSRPCamera camera)
        {
            if (cmdBuffer == null)
            {
                return false;
            }

            if (!camera.Camera.TryGetCullingParameters(out var scriptableCullingParameters))
            {
                return false;
            }

            bool lightingEnabled = true;

            // Relies on _shadowQuality, which OnQualityChanged sets during creation.
            scriptableCullingParameters.shadowDistance = _shadowQuality.GlobalShadowDistance;

            // With override on and _cullingFlags = 20, NeedsLighting and OcclusionCull are cleared
            // and lightingEnabled becomes false, so the light pre-cull and upload are skipped;
            // decals are still culled because bit 32 is clear.
            if (_overrideCullingOptions)
            {
                if ((_cullingFlags & CullingFlags.DisableLighting) != 0)
                {
                    scriptableCullingParameters.cullingOptions &= ~CullingOptions.NeedsLighting;
                    lightingEnabled = false;
                }

                if ((_cullingFlags & CullingFlags.DisableOcclusionCulling) != 0)
                {
                    scriptableCullingParameters.cullingOptions &= ~CullingOptions.OcclusionCull;
                }

                if ((_cullingFlags & CullingFlags.DisableShadowCastersCulling) != 0)
                {
                    scriptableCullingParameters.cullingOptions &= ~CullingOptions.ShadowCasters;
                }
            }

            // never request reflection probes
            scriptableCullingParameters.cullingOptions &= ~CullingOptions.NeedsReflectionProbes;

            // This is cleared after the flag overrides, so it applies whether or not
            // _overrideCullingOptions is on.
            scriptableCullingParameters.cullingOptions &= ~CullingOptions.DisableCulling;

            // Decals are culled unless the override is on and DisableProjectedDecals is set, and
            // the command buffer is handed over along with the camera.
            if (!_overrideCullingOptions || (_cullingFlags & CullingFlags.DisableProjectedDecals) == 0)
            {
                DecalManager.Cull(camera.Camera, cmdBuffer);
            }

            if (lightingEnabled)
            {
                // Must run before context.Cull, because the light upload below reads the results
                // of that call.
                _lightManagement.PreCullUnityLights(camera.Camera);
            }

            CullingResults cullingResults = context.Cull(ref scriptableCullingParameters);

            if (lightingEnabled)
            {
                bool usePreExposedLightIntensity = _shaderQuality.GetBool(SettingsProperties.UsePreExposedLightIntensity, false);
                // Records the light buffer update into cmdBuffer using the visible lights from
                // this cull, the frustum culling kernel and the baked-light skip setting.
                _lightManagement.UpdateLightBuffer(cmdBuffer, ref cullingResults, camera, usePreExposedLightIntensity, _lightsFrustumCullingKernel, _skipBakedLights);
            }

            // Replaces the shared culling parameters wholesale; the light fields come from the
            // light manager even when lighting was disabled this frame.
            cullingParams = new GraphicsCullingParams
            {
                srpCullingResults = cullingResults,
                shadowedLights = _lightManagement.ShadowedLights,
                mainDirectionalLight = _lightManagement.MainDirectionalLight,
            };

            return true;
        }

        protected override bool ExecuteInternal(
            ref ScriptableRenderContext context,
            ref GraphicsCullingParams cullingParams,
            in CommandBufferDataPool commandBufferDataPool,
            ref GraphicsModuleParams moduleParams,
            GraphicsData[] inputs,
            ref GraphicsData[] outputs)
        {
            // All the work happens in PrepareInternal, so executing only reports success.
            return true;
        }
    }
}

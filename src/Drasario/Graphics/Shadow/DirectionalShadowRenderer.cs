/*
 * Renders a directional light's shadows into a texture array that holds one depth slice per
 * cascade, and publishes that shadowmap to shaders with a constant buffer and keywords.
 * OnQualityChanged must run first: it stores the settings, allocates the static texture and
 * constant buffer, and until then PrepareShadows and DrawShadows return early. PrepareShadows fits
 * each cascade and hands it to ShadowRenderer for preparation. DrawShadows clears and draws each
 * slice, and DrawCascade stores its matrices and culling sphere in the instance arrays.
 * UpdateGPUParameters then reads those arrays to fill the buffer. Release frees the native staging
 * array and the profiler marker.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using Unity.Collections.LowLevel.Unsafe;

namespace Drasario.Graphics.Shadow
{
    public partial class DirectionalShadowRenderer
    {
        /// <summary>
        ///     Cull spheres of the current shadow cascade being rendered.
        /// </summary>
        private Vector4[] _cascadesCullingSpheres = new Vector4[4];

        /// <summary>
        ///     View matrix of the shadowmap camera.
        /// </summary>
        private Matrix4x4 _shadowViewMatrix = Matrix4x4.identity;

        /// <summary>
        ///     Projection matrix of each shadowmap camera.
        /// </summary>
        private Matrix4x4[] _shadowProjectionMatrices = new Matrix4x4[4];

        /// <summary>
        ///     Final shadowmap sampling matrices for each light, composed of the projection matrix and the world to UV space
        ///     matrix.
        /// </summary>
        private Matrix4x4[] _shadowMatrices = new Matrix4x4[4];

        /// <summary>
        /// Static, so every instance shares it; it stays null until OnQualityChanged sees enabled
        /// settings, and it is replaced there when size, slice count or depth format change.
        /// </summary>
        private static RenderTexture _shadowmapRenderTexture = null;
        /// <summary>
        /// Created the first time enabled settings arrive, with one element of
        /// DirectionalParameters.Stride bytes, and reused by all later calls.
        /// </summary>
        private static ComputeBuffer _constantsBuffer;
        
        /// <summary>
        /// Scratch array that GetCascadeBiasArray refills on each upload, so no array is allocated
        /// per frame.
        /// </summary>
        private Vector4[] _cascadeNormalBiasArray = new Vector4[4];
        private DrasarioSRPProfileMarker _marker;
        private ShadowQuality _shadowQuality;
        private ShadowQuality.DirectionalLightShadowSettings _directionalShadowQuality;
        /// <summary>
        /// One-element persistent array that stages the constant-buffer contents; allocated in the
        /// constructor and disposed in Release.
        /// </summary>
        private NativeArray<DirectionalParameters> _directionalParameters;

        /// <summary>
        /// Uploaded byte for byte into the buffer bound to _DirectionalLightShadows, so the order
        /// and types of its fields define the layout the shaders read.
        /// </summary>
        struct DirectionalParameters
        {
            public Matrix4x4  BiasScaledShadowMatrix0;
            public Matrix4x4  BiasScaledShadowMatrix1;
            public Matrix4x4  BiasScaledShadowMatrix2;
            public Matrix4x4  BiasScaledShadowMatrix3;
            /// <summary>
            /// x is the shadow distance and y the fade ratio, as built by GetShadowParameters.
            /// </summary>
            public Vector4  ShadowParameters;
            /// <summary>
            /// Only x is set, holding that cascade's normal bias; y, z and w are zero.
            /// </summary>
            public Vector4  ShadowNormalBiases0;
            public Vector4  ShadowNormalBiases1;
            public Vector4  ShadowNormalBiases2;
            public Vector4  ShadowNormalBiases3;
            /// <summary>
            /// xyz is the culling sphere centre in camera-relative space and w is the squared
            /// radius; cascades past the count are all zero.
            /// </summary>
            public Vector4  CascadeShadowSplitSpheres0;
            public Vector4  CascadeShadowSplitSpheres1;
            public Vector4  CascadeShadowSplitSpheres2;
            public Vector4  CascadeShadowSplitSpheres3;
            public Vector4  CascadeShadowBlendBorders;
            public int      CascadeCount;
            /// <summary>
            /// Filled with softShadowAmount * 0.1 from DrawShadows.
            /// </summary>
            public float    SunSize;
            public float    FilteringSize;
            /// <summary>
            /// Square of the farthest cascade sphere extent from the camera, computed in
            /// UpdateGPUParameters.
            /// </summary>
            public float    ShadowMapRangeSquared;
            
            /// <summary>
            /// Byte size of the struct, used both to create the buffer and to bind its range.
            /// </summary>
            public static readonly int Stride = UnsafeUtility.SizeOf(typeof(DirectionalParameters));
        };

        /// <summary>
        /// Holds the view matrix of the last cascade that DrawShadows fitted.
        /// </summary>
        public Matrix4x4 ShadowViewMatrix => _shadowViewMatrix;
        /// <summary>
        /// Both properties return the live arrays, so callers see later writes, and slots for
        /// cascades never drawn keep older values.
        /// </summary>
        public Matrix4x4[] ShadowProjectionMatrices => _shadowProjectionMatrices;
        public Matrix4x4[] ShadowMatrices => _shadowMatrices;

        /// <summary>
        ///     Shadowmap render texture.
        /// </summary>
        public RenderTexture Shadowmap => _shadowmapRenderTexture;

        /// <summary>
        /// Fixed-size buffer of five floats stored inline in the struct, which is why the type
        /// needs unsafe.
        /// </summary>
        public unsafe struct CascadeSettings
        {
            public fixed float splitPercentages[5];
        }
        
        public static class Uniforms
        {
            /// <summary>
            /// Property IDs that UpdateGPUParameters uses to bind the shadowmap texture and the
            /// constant buffer globally.
            /// </summary>
            public static readonly int ShadowMapBuffer = Shader.PropertyToID("_ShadowMap");
            public static readonly int DirectionalLightShadowsConstants = Shader.PropertyToID("_DirectionalLightShadows");
        }

        public static class Keywords
        {
            /// <summary>
            /// SetShadowKeyword turns on at most one of these two keywords.
            /// </summary>
            public static readonly GlobalKeyword ShadowMapKeyword = GlobalKeyword.Create("DRASARIO_SHADOW_MAP");
            public static readonly GlobalKeyword CascadedShadowMapKeyword = GlobalKeyword.Create("DRASARIO_CASCADED_SHADOW_MAP");
        }

        /// <summary>
        /// The native array is persistent, so Release must be called to free it.
        /// </summary>
        public DirectionalShadowRenderer()
        {
            _directionalParameters = new NativeArray<DirectionalParameters>(1, Allocator.Persistent);
            DrasarioSRPProfileMarker.Create(ref _marker, ShadowDebugger.MarkerDirectionalName);
        }
        
        public void Release()
        {
            DrasarioSRPProfileMarker.Destroy(ref _marker);
            _directionalParameters.Dispose();
        }

        /// <summary>
        ///     Generates one shadow cascade per directional shadows.
        /// </summary>
        public void PrepareShadows(ref ScriptableRenderContext context, in CullingResults cullingResults, CommandBuffer cmdBuffer, in LightData light, int unityLightIndex, Camera camera, bool useRenderingLayerMaskTest)
        {
            // Both entry points apply the same guards in the same order, so they agree on when a
            // light has shadows.
            if (light.shadowType == ShadowType.None)
                return;
            
            if (_shadowmapRenderTexture == null)
                return;
            
            if (!_directionalShadowQuality.enabled)
                return;

            // The flag records whether Unity's culling found casters for this light; skipping
            // happens only when useUnityCulling is set, otherwise the flag is passed on to
            // ShadowRenderer.
            bool drawUnityShadows = cullingResults.GetShadowCasterBounds(unityLightIndex, out Bounds _);
            if (_directionalShadowQuality.useUnityCulling && !drawUnityShadows)
                return;

            DrasarioSRPProfileMarker.Begin(ref _marker, cmdBuffer);

            Vector3 splitRatios = GetSplitRatios(_directionalShadowQuality);
            // Example: a 50 m directional distance under a 100 m global distance halves every
            // ratio.
            splitRatios *= _directionalShadowQuality.shadowDistanceInMeter / _shadowQuality.GlobalShadowDistance; // Increases mip selection for further objects.

            ShadowRenderParameters shadowRenderParameters = new ShadowRenderParameters
            {
                camera = camera,
                unityLightIndex = unityLightIndex,
                useRenderingLayerMaskTest = useRenderingLayerMaskTest,
                renderingLayerMask = math.asuint(light.renderingLayerMask),
                renderTarget = _shadowmapRenderTexture,
                cullingProjectionType = BatchCullingProjectionType.Orthographic,
                objectFilter = ShadowObjectsFilter.AllObjects,
                drawUnityShadows = drawUnityShadows
            };

            // The numeric value of the layout enum is used as the cascade count.
            int cascadeCount = (int)_directionalShadowQuality.cascadesLayout;
            for (int cascadeIndex = 0; cascadeIndex < cascadeCount; cascadeIndex++)
            {
                PrepareCascade(ref context, cullingResults, cmdBuffer, in light, cascadeIndex, cascadeCount, splitRatios, ref shadowRenderParameters);
            }

            DrasarioSRPProfileMarker.End(ref _marker, cmdBuffer);
        }

        /// <summary>
        /// Returns false only when a guard stops it; once drawing starts it returns true even if no
        /// cascade produced shadows, and that case is reported only through the keywords.
        /// </summary>
        public bool DrawShadows(ref ScriptableRenderContext context, CommandBuffer cmdBuffer, in LightData light, int unityLightIndex,
            Camera camera, in CullingResults cullingResults, bool useRenderingLayerMaskTest,
            ref GraphicsModuleParams moduleParams, RenderTextureData depthRT)
        {
            if (light.shadowType == ShadowType.None)
                return false;
            
            if (_shadowmapRenderTexture == null)
                return false;
            
            if (!_directionalShadowQuality.enabled)
                return false;
            
            bool drawUnityShadows = cullingResults.GetShadowCasterBounds(unityLightIndex, out Bounds _);
            if (_directionalShadowQuality.useUnityCulling && !drawUnityShadows)
                return false;

            DrasarioSRPProfileMarker.Begin(ref _marker, cmdBuffer);

            Vector3 splitRatios = GetSplitRatios(_directionalShadowQuality);
            splitRatios *= _directionalShadowQuality.shadowDistanceInMeter / _shadowQuality.GlobalShadowDistance; // Increases mip selection for further objects.

            ShadowRenderParameters shadowRenderParameters = new ShadowRenderParameters
            {
                camera = camera,
                unityLightIndex = unityLightIndex,
                useRenderingLayerMaskTest = useRenderingLayerMaskTest,
                renderingLayerMask = math.asuint(light.renderingLayerMask),
                renderTarget = _shadowmapRenderTexture,
                cullingProjectionType = BatchCullingProjectionType.Orthographic,
                objectFilter = ShadowObjectsFilter.AllObjects,
                drawUnityShadows = drawUnityShadows,
                cameraDepth = depthRT
            };

            // The hardware depth and slope bias is set once, before any cascade draws, and applies
            // to all of them.
            cmdBuffer.SetGlobalDepthBias(_directionalShadowQuality.hwDepthBias, _directionalShadowQuality.hwSlopeBias);

            bool anyShadowsDrawn = false;
            int cascadeCount = (int)_directionalShadowQuality.cascadesLayout;
            for (int cascadeIndex = 0; cascadeIndex < cascadeCount; cascadeIndex++)
            {
                cmdBuffer.BeginSample("Shadow Cascade");

                // Targets mip 0 of array slice cascadeIndex; only depth is cleared, because the
                // shadowmap has no colour.
                RenderTargetIdentifier cascadeTarget = new RenderTargetIdentifier(_shadowmapRenderTexture, 0,
                    CubemapFace.Unknown, cascadeIndex);
                cmdBuffer.SetRenderTarget(cascadeTarget);
                cmdBuffer.ClearRenderTarget(true, false, Color.black);
                shadowRenderParameters.renderTargetDepthSlice = cascadeIndex;
                // Lets ShadowRenderer know when it is drawing the final cascade.
                shadowRenderParameters.isLastShadowCascade = cascadeIndex == cascadeCount - 1;

                bool cascadeDrawn = DrawCascade(context, cmdBuffer, light, cascadeIndex, cascadeCount, splitRatios,
                    camera, cullingResults, ref shadowRenderParameters);
                anyShadowsDrawn |= cascadeDrawn;

                cmdBuffer.EndSample("Shadow Cascade");
            }

            // Takes the view matrix from the last cascade that ShouldRenderCascade fitted; if none
            // fitted, the struct's default remains.
            _shadowViewMatrix = shadowRenderParameters.viewMatrix;

            SetShadowKeyword(cmdBuffer, anyShadowsDrawn, ref moduleParams);
            if (anyShadowsDrawn)
            {
                // Example: a softShadowAmount of 5 gives 0.5, which is sent as SunSize.
                float sceneMultiplier = light.softShadowAmount * 0.1f;

                // The buffer is uploaded only when something was drawn; otherwise the keywords are
                // disabled and older buffer contents are left in place.
                UpdateGPUParameters(cmdBuffer, camera, sceneMultiplier);
            }

            DrasarioSRPProfileMarker.End(ref _marker, cmdBuffer);

            return true;
        }

        /// <summary>
        /// Fits the cascade's view, projection and culling split to the camera (split ratios,
        /// cascade resolution, and the cascade's near plane offset). False when the light has no
        /// shadow volume for this cascade. Each cascade fills its own whole array slice.
        /// </summary>
        private bool ShouldRenderCascade(in CullingResults cullingResults, in LightData light, int cascadeIndex, int cascadeCount,
            Vector3 splitRatios, ref ShadowRenderParameters shadowRenderParameters)
        {
            int resolution = _directionalShadowQuality.cascadeResolution;
            // nearPlaneOffset is indexed by cascade, so it must hold at least cascadeCount
            // entries.
            if (!cullingResults.ComputeDirectionalShadowMatricesAndCullingPrimitives(shadowRenderParameters.unityLightIndex,
                    cascadeIndex, cascadeCount, splitRatios, resolution, _directionalShadowQuality.nearPlaneOffset[cascadeIndex],
                    out Matrix4x4 viewMatrix, out Matrix4x4 projectionMatrix, out ShadowSplitData splitData))
                return false;

            shadowRenderParameters.viewMatrix = viewMatrix;
            shadowRenderParameters.projectionMatrix = projectionMatrix;
            shadowRenderParameters.splitData = splitData;
            shadowRenderParameters.viewport = new Rect(0f, 0f, 1f, 1f);
            shadowRenderParameters.pixelRect = new Rect(0f, 0f, resolution, resolution);
            return true;
        }

        /// <summary>
        /// Uses the same fit as DrawCascade but stores nothing, so PrepareShadows leaves the matrix
        /// and sphere arrays untouched.
        /// </summary>
        private void PrepareCascade(ref ScriptableRenderContext context, CullingResults cullingResults, CommandBuffer cmdBuffer,
            in LightData light, int cascadeIndex, int cascadeCount, Vector3 splitRatios, ref ShadowRenderParameters shadowRenderParameters)
        {
            if (ShouldRenderCascade(in cullingResults, in light, cascadeIndex, cascadeCount, splitRatios, ref shadowRenderParameters))
            {
                ShadowRenderer.PrepareShadows(ref context, in cullingResults, cmdBuffer, in shadowRenderParameters);
            }
        }

        /// <summary>
        /// Fills slot cascadeIndex of the three arrays that UpdateGPUParameters reads; when the fit
        /// fails, that slot keeps its earlier value.
        /// </summary>
        private bool DrawCascade(ScriptableRenderContext context, CommandBuffer cmdBuffer, in LightData light,
            int cascadeIndex, int cascadeCount, Vector3 splitRatios, Camera camera,
            in CullingResults cullingResults, ref ShadowRenderParameters shadowRenderParameters)
        {
            if (!ShouldRenderCascade(in cullingResults, in light, cascadeIndex, cascadeCount, splitRatios, ref shadowRenderParameters))
                return false;

            ShadowRenderResult shadowRenderResult = ShadowRenderer.DrawShadows(ref context, in cullingResults, cmdBuffer, in shadowRenderParameters);

            _shadowProjectionMatrices[cascadeIndex] = shadowRenderParameters.projectionMatrix;
            // Stored in camera-relative space to match the split spheres that UpdateGPUParameters
            // converts the same way.
            _shadowMatrices[cascadeIndex] = GraphicsHelper.WorldToCameraRelativeSpace(shadowRenderResult.shadowMatrix, camera);
            _cascadesCullingSpheres[cascadeIndex] = shadowRenderParameters.splitData.cullingSphere;
            
            return true;
        }
        
        /// <summary>
        /// When shadows are disabled, nothing is freed, so the texture and buffer from earlier
        /// settings stay allocated.
        /// </summary>
        public void OnQualityChanged(ShadowQuality shadowQuality, bool useReflectionsSettings)
        {
            _shadowQuality = shadowQuality;
            _directionalShadowQuality = _shadowQuality.DirectionalShadowSettings;

            if (_directionalShadowQuality.enabled)
            {
                int cascadeCount = (int)_directionalShadowQuality.cascadesLayout;
                int cascadeResolution = _directionalShadowQuality.cascadeResolution;

                // Verify if shadowmaps should be recreated.
                GraphicsFormat depthBufferFormat = _directionalShadowQuality.depthBufferFormat == ShadowQuality.DepthBufferFormat.Depth32Bits ? GraphicsFormat.D32_SFloat :
                    _directionalShadowQuality.depthBufferFormat == ShadowQuality.DepthBufferFormat.Depth24Bits ? GraphicsFormat.D24_UNorm : GraphicsFormat.D16_UNorm;
                if (_shadowmapRenderTexture == null || _shadowmapRenderTexture.width != cascadeResolution || _shadowmapRenderTexture.height != cascadeResolution
                    || _shadowmapRenderTexture.volumeDepth != cascadeCount || _shadowmapRenderTexture.depthStencilFormat != depthBufferFormat)
                {
                    // The old texture is disposed before its replacement is made, so the two never
                    // coexist.
                    GraphicsHelper.DisposeRenderTexture(ref _shadowmapRenderTexture);
                    _shadowmapRenderTexture = new RenderTexture(ShadowRenderer.GetShadowRenderTextureDescriptor(cascadeResolution, cascadeResolution, cascadeCount, _directionalShadowQuality.depthBufferFormat))
                    {
                        name = "Directional Shadowmap",
                        hideFlags = HideFlags.HideAndDontSave
                    };
                }
                
                if (_constantsBuffer == null)
                {
                    _constantsBuffer = new ComputeBuffer(1, DirectionalParameters.Stride, ComputeBufferType.Constant) {name = "_constantsBuffer"};
                }
            }
        }
        
        /// <summary>
        /// All four shadow matrices and biases are copied whatever the cascade count; until drawn,
        /// matrix slots are the zero matrices from field initialisation.
        /// </summary>
        private void UpdateGPUParameters(CommandBuffer cmdBuffer, Camera camera, float sunSize)
        {
            int cascadesCount = (int)_directionalShadowQuality.cascadesLayout;
            cmdBuffer.SetGlobalTexture(Uniforms.ShadowMapBuffer, _shadowmapRenderTexture);

            Matrix4x4 biasScaledShadowMatrix0 = _shadowMatrices[0];
            Matrix4x4 biasScaledShadowMatrix1 = _shadowMatrices[1];
            Matrix4x4 biasScaledShadowMatrix2 = _shadowMatrices[2];
            Matrix4x4 biasScaledShadowMatrix3 = _shadowMatrices[3];

            // Returns the shared scratch array, whose contents the next call overwrites.
            Vector4[] shadowNormalBiases = GetCascadeBiasArray(_directionalShadowQuality);

            Vector4 shadowParameters = GetShadowParameters(_directionalShadowQuality);

            float shadowMapRange = 0.0f;
            // Takes, over the cascades in use, the largest distance from the camera to a sphere's
            // far edge. Example: a centre 30 m away with radius 20 gives 50, stored as 2500.
            for (int cascadeIndex = 0; cascadeIndex < cascadesCount; cascadeIndex++)
            {
                float previousMapRange = shadowMapRange;

                Vector3 cameraPosition = GraphicsHelper.WorldToCameraRelativeSpace(_cascadesCullingSpheres[cascadeIndex], camera);
                shadowMapRange = Mathf.Max(previousMapRange, cameraPosition.magnitude + _cascadesCullingSpheres[cascadeIndex].w);
            }

            DirectionalParameters directionalParameters = new DirectionalParameters
            {
                BiasScaledShadowMatrix0 = biasScaledShadowMatrix0,
                BiasScaledShadowMatrix1 = biasScaledShadowMatrix1,
                BiasScaledShadowMatrix2 = biasScaledShadowMatrix2,
                BiasScaledShadowMatrix3 = biasScaledShadowMatrix3,
                
                ShadowParameters = shadowParameters,

                ShadowNormalBiases0 = shadowNormalBiases[0],
                ShadowNormalBiases1 = shadowNormalBiases[1],
                ShadowNormalBiases2 = shadowNormalBiases[2],
                ShadowNormalBiases3 = shadowNormalBiases[3],

                CascadeShadowSplitSpheres0 = new float4(GraphicsHelper.WorldToCameraRelativeSpace(_cascadesCullingSpheres[0], camera), _cascadesCullingSpheres[0].w * _cascadesCullingSpheres[0].w),
                CascadeShadowSplitSpheres1 = cascadesCount < 2 ? Vector4.zero : (Vector4)new float4(GraphicsHelper.WorldToCameraRelativeSpace(_cascadesCullingSpheres[1], camera), _cascadesCullingSpheres[1].w * _cascadesCullingSpheres[1].w),
                CascadeShadowSplitSpheres2 = cascadesCount < 3 ? Vector4.zero : (Vector4)new float4(GraphicsHelper.WorldToCameraRelativeSpace(_cascadesCullingSpheres[2], camera), _cascadesCullingSpheres[2].w * _cascadesCullingSpheres[2].w),
                CascadeShadowSplitSpheres3 = cascadesCount < 4 ? Vector4.zero : (Vector4)new float4(GraphicsHelper.WorldToCameraRelativeSpace(_cascadesCullingSpheres[3], camera), _cascadesCullingSpheres[3].w * _cascadesCullingSpheres[3].w),
                CascadeShadowBlendBorders = _directionalShadowQuality.cascadesBlendBorders,

                CascadeCount = cascadesCount,
                SunSize = sunSize,
                FilteringSize = _directionalShadowQuality.filteringSize,
                ShadowMapRangeSquared = shadowMapRange * shadowMapRange
            };

            // The struct is copied into the native array because SetBufferData takes a
            // NativeArray.
            _directionalParameters[0] = directionalParameters;
            
            cmdBuffer.SetBufferData(_constantsBuffer, _directionalParameters);
            // Binds the whole buffer, from offset 0 for Stride bytes, globally under
            // _DirectionalLightShadows.
            cmdBuffer.SetGlobalConstantBuffer(_constantsBuffer, Uniforms.DirectionalLightShadowsConstants, 0, DirectionalParameters.Stride);
        }

        /// <summary>
        /// With shadows drawn, exactly one keyword is enabled: the plain one for NoCascades and the
        /// cascaded one otherwise. Without shadows, both are disabled.
        /// </summary>
        private void SetShadowKeyword(CommandBuffer cmdBuffer, bool value, ref GraphicsModuleParams moduleParams)
        {
            if (value)
            {
                // Reads the layout from _shadowQuality rather than the cached
                // _directionalShadowQuality; both are assigned together in OnQualityChanged.
                bool cascades = _shadowQuality.DirectionalShadowSettings.cascadesLayout != ShadowLayout.NoCascades;
                moduleParams.SetKeyword(Keywords.ShadowMapKeyword, !cascades, cmdBuffer);
                moduleParams.SetKeyword(Keywords.CascadedShadowMapKeyword, cascades, cmdBuffer);
            }
            else
            {
                moduleParams.DisableKeyword(Keywords.ShadowMapKeyword, cmdBuffer);
                moduleParams.DisableKeyword(Keywords.CascadedShadowMapKeyword, cmdBuffer);
            }
        }

        /// <summary>
        /// Places the x, y, z and w components of cascadesNormalBias into cascades 0 to 3
        /// respectively.
        /// </summary>
        private Vector4[] GetCascadeBiasArray(ShadowQuality.DirectionalLightShadowSettings directionalShadowSettings)
        {
            _cascadeNormalBiasArray[0] = new Vector4(directionalShadowSettings.cascadesNormalBias.x, 0, 0, 0);
            _cascadeNormalBiasArray[1] = new Vector4(directionalShadowSettings.cascadesNormalBias.y, 0, 0, 0);
            _cascadeNormalBiasArray[2] = new Vector4(directionalShadowSettings.cascadesNormalBias.z, 0, 0, 0);
            _cascadeNormalBiasArray[3] = new Vector4(directionalShadowSettings.cascadesNormalBias.w, 0, 0, 0);
            
            return _cascadeNormalBiasArray;
        }

        /// <summary>
        /// With fade on, the result is the distance and the fade ratio. With fade off, the distance
        /// is widened by 1.25 and the ratio is 1, so 100 m becomes (125, 1, 0, 0).
        /// </summary>
        private static Vector4 GetShadowParameters(ShadowQuality.DirectionalLightShadowSettings directionalShadowSettings)
        {
            return new Vector4(directionalShadowSettings.shadowFade ? directionalShadowSettings.shadowDistanceInMeter : directionalShadowSettings.shadowDistanceInMeter * 1.25f,
                directionalShadowSettings.shadowFade ? directionalShadowSettings.shadowFadeRatio : 1.0f, 0.0f, 0.0f);
        }

        /// <summary>
        /// Returns the full unit viewport whatever the arguments, matching the whole slice each
        /// cascade owns.
        /// </summary>
        private static Rect GetViewport(int cascadeIndex, int cascadeCount)
        {
            Rect viewport = new Rect(0.0f, 0.0f, 1.0f, 1.0f);

            return viewport;
        }

        /// <summary>
        /// An orthographic camera gets the full 0.4. A perspective one gets 0.4 scaled by 1 -
        /// fov/180, clamped to [0, 1]; for example, fov 60 gives about 0.267.
        /// </summary>
        private static float CalculateShadowSphereOffset(bool orthographic, float fov)
        {
            const float shadowSphereOffset = 0.4f;
            if (orthographic)
            {
                return shadowSphereOffset;
            }
            else
            {
                float t = math.clamp(1.0f - fov / 180.0f, 0.0f, 1.0f);
                return shadowSphereOffset * t;
            }
        }

        /// <summary>
        /// Maps PCF3 to 3 and PCF5 to 5, and blue noise to filteringSize; any other filtering gives
        /// 0.
        /// </summary>
        private static float GetDirectionalGuardPixels(ShadowQuality quality)
        {
            float guardScale = 0;
            switch (quality.ScreenSpaceShadowsFiltering)
            {
                case ShadowMapFiltering.PCF3Taps: { guardScale = 3f; break; }
                case ShadowMapFiltering.PCF5Taps: { guardScale = 5f; break; }
                case ShadowMapFiltering.BlueNoise: { guardScale = quality.DirectionalShadowSettings.filteringSize; break; }
            }
            return guardScale;
        }

        /// <summary>
        /// Entries past cascadeCount - 1 are 1, so unused splits reach the full shadow distance.
        /// </summary>
        private static Vector3 GetSplitRatios(ShadowQuality.DirectionalLightShadowSettings directionalShadowSettings)
        {
            // If automatic, calculate the splitting ratios
            if (directionalShadowSettings.automaticCascadeSize)
            {
                return GetAutomaticSplitRatios(directionalShadowSettings);
            }
            else // Use the custom splitting ratios
            {
                return GetCustomSplitRatios(directionalShadowSettings);
            }
        }
        
        /// <summary>
        /// Blends a logarithmic and a linear split by lambda: 0 is fully logarithmic and 1 fully
        /// linear. Example: 100 m, two cascades, lambda 0.5 gives p = 0.5, log 1, linear 50.005,
        /// distance 25.5025 and ratio 0.255.
        /// </summary>
        private static Vector3 GetAutomaticSplitRatios(ShadowQuality.DirectionalLightShadowSettings directionalShadowSettings)
        {
            Vector3 splitRatios = Vector3.one;
            const float minCascadeDistance = 0.01f;

            int cascadesCount = (int) directionalShadowSettings.cascadesLayout;
            float range = directionalShadowSettings.shadowDistanceInMeter;
            float lambda = directionalShadowSettings.automaticCascadeLambda;
            float distanceRatio = range / minCascadeDistance;
            // Starts at 1 and stops before cascadesCount, so only the inner boundaries are
            // computed and the last cascade ends at the full range.
            for (int i = 1; i < cascadesCount; i++)
            {
                float p = i / (float)cascadesCount;
                float log = minCascadeDistance * Mathf.Pow(distanceRatio, p);
                float linear = minCascadeDistance + (range - minCascadeDistance) * p;
                float distance = Mathf.Lerp(log, linear, lambda);
                splitRatios[i - 1] = distance / directionalShadowSettings.shadowDistanceInMeter;
            }

            return splitRatios;
        }

        
        /// <summary>
        /// Unknown layouts fall through to NoCascades, and split entries past the layout are set to
        /// 1.
        /// </summary>
        private static Vector3 GetCustomSplitRatios(ShadowQuality.DirectionalLightShadowSettings directionalShadowSettings)
        {
            switch (directionalShadowSettings.cascadesLayout)
            {
                case ShadowLayout.FourCascades:
                    return directionalShadowSettings.cascadesSize;
                case ShadowLayout.ThreeCascades:
                    return new Vector3(directionalShadowSettings.cascadesSize.x, directionalShadowSettings.cascadesSize.y, 1.0f);
                case ShadowLayout.TwoCascades:
                    return new Vector3(directionalShadowSettings.cascadesSize.x, 1.0f, 1.0f);
                default:
                case ShadowLayout.NoCascades:
                    return new Vector3(1.0f, 1.0f, 1.0f);
            }
        }

        /// <summary>
        /// Crosses with forward unless the normal is almost parallel to z, where the cross product
        /// would collapse, and then uses right; the normalised result is perpendicular to the
        /// normal.
        /// </summary>
        private static Vector3 CreateTangentVector(Vector3 normal)
        {
            Vector3 upVector = math.abs(normal.z) < 0.99999f ? Vector3.forward : Vector3.right;
            Vector3 tangentDirection = Vector3.Cross(upVector, normal);
            return Vector3.Normalize(tangentDirection);
        }

        private static float ComputeLightSpaceSunSize(in LightData light, float sunSize, ref ShadowRenderParameters shadowRenderParameters)
        {
            // c2 is the light's local z axis in world space, and it is negated to get the light
            // direction.
            Vector3 lightDirection = -light.localToWorldMatrix.c2.xyz;
            Vector3 worldSpaceLightSunPoint = Vector3.Normalize(lightDirection) + CreateTangentVector(lightDirection) * sunSize;

            // The Vector3 is promoted to a Vector4 with w = 0, so the view matrix rotates it
            // without translating it.
            Vector3 viewSunPoint = shadowRenderParameters.viewMatrix * worldSpaceLightSunPoint;
            // The ratio of the lateral offset to the depth is the tangent of the angle the offset
            // point subtends in light view space.
            return new Vector2(viewSunPoint.x, viewSunPoint.y).magnitude / viewSunPoint.z;
        }
    }
}

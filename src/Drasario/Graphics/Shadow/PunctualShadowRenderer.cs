/*
 * Renders shadow maps for spot and area lights into one shared depth atlas and publishes per-light
 * slot indices, per-slot shadow matrices and per-slot viewport rects to shaders. OnQualityChanged
 * must run first: it builds the atlas, the compute buffers and the per-light arrays. Each frame,
 * PrepareShadows asks the atlas for slots, chooses which shadows need redrawing, orders them by
 * weight, caps how many are drawn and prepares culling. DrawShadows then draws that same range,
 * stores matrices and rects, uploads them and ends the atlas frame. The two calls share state
 * through _preparedShadows, _preparedShadowsCount and _renderShadowsCount, so DrawShadows must
 * follow PrepareShadows within the same frame.
 */
using System.Runtime.InteropServices;
using Drasario.Common;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace Drasario.Graphics.Shadow
{
    public class PunctualShadowRenderer
    {
        #region Static Fields

        /// <summary>
        /// Shader pass indices in _material. Pass 0 copies an atlas region into the temporary
        /// texture, and pass 1 copies it back into a slot.
        /// </summary>
        private static readonly int _CopySlotToTemporaryPass = 0;
        private static readonly int _CopyTemporaryToSlotPass = 1;

        /// <summary>
        /// Upper clamp for the distance term in GetWeight, and the bonus added to lights that do
        /// not use shadow caching.
        /// </summary>
        private static readonly float _MaximumWeight = 1000.0f;
        private static readonly string Identifier = "PunctualShadowRenderer";
        /// <summary>
        /// These four are static, so every instance shares them. OnQualityChanged recreates them
        /// when sizes or formats change.
        /// </summary>
        private static RenderTexture _shadowAtlasRenderTexture = null;
        private static ComputeBuffer _spotlightShadowMatricesBuffer = null;
        private static ComputeBuffer _spotlightShadowRectsBuffer = null;
        private static ComputeBuffer _spotlightShadowIndicesBuffer = null;

        #endregion

        #region Private Fields and Properties

        private GraphicsShadowAtlas         _shadowAtlas;
        /// <summary>
        /// Shadow matrix per atlas slot, as returned by the last draw of that slot, before it is
        /// made relative to a camera.
        /// </summary>
        private Matrix4x4[]                 _spotlightShadowWorldMatrices;
        /// <summary>
        /// Camera-relative copy of each slot's matrix, rebuilt for the current camera and uploaded
        /// to the GPU.
        /// </summary>
        private Matrix4x4[]                 _spotlightShadowMatrices;
        /// <summary>
        /// Per-slot viewport as (min.x, min.y, max.x, max.y).
        /// </summary>
        private Vector4[]                   _spotlightShadowRects;
        /// <summary>
        /// Atlas slot index for each light of the current list, or -1 when the light has no usable
        /// shadow this frame.
        /// </summary>
        private int[]                       _slotIndicesCache;
        /// <summary>
        /// Candidates built by PrepareShadows and read by DrawShadows. The first
        /// _preparedShadowsCount entries are valid.
        /// </summary>
        private ShadowData[]                _preparedShadows;
        /// <summary>
        /// Used by QuickSort as its explicit stack of low/high index pairs.
        /// </summary>
        private int[]                       _scratchBuffer;
        /// <summary>
        /// True once any light obtains a slot this frame. It drives the shader keyword and the GPU
        /// upload.
        /// </summary>
        private bool                        _enableSpotShadowKeyword = false;
        private int                         _preparedShadowsCount = 0;
        /// <summary>
        /// Number of prepared shadows actually drawn this frame, taken from the top end of
        /// _preparedShadows.
        /// </summary>
        private int                         _renderShadowsCount = 0;
        private DrasarioSRPProfileMarker        _marker;

        private ShadowQuality                   _shadowQuality;
        private ShadowQuality.SpotlightShadowSettings _spotlightShadowSettings;

        private Mesh                    _blitMesh;
        private Material                _material;

        #endregion

        #region Public Methods

        /// <summary>
        /// Needs a shader that provides the two copy passes used by the static-cache compositing in
        /// RenderShadowForLight.
        /// </summary>
        public PunctualShadowRenderer(Shader copyShadowAtlasSlotShader)
        {
            // Create the blit mesh
            _blitMesh = GraphicsHelper.GetBlitMesh(true);

            // Create the material
            _material = new (copyShadowAtlasSlotShader);

            DrasarioSRPProfileMarker.Create(ref _marker, ShadowDebugger.MarkerPunctualName);
        }

        /// <summary>
        /// Frees per-instance objects only. The static atlas texture and compute buffers stay
        /// allocated.
        /// </summary>
        public void Release()
        {
            DrasarioSRPProfileMarker.Destroy(ref _marker);

            _spotlightShadowMatrices = null;
            _spotlightShadowWorldMatrices = null;
            _spotlightShadowRects = null;
            if (_shadowAtlas != null)
            {
                _shadowAtlas.Dispose();
                _shadowAtlas = null;
            }

            if (_blitMesh != null)
            {
                Object.DestroyImmediate(_blitMesh);
                _blitMesh = null;
            }
            GraphicsHelper.DisposeMaterial(ref _material);
        }

        /// <summary>
        /// Reports readiness by whether the copy material and its shader exist.
        /// </summary>
        public bool IsCreated()
        {
            return _material != null && _material.shader != null;
        }

        public void PrepareShadows(ref ScriptableRenderContext context, in CullingResults cullingResults, CommandBuffer cmdBuffer, in ShadowedLights lights, Camera camera, bool useRenderingLayerMaskTest)
        {
            // The atlas is null until OnQualityChanged enables spot shadows, so this also covers
            // the disabled case.
            if (lights.LightCount == 0 || _shadowAtlas == null)
            {
                return;
            }

            DrasarioSRPProfileMarker.Begin(ref _marker, cmdBuffer);

            _enableSpotShadowKeyword = false;
            GraphicsModuleDebugger<ShadowDebugger>.IsEnabled();
            // Opens the atlas frame. DrawShadows closes it with EndFrame.
            _shadowAtlas.BeginFrame();

            var shadowRenderParameters = new ShadowRenderParameters
            {
                camera = camera,
                useRenderingLayerMaskTest = useRenderingLayerMaskTest,
                renderTarget = _shadowAtlasRenderTexture,
                cullingProjectionType = BatchCullingProjectionType.Perspective,
                objectFilter = ShadowObjectsFilter.AllObjects
            };
            // Tangent of half the camera field of view, passed as the halfScreenViewHeight
            // argument. For example, a 60 degree field of view gives tan(30°) ≈ 0.577.
            float halfScreenViewHoriz = Mathf.Tan(Mathf.Deg2Rad * (camera.fieldOfView / 2.0f));
            // Reflection cameras skip the sort and the per-frame cap below, so every prepared
            // shadow is drawn for them.
            bool skipNextFrames = camera.cameraType == CameraType.Reflection;

            Vector3 cameraPosition = camera.transform.position;

            _preparedShadowsCount = 0;
            for (int i = 0; i < lights.LightCount; i++)
            {
                // Every light starts without a slot. Lights that fail preparation keep -1 in the
                // uploaded index buffer.
                _slotIndicesCache[i] = -1;
                int lightIndex = lights.LightIndices[i];
                // A ref into the manager's storage, so later writes such as ShouldRenderShadowMap
                // land on the stored light.
                ref LightData light = ref GraphicsObjectManager<LightsManager, LightData, DrasarioLight>.Get(lightIndex);
                int unityLightIndex = lights.UnityLightIndices[i];
                PrepareShadowResult result = PrepareShadowForLight(ref light, cameraPosition, halfScreenViewHoriz, out int mainSlotIndex, out int staticSlotIndex, out float viewRatio);
                if (result == PrepareShadowResult.Success)
                {
                    _enableSpotShadowKeyword = true;

                    ref var slot = ref _shadowAtlas[mainSlotIndex];
                    // A light that got a slot but needs no redraw reuses the slot's last drawn
                    // matrix, re-expressed for this camera, and its current viewport.
                    if (NeedRenderingThisFrame(in light, ref slot))
                    {
                        ShadowData data = new ()
                        {
                            id = i,
                            lightId = lightIndex,
                            unityLightId = unityLightIndex,
                            mainSlotId = mainSlotIndex,
                            staticSlotId = staticSlotIndex,
                            weight = GetWeight(in light, ref slot, viewRatio, _spotlightShadowSettings.heuristic)
                        };
                        // Only lights that must be redrawn become candidates for sorting and the
                        // per-frame cap.
                        _preparedShadows[_preparedShadowsCount++] = data;
                    }
                    else
                    {
                        _spotlightShadowMatrices[mainSlotIndex] = GraphicsHelper.WorldToCameraRelativeSpace(_spotlightShadowWorldMatrices[mainSlotIndex], camera);
                        _spotlightShadowRects[mainSlotIndex] = new Vector4(slot.viewport.min.x, slot.viewport.min.y, slot.viewport.max.x, slot.viewport.max.y);
                        _slotIndicesCache[i] = mainSlotIndex;
                    }
                }
            }
            _renderShadowsCount = _preparedShadowsCount;

            if (!skipNextFrames)
            {
                // Sorts ascending by weight, so the highest weights end at the top of the array,
                // where drawing starts.
                if (_preparedShadowsCount > 1)
                {
                    QuickSort(ref _preparedShadows, ref _scratchBuffer, _preparedShadowsCount);
                }
                // Example: 7 candidates with maximumPerFrame 4 draw indices 6 down to 3. Indices 0
                // to 2 are deferred to a later frame.
                _renderShadowsCount = Mathf.Min(_preparedShadowsCount, _spotlightShadowSettings.maximumPerFrame);
                // Deferred shadows whose slot already holds content fall back to their last drawn
                // matrix and rect. A deferred new slot has nothing drawn, so its light stays at
                // -1.
                for (int i = 0; i < _preparedShadowsCount - _renderShadowsCount; i++)
                {
                    ShadowData shadowData = _preparedShadows[i];
                    ref var slot = ref _shadowAtlas[shadowData.mainSlotId];
                    if (!slot.IsNewSlot)
                    {
                        _spotlightShadowMatrices[shadowData.mainSlotId] = GraphicsHelper.WorldToCameraRelativeSpace(_spotlightShadowWorldMatrices[shadowData.mainSlotId], camera);
                        _spotlightShadowRects[shadowData.mainSlotId] = new Vector4(slot.viewport.min.x, slot.viewport.min.y, slot.viewport.max.x, slot.viewport.max.y);
                        _slotIndicesCache[shadowData.id] = shadowData.mainSlotId;
                    }
                }
            }

            // Prepare the shadows
            for (int i = _preparedShadowsCount - 1; i >= _preparedShadowsCount - _renderShadowsCount; i--)
            {
                // Walks the same top-down range that DrawShadows later draws, highest weight
                // first.
                ShadowData shadowData = _preparedShadows[i];
                ref LightData light = ref GraphicsObjectManager<LightsManager, LightData, DrasarioLight>.Get(shadowData.lightId);

                // The light's rendering layer mask is reinterpreted bit for bit as uint.
                shadowRenderParameters.renderingLayerMask = math.asuint(light.renderingLayerMask);

                ShadowRenderer.PrepareShadows(ref context, in cullingResults, cmdBuffer, in shadowRenderParameters);
            }

            DrasarioSRPProfileMarker.End(ref _marker, cmdBuffer);
        }

        public bool DrawShadows(ref ScriptableRenderContext context, CommandBuffer cmdBuffer, in ShadowedLights lights, Camera camera, in CullingResults cullingResults, bool useRenderingLayerMaskTest, ref GraphicsModuleParams moduleParams)
        {
            // Same early-out as PrepareShadows. Returning false tells the caller that no spot
            // shadows are active.
            if (lights.LightCount == 0 || _shadowAtlas == null)
            {
                return false;
            }

            var shadowRenderParameters = new ShadowRenderParameters
            {
                camera = camera,
                useRenderingLayerMaskTest = useRenderingLayerMaskTest,
                renderTarget = _shadowAtlasRenderTexture,
                cullingProjectionType = BatchCullingProjectionType.Perspective,
                objectFilter = ShadowObjectsFilter.AllObjects
            };

            DrasarioSRPProfileMarker.Begin(ref _marker, cmdBuffer);
            // This hardware depth and slope bias applies to every shadow drawn below.
            cmdBuffer.SetGlobalDepthBias(_spotlightShadowSettings.hwDepthBias, _spotlightShadowSettings.hwSlopeBias);
            // This range and the array order depend on the values PrepareShadows left behind.
            for (int i = _preparedShadowsCount - 1; i >= _preparedShadowsCount - _renderShadowsCount; i--)
            {
                ShadowData shadowData = _preparedShadows[i];
                ref var slot = ref _shadowAtlas[shadowData.mainSlotId];
                // A static slot index of -1 means the light has no static cache slot. The draw
                // then clears the slot and renders all objects.
                bool shadowHasStaticContentCached = shadowData.staticSlotId != -1;

                ref LightData light = ref GraphicsObjectManager<LightsManager, LightData, DrasarioLight>.Get(shadowData.lightId);
                // Unity shadow casters are drawn only when the culling results report caster
                // bounds for this light.
                shadowRenderParameters.drawUnityShadows = cullingResults.GetShadowCasterBounds(shadowData.unityLightId, out Bounds bounds);
                shadowRenderParameters.renderingLayerMask = math.asuint(light.renderingLayerMask);
                RenderShadowForLight(ref context, cmdBuffer, camera, ref light, shadowData.unityLightId, cullingResults, shadowRenderParameters,
                    shadowData.mainSlotId, shadowData.staticSlotId, shadowHasStaticContentCached);

                // Store the view matrix and viewport for this slot to use in the shader for this frame
                _spotlightShadowMatrices[shadowData.mainSlotId] = GraphicsHelper.WorldToCameraRelativeSpace(_spotlightShadowWorldMatrices[shadowData.mainSlotId], camera);
                _spotlightShadowRects[shadowData.mainSlotId] = new Vector4(slot.viewport.min.x, slot.viewport.min.y, slot.viewport.max.x, slot.viewport.max.y);
                // Publishes the slot for this light's position in the list, since id is the index
                // into _slotIndicesCache.
                _slotIndicesCache[shadowData.id] = shadowData.mainSlotId;

                // Clears the on-demand request, so a non-realtime light is redrawn again only when
                // its slot is new or the flag is set again.
                light.ShouldRenderShadowMap = false;
            }
            // The keyword is set on every call and is enabled only when some light obtained a slot
            // in PrepareShadows.
            moduleParams.SetKeyword(Keywords.SpotlightShadowMapKeyword, _enableSpotShadowKeyword, cmdBuffer);

            if (_enableSpotShadowKeyword)
            {
                UpdateGPUParameters(cmdBuffer, _slotIndicesCache, lights.LightCount);
            }
            _shadowAtlas.EndFrame();

            DrasarioSRPProfileMarker.End(ref _marker, cmdBuffer);
            return _enableSpotShadowKeyword;
        }
        
        /// <summary>
        /// Outcome of PrepareShadowForLight. Only Success makes PrepareShadows use the light, and
        /// any other value skips it.
        /// </summary>
        private enum PrepareShadowResult
        {
            NoSlotAvailable,
            LightInvalid,
            LightCulled,
            Success,
        }
        
        /// <summary>
        /// One shadow to redraw, carried from PrepareShadows to DrawShadows. id indexes the light
        /// list and _slotIndicesCache, and lightId indexes the light manager.
        /// </summary>
        private struct ShadowData
        {
            public int id;
            public int lightId;
            public int unityLightId;
            public int  mainSlotId;
            public int  staticSlotId;
            public float weight;
        }

        /// <summary>
        /// Accepts only spot and area lights with a shadow type. It picks a resolution from screen
        /// coverage, then obtains a main slot and, when caching applies, a static slot of the same
        /// depth.
        /// </summary>
        private PrepareShadowResult PrepareShadowForLight(ref LightData light, Vector3 cameraPosition, float halfScreenViewHeight, out int mainSlotIndex, out int staticSlotIndex, out float viewRatio)
        {
            mainSlotIndex = -1;
            staticSlotIndex = -1;
            viewRatio = 0;
            // Other light types, or lights with shadowType None, never reach the atlas.
            if ((light.type != DrasarioLightType.Spot && light.type != DrasarioLightType.Area) || light.shadowType == ShadowType.None)
            {
                return PrepareShadowResult.LightInvalid;
            }
            
            // A light below the lowest LOD ratio is culled before any slot is requested.
            if (!ComputeShadowMapSize(in light, cameraPosition, halfScreenViewHeight, _spotlightShadowSettings.lodRatios, out ShadowMapSize size, out viewRatio))
            {
                return PrepareShadowResult.LightCulled;
            }

            // Ask for a cached slot for the current shadow resolution
            if (!_shadowAtlas.TryGetSlot(ref light.shadowAtlasHandle, (int)size / 2, out mainSlotIndex))
            {
                return PrepareShadowResult.NoSlotAvailable;
            }
            
            // If the shadow uses static caching also ask for a slot for the static content.
            if (_spotlightShadowSettings.shadowCaching && light.useShadowsCaching 
                && light.shadowMapRefreshMode == ShadowMapRefreshMode.Realtime && !_shadowAtlas.TryGetSlot(ref light.shadowAtlasStaticHandle, _shadowAtlas[mainSlotIndex].depth, out staticSlotIndex, false))
            {
                return PrepareShadowResult.NoSlotAvailable;
            }

            return PrepareShadowResult.Success;
        }

        /// <summary>
        /// Builds the light's matrices, prepares the slot contents by compositing cached static
        /// depth or clearing, draws the casters and records the resulting shadow matrix.
        /// </summary>
        private void RenderShadowForLight(ref ScriptableRenderContext context, CommandBuffer cmdBuffer, Camera camera, ref LightData light, 
            int unityLightIndex, in CullingResults cullingResults, ShadowRenderParameters shadowRenderParameters, int mainSlotIndex, 
            int staticSlotIndex, bool separateStatics)
        {
            ref var shadowAtlasSlot = ref _shadowAtlas[mainSlotIndex];

            shadowRenderParameters.unityLightIndex = unityLightIndex;

            // The slot viewport scaled to pixel units of the atlas texture.
            var viewRect = ShadowUtility.GetScaledViewport(shadowAtlasSlot.viewport, _shadowAtlasRenderTexture);
            float normalBias = _spotlightShadowSettings.normalBias;
            // Compute the view matrix, projection matrix and culling primitive informations.
            if (light.type == DrasarioLightType.Spot)
            {
                // Wider filters need more guard pixels so that filtering taps stay inside the
                // slot.
                float guard_pixels = GetPunctualGuardPixels(_shadowQuality);
                ComputeSpotShadowMatricesAndCullingPrimitives(light.localToWorldMatrix, guard_pixels, light.range,
                    light.spotAngle, 1.0f /* aspect ratio */, viewRect.size, normalBias,
                    out shadowRenderParameters.viewMatrix, out shadowRenderParameters.projectionMatrix,
                    out shadowRenderParameters.splitData);
            }
            else
            {
                // DrawShadows only passes lights that PrepareShadowForLight accepted, which are
                // spot or area lights, so this branch handles area lights.
                if (light.type != DrasarioLightType.Area)
                {
                    Drasario.Common.Logger.LogWarning(GetType().ToString(), "Punctual Light Shadows are only supported for Spot and Area lights.");
                }
                ComputeRectangleAreaShadowMatricesAndCullingPrimitives(light.localToWorldMatrix, light.range,
                    light.areaShadowConeAngle, light.shapeSize, viewRect.size, normalBias,
                    out shadowRenderParameters.viewMatrix, out shadowRenderParameters.projectionMatrix,
                    out shadowRenderParameters.splitData);
            }

            
            // Set when the light has a static cache slot: static casters live in their own slot
            // and are composited before dynamic casters are drawn.
            if (separateStatics)
            {
                ref var staticShadowSlot = ref _shadowAtlas[staticSlotIndex];
                var staticViewRect = ShadowUtility.GetScaledViewport(staticShadowSlot.viewport, _shadowAtlasRenderTexture);
                // Start by drawing new static data if necessary
                if (staticShadowSlot.IsNewSlot)
                {
                    cmdBuffer.SetRenderTarget(_shadowAtlasRenderTexture);
                    cmdBuffer.SetViewport(staticViewRect);
                    cmdBuffer.ClearRenderTarget(true, false, Color.black);

                    shadowRenderParameters.viewport = staticShadowSlot.viewport;
                    shadowRenderParameters.pixelRect = staticViewRect;
                    shadowRenderParameters.objectFilter = ShadowObjectsFilter.StaticOnly;
                    ShadowRenderer.DrawShadows(ref context, in cullingResults, cmdBuffer, in shadowRenderParameters);
                    _shadowAtlas.NotifyDraw(staticSlotIndex);
                }
                else
                {
                    // The static slot keeps its cached content. The atlas is told it was used this
                    // frame without being redrawn.
                    _shadowAtlas.NotifyDraw(staticSlotIndex, true);
                }
                
                // Then draw dynamic objects

                // A new slot was allocated to render the dynamic objects, we need to copy the cached static shadow data
                // into that new slot before drawing the new ones
                shadowRenderParameters.objectFilter = ShadowObjectsFilter.DynamicOnly;
                
                // Single-channel 16-bit color texture the size of the static slot, used to move
                // depth values between atlas regions.
                var descriptor = new RenderTextureDescriptor((int)staticViewRect.width, (int)staticViewRect.height)
                {
                    depthStencilFormat = GraphicsFormat.None,
                    graphicsFormat = GraphicsFormat.R16_UNorm,
                    useMipMap = false, autoGenerateMips = false, // Avoid generating mips as these can leak into the shadow atlas
                };
                RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier, Uniforms.TemporaryTextureProperty, descriptor,
                    false,
                    FilterMode.Trilinear);
                cmdBuffer.SetRenderTarget(Uniforms.TemporaryTextureProperty);
                cmdBuffer.SetGlobalTexture(Uniforms.ShadowAtlasRTProperty, _shadowAtlasRenderTexture);
                // Region is passed as pixel x, y, width and height of the static slot inside the
                // atlas.
                cmdBuffer.SetGlobalVector(Uniforms.RegionProperty, new Vector4(staticViewRect.x, staticViewRect.y, staticViewRect.width, staticViewRect.height));
                // Pass 0 reads the static slot region of the atlas into the temporary texture.
                cmdBuffer.DrawMesh(_blitMesh, Matrix4x4.identity, _material, 0, _CopySlotToTemporaryPass);
                
                cmdBuffer.SetRenderTarget(_shadowAtlasRenderTexture);
                cmdBuffer.SetViewport(viewRect);

                cmdBuffer.SetGlobalTexture(Uniforms.TemporaryTextureProperty, Uniforms.TemporaryTextureProperty);
                // Pass 1 writes the copied static depth into the main slot. Dynamic casters are
                // then drawn on top of it below.
                cmdBuffer.DrawMesh(_blitMesh, Matrix4x4.identity, _material, 0, _CopyTemporaryToSlotPass);

                // Commands run in recorded order, so both copies execute before this release takes
                // effect.
                RenderTextureAllocator.ReleaseTemporaryRT(cmdBuffer, Identifier, Uniforms.TemporaryTextureProperty);
            }
            else
            {
                // As no static content is used, we need to clear the full rect
                cmdBuffer.SetRenderTarget(_shadowAtlasRenderTexture);
                cmdBuffer.SetViewport(viewRect);
                // Clears depth only. The color argument is ignored because color clearing is off.
                cmdBuffer.ClearRenderTarget(true, false, Color.black);
            }

            shadowRenderParameters.viewport = shadowAtlasSlot.viewport;
            shadowRenderParameters.pixelRect = viewRect;
            // The main slot always receives the final draw: dynamic-only casters when static
            // content is cached, otherwise all casters.
            var result = ShadowRenderer.DrawShadows(ref context, in cullingResults, cmdBuffer, in shadowRenderParameters);
            // Stored before camera conversion. DrawShadows and PrepareShadows later make it
            // relative to whichever camera is rendering.
            _spotlightShadowWorldMatrices[mainSlotIndex] = result.shadowMatrix;
            _shadowAtlas.NotifyDraw(mainSlotIndex);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Spot shadows use a fixed 0.1 near plane and no offset. The mask angle widens the cone by
        /// the guard pixels and normal bias. Example: a 60 degree spot passes 120 as the last
        /// argument.
        /// </summary>
        private static void ComputeSpotShadowMatricesAndCullingPrimitives(float4x4 localToWorldMatrix, float guardPixels, float range, float spotAngle, float aspectRatio, Vector2 viewportSize, float normalBiasMax, out Matrix4x4 outViewMatrix, out Matrix4x4 outProjMatrix, out ShadowSplitData outSplitData)
        {
            float nearClipPlane = 0.1f;
            float maskAngle = ShadowUtility.ComputeGuardAnglePerspective(spotAngle, viewportSize.x, guardPixels, normalBiasMax, 180f - spotAngle);
            // When using a punctual light, the guard angle won't change between faces so we can use the spotAngle
            ShadowUtility.ComputeSpotShadowMatrices(localToWorldMatrix, range, 0f, spotAngle, nearClipPlane, maskAngle, aspectRatio, out outViewMatrix, out outProjMatrix, out outSplitData);
        }

        /// <summary>
        /// Area lights use their configured shadow cone angle instead of a spot angle, a fixed
        /// guard of one pixel, and an aspect ratio taken from the shape.
        /// </summary>
        private static void ComputeRectangleAreaShadowMatricesAndCullingPrimitives(float4x4 localToWorldMatrix, float range, float areaLightShadowCone, Vector2 shapeSize, Vector2 viewportSize, float normalBiasMax, out Matrix4x4 outViewMatrix, out Matrix4x4 outProjection, out ShadowSplitData outSplitData)
        {
            float nearClipPlane = 0.1f;

            // right and left are the same as top and bottom of the vertical plane,
            // but they are not at the same position as we pull the cone back by a constant offset
            float offset = ShadowUtility.GetAreaLightOffsetForShadows(shapeSize, areaLightShadowCone);

            // Example: a 2 by 1 shape gives an aspect ratio of 2.
            float aspectRatio = shapeSize.x / shapeSize.y;
            float frustumAngle = areaLightShadowCone;
            float maskAngle = ShadowUtility.ComputeGuardAnglePerspective(frustumAngle, viewportSize.x, /* guardPixel = */1, normalBiasMax, 180f - frustumAngle);
            ShadowUtility.ComputeSpotShadowMatrices(localToWorldMatrix, range, offset, frustumAngle, nearClipPlane, maskAngle, aspectRatio, out outViewMatrix, out outProjection, out outSplitData);
        }
        
        /// <summary>
        /// Compute if the light should render shadows based on its distance to the camera and its size in the view.
        /// </summary>
        /// <returns>True if the light should render shadows; otherwise, false.</returns>
        public static bool IsVisible(in LightData light, Vector3 cameraPosition, float halfScreenViewHeight, Vector3 lodRatios)
        {
            // Projects the light's bounding sphere to a screen ratio. The light is visible at or
            // above lodRatios.z, the same cutoff ComputeShadowMapSize uses for culling.
            light.GetPunctualBoundingSphere(out Vector3 position, out float radius);
            float viewRatio = GraphicsHelper.ComputeViewportRatio(cameraPosition, halfScreenViewHeight, position, radius);
            return viewRatio >= lodRatios.z;
        }
        
        /// <summary>
        /// Compute the shadow map size to use for the given light.
        /// </summary>
        /// <returns>True if the light is visible; otherwise, false.</returns>
        private static bool ComputeShadowMapSize(in LightData light, Vector3 cameraPosition, float halfScreenViewHeight, Vector3 lodRatios, out ShadowMapSize size, out float viewRatio)
        {
            // lodRatios is read as three descending thresholds: below z the light is culled, below
            // y it uses Quarter, and below x it steps down one size.
            light.GetPunctualBoundingSphere(out Vector3 position, out float radius);
            viewRatio = GraphicsHelper.ComputeViewportRatio(cameraPosition, halfScreenViewHeight, position, radius);
            var lightShadowMapSize = light.shadowMapSize;
            size = lightShadowMapSize;
            // The Quarter written here is unused, because the caller stops at LightCulled.
            if (viewRatio < lodRatios.z)
            {
                size = ShadowMapSize.Quarter;
                return false;
}
            // Example with lodRatios (0.5, 0.2, 0.05): ratio 0.3 turns Full into Half, 0.1 turns
            // any size into Quarter, 0.03 culls, and 0.6 keeps the light's own size.
            if (viewRatio < lodRatios.y)
            {
                switch (lightShadowMapSize)
                {
                    case ShadowMapSize.Full:
                        size = ShadowMapSize.Quarter;
                        break;
                    case ShadowMapSize.Half:
                        size = ShadowMapSize.Quarter;
                        break;
                    case ShadowMapSize.Quarter:
                        size = ShadowMapSize.Quarter;
                        break;
                }
            }
            else if (viewRatio < lodRatios.x)
            {
                switch (lightShadowMapSize)
                {
                    case ShadowMapSize.Full:
                        size = ShadowMapSize.Half;
                        break;
                    case ShadowMapSize.Half:
                        size = ShadowMapSize.Quarter;
                        break;
                    case ShadowMapSize.Quarter:
                        size = ShadowMapSize.Quarter;
                        break;
                }
            }
            return true;
        }

        private static float GetPunctualGuardPixels(ShadowQuality quality)
        {
            // Filtering modes without a case below get zero guard pixels.
            float guardPixels = 0f;

            switch (quality.ScreenSpaceShadowsFiltering)
            {
                case ShadowMapFiltering.PCF3Taps:
                    guardPixels = 3f;
                    break;
                case ShadowMapFiltering.PCF5Taps:
                    guardPixels = 5f;
                    break;
                case ShadowMapFiltering.BlueNoise:
                    guardPixels = 6f;
                    break;
            }

            return guardPixels;
        }
        #endregion

        /// <summary>
        /// Shader property IDs resolved once and shared by every draw and upload.
        /// </summary>
        public static class Uniforms
        {
            public static readonly int BiasScaledSpotlightShadowMatricesProperty = Shader.PropertyToID("_BiasScaledSpotlightShadowMatrices");
            public static readonly int SpotlightShadowRectsProperty = Shader.PropertyToID("_SpotlightShadowRects");
            public static readonly int SpotlightShadowIndexesProperty = Shader.PropertyToID("_SpotlightShadowIndexes");
            public static readonly int SpotlightShadowCountProperty = Shader.PropertyToID("_SpotlightShadowCount");
            public static readonly int SpotlightShadowNormalBiasProperty = Shader.PropertyToID("_SpotlightShadowNormalBias");
            public static readonly int ShadowAtlasRTProperty = Shader.PropertyToID("_PunctualLightsShadowAtlas");
            public static readonly int TemporaryTextureProperty = Shader.PropertyToID("_TemporaryTexture");
            public static readonly int RegionProperty = Shader.PropertyToID("_Region");
        }

        public static class Keywords
        {
            public static readonly GlobalKeyword SpotlightShadowMapKeyword = GlobalKeyword.Create("DRASARIO_SHADOW_MAP_SPOTLIGHT");
        }

        /// <summary>
        /// Recreates the atlas only when the split changes. Buffers, arrays and the atlas texture
        /// are rebuilt only when their size or format no longer matches, so repeated calls with the
        /// same settings allocate nothing.
        /// </summary>
        public void OnQualityChanged(ShadowQuality shadowQuality, DrasarioRenderPipelineQuality pipelineQuality, bool useReflectionsSettings)
        {
            _shadowQuality = shadowQuality;
            _spotlightShadowSettings = _shadowQuality.SpotShadowSettings;
            uint maxPunctualLightCount = pipelineQuality.MaximumPunctualLightCount;
            // Zero punctual lights or disabled spot shadows take the else branch, which nulls the
            // atlas so both per-frame methods return early.
            if (maxPunctualLightCount > 0 && _spotlightShadowSettings.enabled)
            {
                if (_shadowAtlas == null || _shadowAtlas.Split != _spotlightShadowSettings.Split)
                {
                    _shadowAtlas = new GraphicsShadowAtlas(_spotlightShadowSettings.Split, 3);
                }

                int slotCount = _shadowAtlas.SlotCount;
                if (_spotlightShadowIndicesBuffer == null || _spotlightShadowIndicesBuffer.count != maxPunctualLightCount)
                {
                    if (_spotlightShadowIndicesBuffer != null)
                    {
                        _spotlightShadowIndicesBuffer.Release();
                        _spotlightShadowIndicesBuffer = null;
                    }

                    // One uint slot index per light, matching _slotIndicesCache.
                    _spotlightShadowIndicesBuffer = new ComputeBuffer((int)maxPunctualLightCount, sizeof(uint), ComputeBufferType.Structured) { name = "Spotlight Shadow Indexes Buffer" };
                }

                if (_spotlightShadowMatrices == null || _spotlightShadowMatrices.Length != slotCount)
                {
                    _spotlightShadowMatrices = new Matrix4x4[slotCount];
                }

                if (_spotlightShadowWorldMatrices == null || _spotlightShadowWorldMatrices.Length != slotCount)
                {
                    _spotlightShadowWorldMatrices = new Matrix4x4[slotCount];
                }

                if (_spotlightShadowMatricesBuffer == null || _spotlightShadowMatricesBuffer.count != slotCount)
                {
                    if (_spotlightShadowMatricesBuffer != null)
                    {
                        _spotlightShadowMatricesBuffer.Release();
                        _spotlightShadowMatricesBuffer = null;
                    }

                    // Stride of 64 bytes, one 4x4 float matrix per atlas slot.
                    _spotlightShadowMatricesBuffer = new ComputeBuffer(slotCount, sizeof(float) * 4 * 4, ComputeBufferType.Structured) { name = "Spotlight Shadow Matrices Buffer" };
                }

                if (_spotlightShadowRects == null || _spotlightShadowRects.Length != slotCount)
                {
                    _spotlightShadowRects = new Vector4[slotCount];
                }

                if (_spotlightShadowRectsBuffer == null || _spotlightShadowRectsBuffer.count != slotCount)
                {
                    if (_spotlightShadowRectsBuffer != null)
                    {
                        _spotlightShadowRectsBuffer.Release();
                        _spotlightShadowRectsBuffer = null;
                    }

                    // Stride of 16 bytes, one Vector4 rect per atlas slot.
                    _spotlightShadowRectsBuffer = new ComputeBuffer(slotCount, sizeof(float) * 4, ComputeBufferType.Structured) { name = "Spotlight Shadow Rects Buffer" };
                }
                int shadowAtlasBufferWidth = _spotlightShadowSettings.atlasResolution;
                int shadowAtlasBufferHeight = _spotlightShadowSettings.atlasResolution;
                // Depth32Bits maps to D32_SFloat and Depth24Bits to D24_UNorm. Any other value
                // falls back to D16_UNorm.
                var shadowAtlasDepthStencilFormat = _spotlightShadowSettings.depthBufferFormat is ShadowQuality.DepthBufferFormat.Depth32Bits
                        ? GraphicsFormat.D32_SFloat : _spotlightShadowSettings.depthBufferFormat is ShadowQuality.DepthBufferFormat.Depth24Bits
                            ? GraphicsFormat.D24_UNorm : GraphicsFormat.D16_UNorm;
                if (_shadowAtlasRenderTexture == null || _shadowAtlasRenderTexture.width != shadowAtlasBufferWidth
                    || _shadowAtlasRenderTexture.height != shadowAtlasBufferHeight || _shadowAtlasRenderTexture.depthStencilFormat != shadowAtlasDepthStencilFormat)
                {
                    if (_shadowAtlasRenderTexture != null)
                        GraphicsHelper.DisposeRenderTexture(ref _shadowAtlasRenderTexture);

                    _shadowAtlasRenderTexture = new RenderTexture(ShadowRenderer.GetShadowRenderTextureDescriptor(shadowAtlasBufferWidth, shadowAtlasBufferHeight,
                            1, _spotlightShadowSettings.depthBufferFormat))
                    { name = "Punctual Shadow Atlas" };
                    _shadowAtlasRenderTexture.hideFlags = HideFlags.HideAndDontSave;
                }
                // These three arrays are sized by the light limit and are always replaced
                // together.
                if (_slotIndicesCache == null || _slotIndicesCache.Length != maxPunctualLightCount)
                {
                    _slotIndicesCache = new int[maxPunctualLightCount];
                    _preparedShadows = new ShadowData[maxPunctualLightCount];
                    _scratchBuffer = new int[maxPunctualLightCount];
                }
            }
            else
            {
                // The static compute buffers and the atlas texture are kept here. Only the
                // per-instance atlas and arrays are dropped.
                _shadowAtlas?.Dispose();
                _shadowAtlas = null;
                _spotlightShadowMatrices = null;
                _spotlightShadowWorldMatrices = null;
                _spotlightShadowRects = null;
                if (_slotIndicesCache != null)
                {
                    _slotIndicesCache = null;
                    _preparedShadows = null;
                    _scratchBuffer = null;
                }
            }
        }

        /// <summary>
        /// Update the GPU parameters used for this frame sampling
        /// </summary>
        private void UpdateGPUParameters(CommandBuffer cmdBuffer, int[] slotIndices, int lightCount)
        {
            // Internally the ComputeBuffers being used here from here will pin/unpin memory as necessary.
            cmdBuffer.SetBufferData(_spotlightShadowIndicesBuffer, slotIndices, 0, 0, lightCount);
            // Only the first lightCount indices are uploaded. The matrix and rect arrays go up in
            // full, so untouched slots keep their earlier values.
            cmdBuffer.SetGlobalBuffer(Uniforms.SpotlightShadowIndexesProperty, _spotlightShadowIndicesBuffer);

            cmdBuffer.SetBufferData(_spotlightShadowMatricesBuffer, _spotlightShadowMatrices, 0, 0, _spotlightShadowMatrices.Length);
            cmdBuffer.SetGlobalBuffer(Uniforms.BiasScaledSpotlightShadowMatricesProperty, _spotlightShadowMatricesBuffer);

            cmdBuffer.SetBufferData(_spotlightShadowRectsBuffer, _spotlightShadowRects, 0, 0, _spotlightShadowRects.Length);
            cmdBuffer.SetGlobalBuffer(Uniforms.SpotlightShadowRectsProperty, _spotlightShadowRectsBuffer);

            cmdBuffer.SetGlobalFloat(Uniforms.SpotlightShadowNormalBiasProperty, _spotlightShadowSettings.normalBias);
            cmdBuffer.SetGlobalTexture(Uniforms.ShadowAtlasRTProperty, _shadowAtlasRenderTexture);
        }

        private static bool NeedRenderingThisFrame(in LightData light, ref GraphicsShadowAtlas.Slot slot)
        {
            // Realtime lights redraw unless their slot was already drawn this frame, so a second
            // camera in the same frame reuses it. Other modes redraw only for a new slot or an
            // explicit request.
            return light.shadowMapRefreshMode switch
            {
                ShadowMapRefreshMode.Realtime => slot.lastDrawFrameCount != DrasarioRenderPipeline.RenderedFrameIndex,
                _ => slot.IsNewSlot || light.ShouldRenderShadowMap
            };
        }

        /// <summary>
        /// Compute the weight of the shadow based on the heuristic settings.
        /// </summary>
        private static float GetWeight(in LightData light, ref GraphicsShadowAtlas.Slot shadowAtlasSlot, float viewRatio, ShadowQuality.PunctualShadowsHeuristic heuristic)
        {
            // Non-realtime lights keep float.MaxValue, so they sort to the top and are drawn
            // before any realtime light.
            float weight = float.MaxValue;

            if (light.shadowMapRefreshMode == ShadowMapRefreshMode.Realtime)
            {
                // Example: viewRatio 0.4, distance factor 10, slot last drawn 3 frames ago, age
                // factor 2, no caching gives 4 + 6 + 1000 = 1010.
                float distanceWeight = Mathf.Min(viewRatio, _MaximumWeight) * heuristic.distance;
                float ageWeight = (DrasarioRenderPipeline.RenderedFrameIndex - shadowAtlasSlot.lastDrawFrameCount) * heuristic.age;
                float cachedBonus = light.useShadowsCaching ? 0 : _MaximumWeight;
                weight = distanceWeight + ageWeight + cachedBonus;
            }
            
            return weight;
        }

        #region SORTING

        /// <summary>
        /// Iterative quicksort, ascending by weight. Sub-ranges wait as low/high pairs on the
        /// stack, and only ranges with at least two elements are pushed.
        /// </summary>
        private static void QuickSort(ref ShadowData[] arr, ref int[] stack, int count)
        {
            int lowIndex = 0;
            int highIndex = count - 1;
            int stackPointer = -1;

            stack[++stackPointer] = lowIndex;
            stack[++stackPointer] = highIndex;
            while (stackPointer >= 0)
            {
                highIndex = stack[stackPointer--];
                lowIndex = stack[stackPointer--];

                int indx = QuickSortPartition(ref arr, lowIndex, highIndex);

                if (indx - 1 > lowIndex)
                {
                    stack[++stackPointer] = lowIndex;
                    stack[++stackPointer] = indx - 1;
                }
                if (indx + 1 < highIndex)
                {
                    stack[++stackPointer] = indx + 1;
                    stack[++stackPointer] = highIndex;
                }
            }
        }

        /// <summary>
        /// Partitions around the last element's weight and returns the pivot's final index.
        /// Example: [5,1,3] becomes [1,3,5] and returns 1.
        /// </summary>
        private static int QuickSortPartition(ref ShadowData[] arr, int low, int high)
        {
            float pivot = arr[high].weight;
            int i = (low - 1);
            for (int j = low; j <= high - 1; j++)
            {
                if (arr[j].weight <= pivot)
                {
                    i++;

                    ShadowData temp = arr[i];
                    arr[i] = arr[j];
                    arr[j] = temp;
                }
            }

            // Places the pivot right after the last element whose weight is less than or equal to
            // it.
            ShadowData temp1 = arr[i + 1];
            arr[i + 1] = arr[high];
            arr[high] = temp1;
            return i + 1;
        }
        #endregion
    }
}

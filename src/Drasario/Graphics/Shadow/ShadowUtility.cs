using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Graphics;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics.Shadow
{
    /// <summary>
    /// A handle is the position at which a renderer was added to the shadow renderer list.
    /// </summary>
    public struct AdditionalShadowRendererHandle
    {
        public const int InvalidIndex = -1;
        public int index;
        public static readonly AdditionalShadowRendererHandle Invalid = new AdditionalShadowRendererHandle() { index = InvalidIndex };
    }
    

    public static class ShadowUtility
    {
        private static List<IShadowMesh> _activeShadowMeshes = new List<IShadowMesh>();

        public static List<IShadowMesh> ActiveShadowMeshes
        {
            get => _activeShadowMeshes;
            set => _activeShadowMeshes = value;
        }

        /// <summary>
        /// Add a shadow mesh to the list of persistent shadow meshes
        /// </summary>
        /// <param name="shadowMesh"></param>
        [Obsolete("Use AddShadowRenderer instead to draw batch of renderers.")]
        public static void AddShadowMesh(IShadowMesh shadowMesh)
        {
            if (!_activeShadowMeshes.Contains(shadowMesh)) _activeShadowMeshes.Add(shadowMesh);
        }

        /// <summary>
        /// Remove a shadow mesh to the list of persistent shadow meshes
        /// </summary>
        /// <param name="shadowMesh"></param>
        [Obsolete("Use RemoveShadowRenderer instead to draw batch of renderers.")]
        public static void RemoveShadowMesh(IShadowMesh shadowMesh)
        {
            if (_activeShadowMeshes.Contains(shadowMesh)) _activeShadowMeshes.Remove(shadowMesh);
        }

        /// <summary>
        /// Add a shadow mesh to the list of persistent shadow meshes
        /// </summary>
        /// <param name="shadowRenderer"></param>
        public static AdditionalShadowRendererHandle AddShadowRenderer(AdditionalShadowRenderer shadowRenderer)
        {

            if(_activeShadowRenderers == null)
            {
                return AdditionalShadowRendererHandle.Invalid;
            }

            // The handle stores the list position at insertion time. Removal clears the slot
            // instead of shifting the renderers that follow, so their handles stay valid.
            var shadowRendererHandle = new AdditionalShadowRendererHandle{index = _activeShadowRenderers.Count};

            _activeShadowRenderers.Add(shadowRenderer);

            return shadowRendererHandle;
        }

        /// <summary>
        /// Remove a shadow mesh to the list of persistent shadow meshes
        /// </summary>
        /// <param name="shadowRenderer"></param>
        public static void RemoveShadowRenderer(AdditionalShadowRendererHandle shadowRenderer)
        {
            if(shadowRenderer.index == AdditionalShadowRendererHandle.InvalidIndex)
            {
                return;
            }

            if(_activeShadowRenderers == null || _activeShadowRenderers.Count == 0)
            {
                return;
            }

            var index = shadowRenderer.index;
            
            // Out-of-range handles are ignored rather than throwing.
            if(index < 0 || index >= _activeShadowRenderers.Count)
            {
                return;
            }

            _activeShadowRenderers[index] = default;

            while (_activeShadowRenderers.Count > 0 && EqualityComparer<AdditionalShadowRenderer>.Default.Equals(_activeShadowRenderers[_activeShadowRenderers.Count - 1], default))
            {
                _activeShadowRenderers.RemoveAt(_activeShadowRenderers.Count - 1);
            }
        }

        /// <summary>
        /// These lists hold no duplicates: Add and Remove check Contains first.
        /// </summary>
        private static List<IShadowRenderer> _activeManagedShadowRenderers = new List<IShadowRenderer>();

        private static List<AdditionalShadowRenderer> _activeShadowRenderers = new List<AdditionalShadowRenderer>();

        /// <summary>
        /// Add a shadow mesh to the list of persistent shadow meshes
        /// </summary>
        /// <param name="shadowRenderer"></param>
        public static void AddShadowRenderer(IShadowRenderer shadowRenderer)
        {
            if (!_activeManagedShadowRenderers.Contains(shadowRenderer)) _activeManagedShadowRenderers.Add(shadowRenderer);
        }

        /// <summary>
        /// Remove a shadow mesh to the list of persistent shadow meshes
        /// </summary>
        /// <param name="shadowRenderer"></param>
        public static void RemoveShadowRenderer(IShadowRenderer shadowRenderer)
        {
            if (_activeManagedShadowRenderers.Contains(shadowRenderer)) _activeManagedShadowRenderers.Remove(shadowRenderer);
        }

        private static List<IModuleShadowRenderer> _moduleManagedShadowRenderers = new List<IModuleShadowRenderer>();

        /// <summary>
        /// Unlike the other lists, this one allows duplicates, and Remove drops only the first
        /// match.
        /// </summary>
        public static void AddModuleShadowRenderer(IModuleShadowRenderer shadowRenderer)
        {
            _moduleManagedShadowRenderers.Add(shadowRenderer);
        }

        public static void RemoveModuleShadowRenderer(IModuleShadowRenderer shadowRenderer)
        {
            _moduleManagedShadowRenderers.Remove(shadowRenderer);
        }

        /// <summary>
        /// Compute the projection matrix for a spot light
        /// </summary>
        /// <param name="range">cone range</param>
        /// <param name="spotAngle">light spot angle</param>
        /// <param name="nearPlane">nearplane of the cone frustum</param>
        /// <param name="aspectRatio">cone aspect ratio</param>
        /// <param name="guardAngle">guard angle</param>
        /// <returns></returns>
        /// <summary>
        /// Runs the prepare step of every registered additional renderer (function-pointer ones,
        /// then managed ones) before a shadow map is drawn.
        /// </summary>
        public static unsafe void PrepareAdditionalShadowRenderers(CommandBuffer commandBuffer, in ShadowRenderParameters parameters)
        {
            for (int i = 0; i < _activeShadowRenderers.Count; i++)
            {
                var renderer = _activeShadowRenderers[i];
                if (renderer.prepareShadows != null)
                    renderer.prepareShadows(commandBuffer, parameters);
            }

            for (int i = 0; i < _activeManagedShadowRenderers.Count; i++)
                _activeManagedShadowRenderers[i].PrepareShadow(commandBuffer, parameters);
        }

        /// <summary>
        /// Draws every registered additional renderer into the shadow map being rendered:
        /// function-pointer ones, managed ones, then module ones.
        /// </summary>
        public static unsafe void DrawAdditionalShadowRenderers(CommandBuffer commandBuffer, in ShadowRenderParameters parameters)
        {
            for (int i = 0; i < _activeShadowRenderers.Count; i++)
            {
                var renderer = _activeShadowRenderers[i];
                if (renderer.drawShadows != null)
                    renderer.drawShadows(commandBuffer, parameters);
            }

            for (int i = 0; i < _activeManagedShadowRenderers.Count; i++)
                _activeManagedShadowRenderers[i].DrawShadow(commandBuffer, parameters);

            for (int i = 0; i < _moduleManagedShadowRenderers.Count; i++)
                _moduleManagedShadowRenderers[i].DrawShadow(commandBuffer, parameters);
        }

        public static float4x4 ComputeSpotLightProjectionMatrix(float range, float spotAngle, float nearPlane, float aspectRatio, float guardAngle)
        {
            // spotAngle is the full cone angle plus the guard. The half angle comes from the /2 in
            // the tan below.
            float halfSpotAngle = spotAngle + guardAngle;
            // The near plane is clamped to 0.01 so that the depth terms never divide by zero or
            // collapse at n = 0.
            float clampedNear = math.max(nearPlane, 0.01f);

            var cotan = 1.0f / math.tan(halfSpotAngle / 180.0f * math.PI / 2.0f);

            float4x4 lightToProj = float4x4.zero;

            // The narrower axis is scaled so the cone's wider side fills the full [-1, 1] range,
            // e.g. with aspect 2, x gets cotan / 2.
            if (aspectRatio < 1.0f)
            {
                lightToProj[0][0] = cotan;
                lightToProj[1][1] = cotan * aspectRatio;
            }
            else
            {
                lightToProj[0][0] = cotan / aspectRatio;
                lightToProj[1][1] = cotan;
            }

            float n = clampedNear; // Here we don't multiply by the 3x4 affine classical matrix, so the normally negative nearPlane need to be converted to a positive value
            float f = n + range;

            // OpenGL-style perspective depth terms. The far plane is near plus range, so range
            // must be positive.
            lightToProj[2][2] = -(f + n) / (f - n);
            lightToProj[3][2] = (-2.0f * f * n) / (f - n);
            lightToProj[2][3] = -1.0f;
            return lightToProj;
        }

        /// <summary>
        /// Computes the view and proj matrices of a box
        /// </summary>
        /// <param name="localToWorldMatrix">box transform</param>
        /// <param name="range">range of the box</param>
        /// <param name="forwardOffset">avancement factor of the box before rendering</param>
        /// <param name="spotAngle">angle de l'ouverture du cone</param>
        /// <param name="nearPlane">avancement zero du near plane</param>
        /// <param name="guardAngle">angle de guard supplémentaire pour filtrage des bords</param>
        /// <param name="aspectRatio"></param>
        /// <param name="outViewMatrix"></param>
        /// <param name="outProjMatrix"></param>
        /// <param name="outSplitData"></param>
        /// <returns></returns>
        public static unsafe void ComputeSpotShadowMatrices(float4x4 localToWorldMatrix, float range,
            float forwardOffset, float spotAngle, float nearPlane, float guardAngle, float aspectRatio
            , out Matrix4x4 outViewMatrix, out Matrix4x4 outProjMatrix, out ShadowSplitData outSplitData)
        {
            // Compute the spot shadow matrices of the box
            float4x4 pointToWorld = localToWorldMatrix;
            // The origin is moved along the light's Z by forwardOffset, so range and nearPlane are
            // shortened by the same amount below.
            pointToWorld.c3.xyz = pointToWorld.c3.xyz + (pointToWorld.c2.xyz * forwardOffset);
            pointToWorld.c2.xyz *= -1f; // Z axis of the light is inverted in Unity ==> need to flip it back here

            // matrice de view
            float4x4 worldToPoint = math.inverse(pointToWorld);

            // matrice de projection
            float4x4 pointToProj = ComputeSpotLightProjectionMatrix(range - forwardOffset, spotAngle,
                nearPlane - forwardOffset, aspectRatio, guardAngle);

            // Compute split data (there is no split in box case)
            float4x4 combinedClipMatrix = math.mul(pointToProj, worldToPoint);
            var frustrumPlanes = GraphicsFrustum.CreatePlanes(combinedClipMatrix);

            outProjMatrix = pointToProj;
            outViewMatrix = worldToPoint;
            // Culling uses only the six frustum planes. The negative-infinity sphere radius
            // disables sphere culling.
            outSplitData = new ShadowSplitData
            {
                cullingMatrix = combinedClipMatrix,
                cullingNearPlane = nearPlane - forwardOffset,
                cullingPlaneCount = 6,
                cullingSphere = new float4(0, 0, 0, float.NegativeInfinity),
                shadowCascadeBlendCullingFactor = 0
            };

            for (int i = 0; i < 6; i++)
            {
                var plane = (float4*)frustrumPlanes.planes + i;
                outSplitData.SetCullingPlane(i, new Plane((*plane).xyz, (*plane).w));
            }
        }

        /// <summary>
        /// A negative cullingDistance means no limit. Otherwise the test uses the closest point of
        /// the bounds, so a camera inside the box always passes.
        /// </summary>
        public static bool IsWithinCullingDistance(Bounds bounds, float cullingDistance, Vector3 wsCameraPosition)
        {
            if (cullingDistance >= 0)
            {
                Vector3 nearestPoint = bounds.ClosestPoint(wsCameraPosition);
                return (wsCameraPosition.SqrDistance(nearestPoint) < Mathf.Pow(cullingDistance, 2));
            }

            return true;
        }

        /// <summary>
        /// Computes the viewport matrix
        /// </summary>
        /// <param name="viewport"></param>
        /// <returns></returns>
        public static Matrix4x4 GetViewportMatrix(Rect viewport)
        {
            Matrix4x4 viewportMat = Matrix4x4.identity;
            viewportMat.m00 = viewport.width; viewportMat.m11 = viewport.height;
            viewportMat.m03 = viewport.x; viewportMat.m13 = viewport.y;
            return viewportMat;
        }

        /// <summary>
        /// Computes the biased * scaled + viewported final shadow matrix
        /// </summary>
        /// <param name="proj"></param>
        /// <param name="view"></param>
        /// <param name="viewport"></param>
        /// <param name="biasScaledShadowMatrix"></param>
        public static void GetShadowMatrix(Matrix4x4 proj, Matrix4x4 view, Rect viewport, out Matrix4x4 biasScaledShadowMatrix)
        {
            Matrix4x4 usedProj = proj;
            // With reversed Z the depth row is negated so that comparisons in the shadow map keep
            // the right sense.
            if (SystemInfo.usesReversedZBuffer)
            {
                usedProj.m20 = -usedProj.m20;
                usedProj.m21 = -usedProj.m21;
                usedProj.m22 = -usedProj.m22;
                usedProj.m23 = -usedProj.m23;
            }
            Matrix4x4 combinedMat = usedProj * view; // non flippé
            Matrix4x4 scaleBiasMat = Matrix4x4.identity;
            // Maps clip space [-1, 1] to [0, 1] for texture lookup, e.g. x = -1 becomes 0.
            scaleBiasMat.m00 = 0.5f; scaleBiasMat.m11 = 0.5f; scaleBiasMat.m22 = 0.5f;
            scaleBiasMat.m03 = 0.5f; scaleBiasMat.m13 = 0.5f; scaleBiasMat.m23 = 0.5f;
            // Finally maps [0, 1] into the light's tile within the atlas.
            biasScaledShadowMatrix = GetViewportMatrix(viewport) * scaleBiasMat * combinedMat;
        }
        
        /// <summary>
        /// Returns the extra cone angle, in degrees, that covers the filter footprint and normal
        /// bias at the edge of the map. It is capped at guardAngleMaxInDeg.
        /// </summary>
        public static float ComputeGuardAnglePerspective(float angleInDeg, float resolution, float filterWidth,
            float normalBiasMax, float guardAngleMaxInDeg)
        {
            float theta = math.radians(angleInDeg * 0.5f);

            // We compute what would be the radius of the sphere from the world space center to the corner of the texel.
            float angleInRad = 2.0f / (resolution);
            float wsTexelRadius = math.cos(theta) * angleInRad;
            float tanAlpha = math.tan(theta);
            // The normal bias is applied on the normal of the surface so we need to check how much it would add to the radius in the worst case scenario (60 degrees between surface and light).
            float bias = math.atan(normalBiasMax * wsTexelRadius * 1.4142135f);
            wsTexelRadius = math.tan(theta + bias) * angleInRad; // Reset the texel radius to take into account the bias for the angle calculation.
            float guardAngle = math.degrees(math.atan(((resolution + math.ceil(filterWidth)) * wsTexelRadius) * 0.5f) * 2) - angleInDeg;
            guardAngle *= 2.0f; // Margin to avoid negative resolution for ray traced area shadows.

            return (guardAngle >= guardAngleMaxInDeg) ? guardAngleMaxInDeg : guardAngle; // Clamp because higher angles make the directional map creation fail and also > 89 does not make sense.
        }
        
        /// <summary>
        /// Offset that puts the cone apex behind the area light so the cone passes through the
        /// shape's shorter side, e.g. size 2 with a 90° cone gives -1.
        /// </summary>
        public static float GetAreaLightOffsetForShadows(Vector2 shapeSize, float coneAngle)
        {
            var halfSmallSide = math.min(shapeSize.x, shapeSize.y) * 0.5f;
            var halfConeAngle = coneAngle * 0.5f;
            var invTangent = 1.0f / math.tan(math.radians(halfConeAngle));
            return -(halfSmallSide * invTangent);
        }

        /// <summary>
        /// Get the viewport converted to pixels
        /// </summary>
        /// <param name="viewport"></param>
        /// <param name="texture"></param>
        /// <returns></returns>
        public static Rect GetScaledViewport(Rect viewport, RenderTexture texture)
        {
            return new Rect(viewport.x * texture.width, viewport.y * texture.height, viewport.width * texture.width, viewport.height * texture.height);
        }

        /// <summary>
        /// Enable filtering within the material
        /// </summary>
        /// <param name="commandBuffer"> Command where the keywords will be set</param>
        /// <param name="filtering"> Filtering type </param>
        /// <param name="moduleParams"> Module parameters </param>
        public static void EnableFiltering(CommandBuffer commandBuffer, ShadowMapFiltering filtering, ref GraphicsModuleParams moduleParams)
        {
            // The ShadowMapFiltering values must index _shadowMapFilteringKeywords in the same
            // order.
            int filterCount = _shadowMapFilteringKeywords.Length;

            // Set every filtering keyword to off except our own filtering keyword, to bien
            for (int i = 0; i < filterCount; i++)
            {
                moduleParams.SetKeyword(_shadowMapFilteringKeywords[i], ((int)filtering == i), commandBuffer);
            }
        }

        /// <summary>
        /// Disable filtering within the material
        /// </summary>
        /// <param name="commandBuffer"> Command where the keywords will be set</param>
        /// <param name="filtering"> Filtering type </param>
        /// <param name="moduleParams"> Module parameters </param>
        public static void DisableFiltering(CommandBuffer commandBuffer, ShadowMapFiltering filtering, ref GraphicsModuleParams moduleParams)
        {
            // Bien s'assurer que l'ancien keyword est bien désactivé
            moduleParams.SetKeyword(_shadowMapFilteringKeywords[(int)filtering], false, commandBuffer);
        }
        
        /// <summary>
        /// The order must match ShadowMapFiltering, since both methods index by its value.
        /// </summary>
        private static readonly GlobalKeyword[] _shadowMapFilteringKeywords =
            {
            GlobalKeyword.Create("DRASARIO_SHADOW_FILTERING_OFF"),
            GlobalKeyword.Create("DRASARIO_SHADOW_FILTERING_PCF_3_TAPS"),
            GlobalKeyword.Create("DRASARIO_SHADOW_FILTERING_PCF_5_TAPS"),
            GlobalKeyword.Create("DRASARIO_SHADOW_FILTERING_BLUENOISE")
            };
    }
    
}

/*
 * Builds ray tracing acceleration structures from the scene in two ways. One adds every enabled
 * MeshRenderer on an active GameObject, keeping only renderers listed in LOD 0 of their LODGroup.
 * The other lets Unity cull renderers by layer mask and by a sphere around a world-space point.
 * BuildSceneAccelerationStructure chains the sphere-culled variant with the
 * cullSceneAccelerationStructure event, so subscribers can edit the instances before Build runs.
 * Each call returns a new structure owned by the caller.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;

namespace Drasario.Graphics
{
    public static class RayTracingAccelerationStructureHelper
    {
        /// <summary>
        /// Raised only by BuildSceneAccelerationStructure, after sphere culling and before Build.
        /// Neither CreateSceneAccelerationStructure overload raises it.
        /// </summary>
        public static event Action<RayTracingAccelerationStructure> cullSceneAccelerationStructure;

        /// <summary>
        /// In Manual mode the structure holds only the instances added here and is not built. The
        /// caller must call Build before tracing against it.
        /// </summary>
        public static RayTracingAccelerationStructure CreateSceneAccelerationStructure()
        {
            var sceneAccelerationStructure = new RayTracingAccelerationStructure(new RayTracingAccelerationStructure.Settings
            {
                layerMask = -1,
                managementMode = RayTracingAccelerationStructure.ManagementMode.Manual,
                rayTracingModeMask = RayTracingAccelerationStructure.RayTracingModeMask.Everything,
                buildFlagsStaticGeometries = RayTracingAccelerationStructureBuildFlags.PreferFastTrace
            });
            sceneAccelerationStructure.ClearInstances();

            // Inactive GameObjects are excluded, and sort mode None gives no guaranteed order.
            // Instance order in the structure can therefore differ between calls.
            var renderers = GameObject.FindObjectsByType<MeshRenderer>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            // Every added instance shares this one flags array.
            var subMeshFlags = new[] { RayTracingSubMeshFlags.Enabled | RayTracingSubMeshFlags.ClosestHitOnly };
            for (int i = 0; i < renderers.Length; ++i)
            {
                var renderer = renderers[i];
                // A disabled renderer component is skipped even when its GameObject is active,
                // because the search above filters only on GameObject activity.
                if (renderer.enabled)
                {
                    // Searches the renderer's own object and then its ancestors, so the nearest
                    // LODGroup up the hierarchy decides.
                    var lod = renderer.GetComponentInParent<LODGroup>();
                    if (lod != null)
                    {
                        var lods = lod.GetLODs();
                        // An LODGroup with no levels drops every renderer beneath it.
                        if (lods.Length == 0)
                            continue;
                        var lod0 = lods[0];
                        // Only renderers referenced by the highest-detail level are kept. For
                        // example, a renderer listed only in LOD1, or not listed at all by its
                        // parent group, is skipped, so each LOD chain contributes just its LOD0
                        // meshes.
                        if (lod0.renderers == null || Array.FindIndex(lod0.renderers, x => x == renderer) == -1)
                            continue;
                    }

                    sceneAccelerationStructure.AddInstance(renderer, subMeshFlags);
                }
            }
            return sceneAccelerationStructure;
        }

        /// <summary>
        /// With filterStatics false, the structure uses the default constructor settings instead of
        /// the explicit Manual-mode settings.
        /// </summary>
        public static RayTracingAccelerationStructure CreateSceneAccelerationStructure(int layerMask, Unity.Mathematics.float3 wsCenterPosition, float radius, bool filterStatics = false)
        {
            RayTracingAccelerationStructure sceneAccelerationStructure;
            if (filterStatics)
            {
                sceneAccelerationStructure = new RayTracingAccelerationStructure(new RayTracingAccelerationStructure.Settings
                {
                    layerMask = -1,
                    managementMode = RayTracingAccelerationStructure.ManagementMode.Manual,
                    rayTracingModeMask = RayTracingAccelerationStructure.RayTracingModeMask.Everything,
                    buildFlagsStaticGeometries = RayTracingAccelerationStructureBuildFlags.PreferFastTrace
                });
            }
            else
            {
                sceneAccelerationStructure = new RayTracingAccelerationStructure();
            }

            // The single test accepts opaque, alpha-tested and transparent materials on the given
            // layers. shadowCastingModeMask = int.MaxValue sets every low bit, so no shadow
            // casting mode is excluded. Every accepted instance gets instance mask 1.
            RayTracingInstanceCullingTest[] instanceTest = new RayTracingInstanceCullingTest[]
            {
                new RayTracingInstanceCullingTest
                {
                    allowTransparentMaterials = true,
                    allowOpaqueMaterials = true,
                    allowAlphaTestedMaterials = true,
                    layerMask = layerMask,
                    shadowCastingModeMask = int.MaxValue,
                    instanceMask = 1
                }
            };

            // Renderers whose material has a pass named DeferredDecal are left out.
            RayTracingInstanceCullingMaterialTest materialTests = new RayTracingInstanceCullingMaterialTest
            {
                deniedShaderPasses = new[] {"DeferredDecal"},
            };

            // The LOD parameters describe a perspective camera at the sphere center with an almost
            // 180 degree view and int.MaxValue pixel height, so objects should appear large and
            // select detailed levels. The queue ranges are 2400 to 2499 for alpha-tested materials
            // (AlphaTest 2450) and 2000 to 3999 for transparent ones (Transparent 3000).
            RayTracingInstanceCullingConfig cullingConfig = new RayTracingInstanceCullingConfig
            {
                flags = RayTracingInstanceCullingFlags.EnableSphereCulling,

                sphereCenter = wsCenterPosition,
                sphereRadius = radius,

                lodParameters = new LODParameters
                {
                    isOrthographic = false,
                    orthoSize = float.PositiveInfinity,
                    cameraPosition = wsCenterPosition,
                    fieldOfView = 180f - 0.001f, // If we go over 180 degrees it switches to orthographic
                    cameraPixelHeight = int.MaxValue,
                },

                instanceTests = instanceTest,
                materialTest = materialTests,
                triangleCullingConfig = new RayTracingInstanceTriangleCullingConfig
                {
                    optionalDoubleSidedShaderKeywords = new[] { "TWO_SIDED" }
                },
                alphaTestedMaterialConfig = new RayTracingInstanceMaterialConfig
                {
                    renderQueueLowerBound = (int)RenderQueue.AlphaTest - 50,
                    renderQueueUpperBound = (int)RenderQueue.AlphaTest + 49,
                },
                transparentMaterialConfig = new RayTracingInstanceMaterialConfig
                {
                    renderQueueLowerBound = (int)RenderQueue.Transparent - 1000,
                    renderQueueUpperBound = (int)RenderQueue.Transparent + 999,
                },
                subMeshFlagsConfig = new RayTracingSubMeshFlagsConfig
                {
                    opaqueMaterials = RayTracingSubMeshFlags.Enabled | RayTracingSubMeshFlags.ClosestHitOnly,
                    alphaTestedMaterials = RayTracingSubMeshFlags.Enabled | RayTracingSubMeshFlags.ClosestHitOnly,
                    transparentMaterials = RayTracingSubMeshFlags.Enabled | RayTracingSubMeshFlags.ClosestHitOnly
                }
            };
            sceneAccelerationStructure.ClearInstances();
            // Culling fills the instance list on the CPU but does not build the structure.
            // BuildSceneAccelerationStructure calls Build afterwards.
            sceneAccelerationStructure.CullInstances(ref cullingConfig);

            return sceneAccelerationStructure;
        }

        /// <summary>
        /// The default layerMask of int.MaxValue sets every bit except the sign bit, so layer 31 is
        /// excluded. The defaults also centre the sphere at the origin with radius 10000.
        /// filterStatics is left false here, so the default constructor settings apply.
        /// </summary>
        public static RayTracingAccelerationStructure BuildSceneAccelerationStructure(int layerMask = int.MaxValue, Unity.Mathematics.float3 wsCenterPosition = new Unity.Mathematics.float3(), float radius = 10000f)
        {
            var sceneAccelerationStructure = CreateSceneAccelerationStructure(layerMask, wsCenterPosition, radius);
            // Because subscribers run before Build, any instance they add or remove is part of the
            // built structure.
            cullSceneAccelerationStructure?.Invoke(sceneAccelerationStructure);
            sceneAccelerationStructure.Build();
            return sceneAccelerationStructure;
        }
    }
}

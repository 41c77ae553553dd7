/*
 * Builds and renders a small orthographic shadow map for a directional light around a chosen set
 * of objects, outside any render pipeline pass. Callers gather ShadowCaster and ShadowReceiver
 * entries from renderers or whole GameObject hierarchies and merge their bounds. From the light
 * direction they derive view, projection and sampling matrices, allocate a shadow-map texture,
 * then draw the casters into it. No state is kept between calls, so the caller owns the lists, the
 * command buffer and the texture.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    public static class LocalDirectionalShadowRenderer
    {
        /// <summary>
        /// shadowMatrix maps world positions for sampling the map, while viewMatrix and
        /// projectionMatrix are the raw matrices DrawShadowMap uses for drawing.
        /// </summary>
        public struct ShadowMapParameters
        {
            public Matrix4x4 shadowMatrix;
            public Matrix4x4 viewMatrix;
            public Matrix4x4 projectionMatrix;
            public float zNear;
            public float zFar;
        }

        public static void DrawShadowMap(CommandBuffer buffer, RenderTexture texture, List<ShadowCaster> casters, ShadowMapParameters parameters)
        {
            // Clearing first lets one buffer be reused across calls without replaying older
            // commands.
            buffer.Clear();
            buffer.SetRenderTarget(texture);
            // Only depth is cleared; the colour argument has no effect because colour clearing is
            // off.
            buffer.ClearRenderTarget(true, false, Color.red);

            // The drawing projection is converted with renderIntoTexture false, while
            // ComputeShadowParameters builds shadowMatrix with true.
            var projMatrix = GL.GetGPUProjectionMatrix(parameters.projectionMatrix, false);
            
            // T ry to mimic how Unity sets the reverse Z projection matrix with their matrices
            if (SystemInfo.usesReversedZBuffer)
            {
                // Negating the whole third row flips the sign of clip-space z, reversing the depth
                // direction.
                projMatrix.m20 = -projMatrix.m20;
                projMatrix.m21 = -projMatrix.m21;
                projMatrix.m22 = -projMatrix.m22;
                projMatrix.m23 = -projMatrix.m23;
            }

            buffer.SetViewProjectionMatrices(parameters.viewMatrix, projMatrix);
            
            for (var i = 0; i < casters.Count; i++)
            {
                var caster = casters[i];

                // Unity's null check is also true for destroyed objects, so entries whose
                // renderer, mesh or material was destroyed after being added are skipped.
                if (caster.renderer == null || caster.mesh == null || caster.material == null)
                    continue;

                if (!caster.renderer.enabled)
                    continue;
                
                // The model matrix is read from the transform at draw time, so casters that moved
                // render where they are now, while their stored worldBounds keep the value from
                // when they were added.
                buffer.DrawMesh(caster.mesh, caster.transform.localToWorldMatrix, caster.material, caster.submeshIndex, caster.pass);
            }
            
            // The buffer is executed through Graphics instead of a ScriptableRenderContext, so
            // this call submits the shadow map on its own.
            UnityEngine.Graphics.ExecuteCommandBuffer(buffer);
        }

        public static ShadowMapParameters ComputeShadowParameters(Vector3 lightDirection, Bounds worldBounds, Vector3 worldPosition)
        {
            var parameters = new ShadowMapParameters
            {
                zNear = 0.001f
            };
            
            // Compute the maximum size of the bounds.
            var probeSize = Mathf.Max(worldBounds.size.x, Mathf.Max(worldBounds.size.y, worldBounds.size.z));
            // The 0.1 floor keeps the projection from collapsing when the bounds are empty or
            // flat: a zero-size Bounds still gives a 0.1 by 0.1 view.
            probeSize = Mathf.Max(probeSize, 0.1f);
            var boundExtent = probeSize * 0.5f;

            parameters.zFar = probeSize;
            
            // Example: bounds of size (4, 2, 6) give probeSize 6, boundExtent 3 and zFar 6, so the
            // eye sits 3 units back along the light from worldPosition.
            var position = worldPosition - lightDirection * parameters.zFar * 0.5f;
            // The rotation faces against the light. viewMatrix is the plain inverse without
            // Unity's camera z flip, so points lying along lightDirection get negative view z,
            // which Matrix4x4.Ortho treats as in front.
            var rotation = Quaternion.LookRotation(-lightDirection, Vector3.up);
            var trs = Matrix4x4.TRS(position, rotation, Vector3.one);
            var viewMatrix = trs.inverse;
            // With the example values, x runs from 3 to -3, y from -3 to 3, and depth from 0.001
            // to 12, which puts worldPosition at depth 3.
            var projectionMatrix = Matrix4x4.Ortho(boundExtent, -boundExtent, -boundExtent, boundExtent, parameters.zNear, parameters.zFar * 2.0f);
            
            parameters.viewMatrix = viewMatrix;
            parameters.projectionMatrix = projectionMatrix;
            parameters.shadowMatrix = GL.GetGPUProjectionMatrix(projectionMatrix, true) * viewMatrix;
            return parameters;
        }

        public static RenderTexture CreateShadowMapTexture(int resolution)
        {
            // Width and height both equal resolution, and the Shadowmap format with a 16-bit depth
            // buffer and no mips or MSAA gives a single depth surface.
            var texture = new RenderTexture(new RenderTextureDescriptor
            {
                width = resolution,
                height = resolution,
                useMipMap = false,
                dimension = TextureDimension.Tex2D,
                colorFormat = RenderTextureFormat.Shadowmap,
                depthBufferBits = 16,
                volumeDepth = 1,
                msaaSamples = 1,
                mipCount = 1
            })
            {
                // HideAndDontSave keeps the texture out of the hierarchy, scene saving and
                // automatic unloading, so the caller has to release it.
                name = "LocalDirectionalShadowMap",
                hideFlags = HideFlags.HideAndDontSave
            };
            return texture;
        }

        /// <summary>
        /// Each entry covers one material slot: pass is the index of the named shadow pass, and
        /// submeshIndex equals the slot index.
        /// </summary>
        public struct ShadowCaster
        {
            public Renderer renderer;
            public Mesh mesh;
            public Material material;
            public Transform transform;
            public int pass;
            public int submeshIndex;
            public Bounds worldBounds;
        }
        
        public static Bounds ComputeWorldBounds(List<ShadowCaster> casters)
        {
            var worldbounds = new Bounds();

            // Null and empty lists both return a default Bounds with zero center and size.
            var count = casters?.Count ?? 0;
            
            if (casters is {Count: > 0})
            {
                // Starting from the first entry instead of the default Bounds keeps the world
                // origin out of the union.
                worldbounds = casters[0].worldBounds;

                for (var i = 1; i < count; i++)
                {
                    worldbounds.Encapsulate(casters[i].worldBounds);
                }            
            }

            return worldbounds;
        }

        public struct ShadowReceiver
        {
            public Renderer renderer;
            public int materialIndex;
            public MaterialPropertyBlock propertyBlock;
        }

        public static Bounds ComputeWorldBounds(List<ShadowReceiver> receivers)
        {
            var worldbounds = new Bounds();

            var count = receivers?.Count ?? 0;

            if (receivers is { Count: > 0 })
            {
                // Receiver bounds are read from the renderer at call time, unlike casters, whose
                // bounds were stored when they were added.
                worldbounds = receivers[0].renderer.bounds;

                for (var i = 1; i < count; i++)
                {
                    worldbounds.Encapsulate(receivers[i].renderer.bounds);
                }
            }

            return worldbounds;
        }

        public static void AddReceiversMaterials(ref List<ShadowReceiver> receiversMaterials, Renderer[] renderers, string[] receiverShaderNames = null)
        {
            // A null name list keeps every material, while an empty list keeps none, because the
            // set then contains nothing.
            var shaderNamesSet = receiverShaderNames == null ? null : new HashSet<string>(receiverShaderNames);
            
            var rendererCount = renderers.Length;
            for (var i = 0; i < rendererCount; i++)
            {
                var renderer = renderers[i];

                if (renderer == null)
                    continue;

                var materials = renderer.sharedMaterials;
                
                if (materials == null) 
                    continue;
                
                for (var j = 0; j < materials.Length; j++)
                {
                    var material = materials[j];
                    
                    if (material == null || material.shader == null)
                        continue;
                    
                    if (shaderNamesSet != null && !shaderNamesSet.Contains(material.shader.name)) 
                        continue;
                    
                    // One receiver is added per matching material slot, so a renderer with three
                    // matching materials yields entries with materialIndex 0, 1 and 2.
                    var info = new ShadowReceiver
                    {
                        materialIndex = j,
                        renderer = renderer,
                        propertyBlock = new MaterialPropertyBlock()
                    };
                        
                    receiversMaterials.Add(info);
                }
            }
        }
        
        public static void AddReceiversMaterials(ref List<ShadowReceiver> receiversMaterials, GameObject go, string[] receiverShaderNames = null)
        {
            var lodGroups = go.GetComponentsInChildren<LODGroup>(true);

            // All renderers in the hierarchy, including inactive ones, are used only when there is
            // no LOD group. Otherwise only renderers listed in some LOD are visited, and a
            // renderer listed in several LODs is added once per LOD.
            if (lodGroups.Length == 0)
            {
                var renderers = go.GetComponentsInChildren<Renderer>(true);
                AddReceiversMaterials(ref receiversMaterials, renderers, receiverShaderNames);
                return;
            }

            var count = lodGroups.Length;
            for (var i = 0; i < count; i++)
            {
                var lodGroup = lodGroups[i];
                var lods = lodGroup.GetLODs();

                var lodCount = lodGroup.lodCount;
                for (var j = 0; j < lodCount; j++)
                {
                    var lod = lods[j];
                    AddReceiversMaterials(ref receiversMaterials, lod.renderers, receiverShaderNames);
                }
            }
        }
        
        public static void AddShadowCasters(ref List<ShadowCaster> shadowCasterRenderers, Renderer[] renderers, string shadowCasterPassName)
        {
            var rendererCount = renderers.Length;
            for (var i = 0; i < rendererCount; i++)
            {
                var renderer = renderers[i];

                if (renderer == null)
                    continue;
                
                var materials = renderer.sharedMaterials;

                if (materials == null)
                    continue;
                
                // The mesh comes from a MeshFilter on the renderer's own object, so renderers
                // without one cannot cast.
                var meshFilter = renderer.GetComponent<MeshFilter>();

                if (meshFilter == null)
                    continue;

                for (var j = 0; j < materials.Length; j++)
                {
                    var material = materials[j];
                
                    if (material == null || material.shader == null)
                        continue;
                
                    // FindPass returns -1 when the shader has no pass with that name, and such
                    // materials are skipped.
                    var pass = material.FindPass(shadowCasterPassName);
                
                    if (pass == -1)
                        continue;
                    
                    var info = new ShadowCaster
                    {
                        renderer = renderer,
                        worldBounds = renderer.bounds,
                        mesh = meshFilter.sharedMesh,
                        material = material,
                        pass = pass,
                        submeshIndex = j,
                        transform = meshFilter.transform
                    };
                    
                    shadowCasterRenderers.Add(info);
                }
            }
        }
        
        public static void AddShadowCasters(ref List<ShadowCaster> shadowCasterRenderers, GameObject go, string shadowCasterPassName, int useLOD = 0)
        {
            // Each LOD group contributes only the renderers at level useLOD, which must be a valid
            // index into every group's LOD array. Renderers outside LOD groups are ignored once
            // any group exists.
            var lodGroups = go.GetComponentsInChildren<LODGroup>(true);

            if (lodGroups.Length == 0)
            {
                var renderers = go.GetComponentsInChildren<Renderer>(true);
                AddShadowCasters(ref shadowCasterRenderers, renderers, shadowCasterPassName);
                return;
            }

            var count = lodGroups.Length;
            for (var i = 0; i < count; i++)
            {
                var lodGroup = lodGroups[i];
                var lods = lodGroup.GetLODs();
                var lod = lods[useLOD];
                AddShadowCasters(ref shadowCasterRenderers, lod.renderers, shadowCasterPassName);
            }
        }
    }
}

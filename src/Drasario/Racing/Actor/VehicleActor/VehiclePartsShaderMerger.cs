/*
 * Merges the renderers of one LOD whose materials use a given shader into combined meshes, tagging
 * each vertex with the index of the node that owns its part. The index goes into UV channel 3 and
 * matches the node's position in the transform list recorded for each resulting MeshRenderer in
 * mergedMeshDictionary; the caller uses that list to drive per-node matrices. After merging, the
 * source objects lose their MeshRenderer and MeshFilter but remain in the hierarchy.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Graphics;
using UnityEngine;

namespace Drasario.Racing.Actor.VehicleActor
{
    public static class VehiclePartsShaderMerger
    {
        private const int INDEX_UV_CHANNEL = 3;

        /// <summary>
        /// Returns at once if no renderer uses the shader. Only one group is created below, so all
        /// matching renderers go into a single merge operation and share one transform list.
        /// Example: renderers A, B and C owned by root, Door and root get indices 0, 1 and 0, and
        /// the list [root, Door].
        /// </summary>
        public static async Task Merge(GameObject parent, string shader, Renderer[] renderers,
                                       Dictionary<Transform, List<Renderer>> nodes,
                                       Dictionary<MeshRenderer, List<Transform>> mergedMeshDictionary,
                                       List<MeshRenderer> createdRenderers, Bounds bounds)
        {
            List<Renderer> rendererWithShader = FindRenderersWithShader(renderers, shader);
            if (rendererWithShader.Count == 0)
            {
                return;
            }

            List<List<Transform>> meshAttachedTransforms = new List<List<Transform>>();
            List<List<GameObject>> gameObjectsToMerge = new List<List<GameObject>>();
            meshAttachedTransforms.Add(new List<Transform>());
            gameObjectsToMerge.Add(new List<GameObject>());
            for (int i = 0; i < rendererWithShader.Count; i++)
            {
                Renderer rend                          = rendererWithShader[i];
                MeshFilter   mf                           = rend.gameObject.GetComponentNoAlloc<MeshFilter>();
                Transform transformAttachedToRenderer = FindTransformForRenderer(nodes, rend);
                List<Transform> attachedTransforms = meshAttachedTransforms.GetLast();
                List<GameObject> gos = gameObjectsToMerge.GetLast();
                int indexOfTransform = attachedTransforms.IndexOf(transformAttachedToRenderer);
                if (indexOfTransform == -1)
                {
                    attachedTransforms.Add(transformAttachedToRenderer);
                    indexOfTransform = attachedTransforms.Count - 1;
                }
                SetPartIndex(mf, indexOfTransform);
                gos.Add(rend.gameObject);
            }

            for (int ind = 0; ind < gameObjectsToMerge.Count; ++ind)
            {
                List<GameObject> gameObjects = gameObjectsToMerge[ind];
                List<Transform> attachedTransform = meshAttachedTransforms[ind];
                MergeMeshesOperation mergeOperation = new MergeMeshesOperation(parent, gameObjects)
                {
                    DestroyChildren            = false,
                    UploadMeshDataNoLongerReadable = true,
                };
                // Execute starts the operation; completion is then polled through IsDone, yielding
                // to the caller between checks.
                mergeOperation.Execute();

                while (!mergeOperation.IsDone)
                {
                    await Task.Yield();
                }

                for (int i = 0, count = mergeOperation.MergedMeshes.Count; i < count; ++i)
                {
                    GameObject go = mergeOperation.MergedMeshes[i];
                    MeshRenderer rend = go.GetComponentNoAlloc<MeshRenderer>();
                    MeshFilter   mf   = go.GetComponentNoAlloc<MeshFilter>();
                    // Each mesh produced by this operation maps to the same transform list. The
                    // given bounds replace each mesh's bounds, so all merged meshes share the
                    // caller's root-space box.
                    mergedMeshDictionary.Add(rend, attachedTransform);
                    createdRenderers.Add(rend);
                    mf.sharedMesh.bounds = bounds;
                }

                // Source components are removed only after the merged meshes have been registered.
                RemoveMeshFiltersAndRenderers(gameObjects);
            }
        }

        /// <summary>
        /// Selects renderers that have at least one material whose shader name equals shader
        /// exactly. Each renderer is added once, on its first matching material.
        /// </summary>
        private static List<Renderer> FindRenderersWithShader(Renderer[] renderers, string shader)
        {
            List<Renderer> rendWithShader = new List<Renderer>();
            for (int r = 0; r < renderers.Length; r++)
            {
                Renderer rend          = renderers[r];
                Material[]   materials    = rend.GetInstantiatedMaterials();
                if (materials != null)
                {
                    for (int m = 0; m < materials.Length; m++)
                    {
                        if (materials[m] != null && materials[m].shader != null && materials[m].shader.name.Equals(shader))
                        {
                            rendWithShader.Add(rend);
                            break;
                        }
                    }
                }
            }

            return rendWithShader;
        }

        /// <summary>
        /// Scans the dictionary linearly and returns the owner whose renderer list contains
        /// renderer, or null if none does.
        /// </summary>
        private static Transform FindTransformForRenderer(Dictionary<Transform, List<Renderer>> nodes, Renderer renderer)
        {
            foreach (KeyValuePair<Transform, List<Renderer>> node in nodes)
            {
                if (node.Value.Contains(renderer))
                {
                    return node.Key;
                }
            }

            return null;
        }

        /// <summary>
        /// Writes (index, 0, 0, 0) to each vertex in UV channel 3. Reading meshFilter.mesh gives
        /// the filter its own mesh copy, so the shared asset is left unchanged.
        /// UploadMeshData(false) keeps the data readable for the merge that follows.
        /// </summary>
        private static void SetPartIndex(MeshFilter meshFilter, int index)
        {
            Mesh mesh = meshFilter.mesh;
            int vertexCount = mesh.vertexCount;
            var uvs         = new List<Vector4>(vertexCount);
            for (int i = 0; i < vertexCount; ++i)
            {
                uvs.Add(new Vector4(index, 0f, 0f, 0f));
            }

            mesh.SetUVs(INDEX_UV_CHANNEL, uvs);
            mesh.UploadMeshData(false);
        }

        /// <summary>
        /// DestroyImmediate removes the components within the same call rather than at the end of
        /// the frame.
        /// </summary>
        private static void RemoveMeshFiltersAndRenderers(List<GameObject> gameObjects)
        {
            for (int i = 0, count = gameObjects.Count; i < count; ++i)
            {
                MeshRenderer mr = gameObjects[i].GetComponentNoAlloc<MeshRenderer>();
                if (mr != null)
                {
                    Object.DestroyImmediate(mr);
                }
                MeshFilter mf = gameObjects[i].GetComponentNoAlloc<MeshFilter>();
                if (mf != null)
                {
                    // The filter holds its own mesh instance, created when the part index was written.
                    Object.DestroyImmediate(mf.sharedMesh);
                    Object.DestroyImmediate(mf);
                }
            }
        }
    }
}

/*
 * Builds merged mesh GameObjects under a root from the MeshRenderers beneath a list of objects.
 * The constructor walks every MeshRenderer in each listed object's hierarchy, including inactive
 * ones, and sorts each submesh into a CombineGroup matched by material name, caching one MeshData
 * per distinct Mesh. Merge schedules every group's jobs, then waits either by blocking or by
 * yielding a frame at a time. It then creates one child object per group with the merged mesh and
 * material, optionally destroys the listed objects, and disposes the cache. The groups are cleared
 * at the end, so a second Merge creates nothing.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using UnityEngine;

namespace Drasario.DOTS.MergeMeshesJobs
{
    public class MergeMeshes
    {
        public List<GameObject> MergedMeshes => _mergedMeshes;
        public bool DestroyChildren { get; set; }
        public bool UploadMeshDataNoLongerReadable { get; set; }
        
        private GameObject _root;
        private const string MergeName = "MergedMesh";
        private List<GameObject> _meshesToMerge;

        /// <summary>
        /// Holds one MeshData per Mesh, so a mesh shared by many renderers is read once; disposed
        /// by Clear.
        /// </summary>
        private Dictionary<Mesh, MeshData> _meshToMeshData = new Dictionary<Mesh, MeshData>();
        private List<CombineGroup> _groups = new List<CombineGroup>();

        private List<GameObject> _mergedMeshes = new List<GameObject>();

        public MergeMeshes(GameObject root, List<GameObject> meshesToMerge)
        {
            _root = root;
            _meshesToMerge = meshesToMerge;
            
            foreach (var gameObject in meshesToMerge)
            {
                var meshRenderers = gameObject.transform.GetComponentsInChildren<MeshRenderer>(true);
                foreach (var meshRenderer in meshRenderers)
                {
                    AddGameObject(meshRenderer.gameObject);
                }
            }
        }

        //合并网格
        public async Task Merge(bool asynchrone = false)
        {
            // Persistent because the list may live across awaited frames, which Temp allocations
            // cannot.
            var jobhandles = new NativeList<JobHandle>(Allocator.Persistent);
            
            //启动job
            foreach (var group in _groups)
            {
                jobhandles.Add(group.MergeJob());
            }
            
            //逐帧等待所有任务结束
            if (asynchrone)
            {
                //等待Job处理完毕
                var allhandle = JobHandle.CombineDependencies(jobhandles.AsArray());
                
                // Polls once per frame through Task.Yield instead of blocking the main thread.
                while (!allhandle.IsCompleted)
                {
                    //吃掉这一帧
                    await Task.Yield();
                }
                
                // Still called after IsCompleted so the job system marks the work finished before
                // the main thread reads the merged arrays.
                allhandle.Complete();
            }
            else
            {
                //阻塞等待Job处理完毕
                JobHandle.CompleteAll(jobhandles.AsArray());
            }

            jobhandles.Dispose();


            //生成Mesh
            foreach (var group in _groups)
            {
                var mesh = group.CreateMesh();

                // UploadMeshData(true) releases the CPU-side copy, so scripts can no longer read
                // the mesh.
                if (UploadMeshDataNoLongerReadable)
                    mesh.UploadMeshData(true);

                var combinePrefab = new GameObject();
                combinePrefab.name = MergeName + " " + group.MaterialName;
                
                var meshFilter = combinePrefab.AddComponent<MeshFilter>();
                meshFilter.sharedMesh = mesh;
                
                var meshRenderer = combinePrefab.AddComponent<MeshRenderer>();
                meshRenderer.sharedMaterial = group.Material;
                
                // An identity local transform under the root matches the root-local space that the
                // vertices were transformed into.
                combinePrefab.transform.parent = _root.transform;
                combinePrefab.transform.localPosition = Vector3.zero;
                combinePrefab.transform.localScale = Vector3.one;
                combinePrefab.transform.localRotation = Quaternion.identity;
                
                _mergedMeshes.Add(combinePrefab);
            }

            if (DestroyChildren)
            {
                // Destroys the listed objects themselves, which removes every renderer gathered
                // from their hierarchies.
                foreach (var item in _meshesToMerge)
                {
                    if (Application.isEditor)
                        GameObject.DestroyImmediate(item);
                    else
                        GameObject.Destroy(item);
                }
            }
            
            // Disposes the cached MeshData and drops the groups; each group's MergedMeshData was
            // already disposed by CreateMesh.
            Clear();
        }

        private bool AddGameObject(GameObject gameObject)
        {
            var meshFilter = gameObject.GetComponent<MeshFilter>();
            var meshRenderer = gameObject.GetComponent<MeshRenderer>();
            if (meshFilter == null || meshRenderer == null)
                return false;
            var materials = meshRenderer.sharedMaterials;
            var mesh = meshFilter.sharedMesh;
            MeshData meshData = GetMeshData(mesh);
            
            // Each submesh becomes its own combine entry; a submesh with no matching material slot
            // gets a null material.
            for (var i = 0; i < mesh.subMeshCount; i++)
            {
                var material = i < materials.Length ? materials[i] : null;
                var combineGroup = FindGroup(meshData, material);
                if (combineGroup == null)
                {
                    combineGroup = new CombineGroup();
                    combineGroup.Material = material;
                    combineGroup.MaterialName = material != null ? material.name : null;
                    _groups.Add(combineGroup);
                }

                var combineData = new MeshCombineData();
                combineData.Data = meshData;
                combineData.SubMeshIndex = i;
                // Maps the object's local space into the root's local space, e.g. a child 2 units
                // right of a root at the origin gets a translation of 2 on x.
                combineData.Transform = _root.transform.worldToLocalMatrix * gameObject.transform.localToWorldMatrix;
                combineData.LightmapTilingOffset = meshRenderer.lightmapScaleOffset;

                combineGroup.AddCombineData(combineData);
            }

            return true;
        }
        
        private void Clear()
        {
            foreach (var item in _meshToMeshData.Values)
            {
                item.Dispose();
            }

            _meshToMeshData.Clear();
            _groups.Clear();
        }

        /// <summary>
        /// Matching uses the material name alone and never looks at meshData, so two materials with
        /// the same name share a group.
        /// </summary>
        private CombineGroup FindGroup(MeshData meshData, Material material)
        {
            foreach (var item in _groups)
            {
                if (item.MaterialName == (material != null ? material.name : null))
                {
                    return item;
                }
            }

            return null;
        }

        private MeshData GetMeshData(Mesh mesh)
        {
            MeshData meshData;
            
            if (!_meshToMeshData.TryGetValue(mesh, out meshData))
            {
                meshData = new MeshData(mesh);
                meshData.Descriptors = mesh.GetVertexAttributes();
                _meshToMeshData.Add(mesh, meshData);
            }

            return meshData;
        }
    }
}

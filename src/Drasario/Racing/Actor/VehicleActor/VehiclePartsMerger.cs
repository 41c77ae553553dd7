/*
 * Flattens a built vehicle's part hierarchy into merged meshes, per shader and per LOD, once the
 * actor's builder reports that creation is complete. Before merging, each owning node (an animated
 * node or one named by a merge chunk) is moved to the root pose so its geometry is baked in root
 * space, and its local pose is restored afterwards. Merged meshes that serve several nodes get the
 * CUSTOM_MATRIX keyword and a VehiclePartsMergerRenderer, which feeds those nodes' live matrices
 * to the shader. OnRenderingModuleCreated must run first, because it sets _actor and the
 * subscription that starts MergeActorAsync. The merged renderers are then appended to the LOD
 * group, and a graphics refresh is queued for the next Update.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Graphics;
using Drasario.Vehicle;
using UnityEngine;

namespace Drasario.Racing.Actor.VehicleActor
{
    [RequireComponent(typeof(IVehicleActor))]
    public class VehiclePartsMerger : MonoBehaviour, IVehicleActorExternalMerger
    {
        /// <summary>
        /// Exact shader names to merge. Each name gets its own merge pass per LOD, and the passes
        /// run in list order.
        /// </summary>
        [SerializeField]
        private List<string> _shaders = new List<string>();

        /// <summary>
        /// Per-axis multiplier applied to the size of the computed root-space bounds before they
        /// are assigned to every merged mesh; the center is kept. With a box of size (2, 1, 4), the
        /// default gives (3, 1, 4.4).
        /// </summary>
        [SerializeField]
        private Vector3 _meshBoundsCoefficient = new Vector3(1.5f, 1f, 1.1f);

        /// <summary>
        /// One-based bit number for the merged renderers' rendering layer mask: the value n becomes
        /// bit n−1, so the default 1 yields mask 1 and a value of 3 yields mask 4.
        /// </summary>
        [SerializeField]
        private uint _renderingLayerMask = 1;

        private const string SHADER_KEYWORD = "CUSTOM_MATRIX";

        private IVehicleActor _actor;
        /// <summary>
        /// Set only after a merge has finished; later creation-completed callbacks then return
        /// without merging again.
        /// </summary>
        private bool          _isMerged;
        /// <summary>
        /// Raised at the end of a merge and consumed by the next Update.
        /// </summary>
        private bool          _needUpdatingGraphics;

        public List<string> Shaders
        {
            get { return _shaders; }
            set { _shaders = value; }
        }

        public Vector3 MeshBoundsCoefficient
        {
            get => _meshBoundsCoefficient;
            set => _meshBoundsCoefficient = value;
        }

        private void OnDestroy()
        {
            if (_shaders != null)
            {
                _shaders.Clear();
                _shaders = null;
            }
        }

        /// <summary>
        /// After a disable, OnRenderingModuleCreated must run again before any merge, because
        /// MergeActorAsync and GetNodes read _actor.
        /// </summary>
        private void OnDisable()
        {
            if ((Object)_actor != null && _actor.Builder != null)
            {
                _actor.Builder.CreationCompletedAsync -= OnCreationCompleted;
            }

            _actor = null;
        }

        /// <summary>
        /// Calls UpdateChildrenGraphics once per merge. The flag is cleared before the call, so the
        /// refresh is not repeated on later frames.
        /// </summary>
        private void Update()
        {
            if ((Object)_actor != null && _needUpdatingGraphics)
            {
                _needUpdatingGraphics = false;
                _actor.RenderingModule.UpdateChildrenGraphics();
            }
        }

        /// <summary>
        /// Arms the merge: caches the actor that GetNodes and MergeActorAsync read, and hooks
        /// OnCreationCompleted to the builder.
        /// </summary>
        public void OnRenderingModuleCreated()
        {
            _actor = GetComponent<VehicleActor>();
            _actor.Builder.CreationCompletedAsync += OnCreationCompleted;
        }

        /// <summary>
        /// Reads the hierarchy from the given actor's builder, but reads the animated transforms
        /// and merge settings from the cached _actor, so both must refer to the actor that was set
        /// up.
        /// </summary>
        public async Task MergeActorAsync(IVehicleActor actor)
        {
            GameObject parent = actor.Builder.HierarchyObject;
            List<Transform> nodesArray = new List<Transform>();
            Dictionary<Transform, List<Renderer>> transformRenderers = new Dictionary<Transform, List<Renderer>>();
            // Index 0 of nodesArray is the root, so renderers with no animated or chunk ancestor
            // are grouped under the root.
            nodesArray.Add(parent.transform);
            List<Transform> animatedNodes = _actor.RenderingModule.GetAnimatedTransforms();
            Transform root = parent.transform;
            // Walks each root child depth-first, so a parent appears in nodesArray before its
            // descendants.
            for (int i = 0, e = root.childCount; i < e; i++)
            {
                GetNodes(parent, root.GetChild(i).gameObject, nodesArray, transformRenderers, animatedNodes, 0);
            }

            // Only LOD 0 renderers define the bounds, and the same box is later given to the
            // merged meshes of every LOD.
            Dictionary<int, Renderer[]> renderersByLod = VehiclePartsLODMerger.GetRenderersByLODs(gameObject);
            Bounds localBounds = ComputeLocalBounds(parent.transform, renderersByLod[0]);
            localBounds.size = localBounds.size.Multiply(_meshBoundsCoefficient);

            Dictionary<Transform, PreMergeTransform> preMergeTransforms = new Dictionary<Transform, PreMergeTransform>();
            // Each owning node except the root is moved to the root's world pose with unit local
            // scale, so the merge bakes its parts as if they were attached to the root. The saved
            // local values are put back after merging.
            foreach (Transform t in nodesArray)
            {
                if (t != root)
                {
                    PreMergeTransform tr = new PreMergeTransform
                                           {
                                               Position = t.localPosition,
                                               Rotation = t.localRotation,
                                               Scale = t.localScale
                                           };
                    preMergeTransforms.Add(t, tr);
                    t.position   = root.position;
                    t.rotation   = root.rotation;
                    t.localScale = Vector3.one;
                }
            }

            Dictionary<MeshRenderer, List<Transform>> mergedMeshDictionary = new Dictionary<MeshRenderer, List<Transform>>();
            Dictionary<int, List<MeshRenderer>> mergedMeshRenderersByLod = new Dictionary<int, List<MeshRenderer>>();

            // Shaders form the outer loop and LODs the inner one, so all merges for the first
            // shader finish before the second begins. Each merged renderer is added to the list
            // for its LOD.
            for (int i = 0; i < _shaders.Count; ++i)
            {
                var shader = _shaders[i];

                foreach (KeyValuePair<int, Renderer[]> pair in renderersByLod)
                {
                    if (!mergedMeshRenderersByLod.ContainsKey(pair.Key))
                    {
                        mergedMeshRenderersByLod.Add(pair.Key, new List<MeshRenderer>());
                    }

                    List<MeshRenderer> mergedMeshRenderers = mergedMeshRenderersByLod[pair.Key];

                    await VehiclePartsShaderMerger.Merge(parent,
                                                         shader,
                                                         pair.Value,
                                                         transformRenderers,
                                                         mergedMeshDictionary,
                                                         mergedMeshRenderers,
                                                         localBounds);
                }
            }

            foreach (KeyValuePair<int, List<MeshRenderer>> pair in mergedMeshRenderersByLod)
            {
                List<MeshRenderer> renderers = pair.Value;
                for (int i = 0; i < renderers.Count; ++i)
                {
                    if (renderers[i] != null)
                    {
                        // The shift count is the mask value minus one, because subtraction binds
                        // before the shift; with the default 1 this gives 1u << 0 = 1.
                        renderers[i].renderingLayerMask = 1u << (int)_renderingLayerMask - 1;
                        // Tags each merged object with its LOD key; for LOD 0 the suffix is
                        // "_RES0".
                        renderers[i].gameObject.name   += "_RES" + pair.Key;
                    }
                }
            }

            // Restores the saved local poses. From here on, the merged meshes follow the nodes
            // only through the custom matrices set up below.
            foreach (KeyValuePair<Transform, PreMergeTransform> pair in preMergeTransforms)
            {
                Transform          t  = pair.Key;
                PreMergeTransform tr = pair.Value;
                t.localPosition = tr.Position;
                t.localRotation = tr.Rotation;
                t.localScale    = tr.Scale;
            }

            foreach (KeyValuePair<MeshRenderer, List<Transform>> pair in mergedMeshDictionary)
            {
                // A merged mesh whose parts all belonged to the root keeps the standard path: no
                // keyword and no matrix component.
                if (pair.Value.Count == 1 && pair.Value[0] == parent.transform)
                {
                    continue;
                }

                // Enables the keyword on each material of the merged renderer, then attaches a
                // VehiclePartsMergerRenderer. Its node list is ordered to match the part indices
                // written into the mesh.
                Material[] mrMaterials = GraphicsHelper.GetInstantiatedMaterials(pair.Key);
                foreach (Material mat in mrMaterials)
                {
                    mat.EnableKeyword(SHADER_KEYWORD);
                }

                pair.Key.gameObject.AddComponent<VehiclePartsMergerRenderer>().Initialize(pair.Value);
            }

            // Merged renderers join the LOD group only after every shader pass has finished.
            UpdateLodGroup(mergedMeshRenderersByLod);

            // The graphics refresh is deferred to the next Update rather than run here.
            _needUpdatingGraphics = true;
            _isMerged = true;
        }

        public void AddMergePreventer(Object preventer)
        {
        }

        public void RemoveMergePreventer(Object preventer)
        {
        }

        /// <summary>
        /// Ignores the event once a merge has finished.
        /// </summary>
        private async Task OnCreationCompleted(IVehicleActor actor)
        {
            if (_isMerged)
            {
                return;
            }

            await MergeActorAsync(actor);
        }

        /// <summary>
        /// Depth-first walk that decides which transform owns each MeshRenderer. A node becomes an
        /// owner if it is in animatedNodes, or if its name contains the RootTransformName of a
        /// merge chunk (the first match in OrderedMergeChunks); &amp;&amp; binds before ||, so a
        /// chunk match alone is enough. Owners are appended to transforms and passed down as
        /// parentIndex. Every renderer is therefore filed under its nearest owning ancestor, or
        /// under the root at index 0 if it has none. Example: with root &gt; Door (chunk) &gt;
        /// Handle (renderer), Handle is filed under Door.
        /// </summary>
        private void GetNodes(GameObject root, GameObject baseChild, List<Transform> transforms, Dictionary<Transform, List<Renderer>> transformRenderers,
                              List<Transform> animatedNodes, int parentIndex)
        {
            // With no quality module, no merge quality or no settings, mergeChunk stays null and
            // only animated nodes become owners.
            VehicleActorMergeSettings settings = _actor.QualityModule?.PartsMergeQuality?.MergeSettings;
            VehicleActorMergeSettings.ActorMergeChunk mergeChunk = settings?.OrderedMergeChunks.Find(x => baseChild.name.Contains(x.RootTransformName));
            
            if (animatedNodes != null && animatedNodes.Contains(baseChild.transform) || mergeChunk != null)
            {
                transforms.Add(baseChild.transform);
                parentIndex = transforms.Count - 1;
            }

            // The node's own renderer counts too, so an owner's renderer is filed under the owner
            // itself.
            MeshRenderer renderer = baseChild.GetComponentNoAlloc<MeshRenderer>();
            if (renderer != null)
            {
               Transform transform = transforms[parentIndex];
               
               if (!transformRenderers.ContainsKey(transform))
               {
                   transformRenderers.Add(transform, new List<Renderer>());
               }
               
               transformRenderers[transform].Add(renderer);
            }


            for (int i = 0, e = baseChild.transform.childCount; i < e; i++)
            {
                GetNodes(root, baseChild.transform.GetChild(i).gameObject, transforms, transformRenderers, animatedNodes, parentIndex);
            }
        }

        /// <summary>
        /// For each LOD of this object's LOD group, rebuilds the renderer list as the LOD's
        /// non-null existing renderers followed by the merged renderers created for the LOD with
        /// the same index. Does nothing if there is no LOD group.
        /// </summary>
        private void UpdateLodGroup(Dictionary<int, List<MeshRenderer>> renderersDictionary)
        {
            LODGroup group = gameObject.GetComponentNoAlloc<LODGroup>();
            
            if (group == null)
            {
                return;
            }
            List<Renderer> renderers = new List<Renderer>();
            LOD[] lods = group.GetLODs();
            for (int i = 0, e = lods.Length; i < e; i++)
            {
                LOD lod = lods[i];
                for (int j = 0, je = lod.renderers.Length; j < je; j++)
                {
                    Renderer r = lod.renderers[j];
                    if (r == null)
                    {
                        continue;
                    }

                    renderers.Add(lod.renderers[j]);
                }

                // Looks up merged renderers by the LOD group's index i, so the keys from
                // VehiclePartsLODMerger must line up with the group's LOD order.
                renderers.AddRange(renderersDictionary[i].ToArray());
                lod.renderers = renderers.ToArray();
                // LOD is a struct, so the modified copy must be stored back into the array before
                // SetLODs.
                lods[i] = lod;
                renderers.Clear();
            }

            group.SetLODs(lods);
        }

        /// <summary>
        /// Expresses each renderer's mesh bounds in root space by transforming their eight corners
        /// through worldToLocal·localToWorld, then grows one box around all of them. The box starts
        /// as an empty Bounds at the origin, so the result always contains the root's origin, and
        /// an empty array returns that zero-size box. Each renderer needs a MeshFilter with a mesh.
        /// </summary>
        public static Bounds ComputeLocalBounds(Transform root, Renderer[] renderers)
        {
            Bounds bounds  = new Bounds();
            Matrix4x4 globalWorldToLocal = root.worldToLocalMatrix;
            for (int r = 0; r < renderers.Length; r++)
            {
                Renderer renderer     = renderers[r];
                MeshFilter   meshFilter = renderer.gameObject.GetComponentNoAlloc<MeshFilter>();
                Matrix4x4    rendererTransform =  renderer.localToWorldMatrix;
                Matrix4x4    transformTRS = globalWorldToLocal * rendererTransform;
                int          boundsPointsCount = 8;
                // The temporary allocation is released within the same iteration by Dispose.
                Unity.Collections.NativeArray<Vector3> boundsPoints = new Unity.Collections.NativeArray<Vector3>(boundsPointsCount, Unity.Collections.Allocator.Temp, Unity.Collections.NativeArrayOptions.ClearMemory);
                GetBoundsPoints(meshFilter.sharedMesh.bounds, ref boundsPoints);
                for (int j = 0; j < boundsPointsCount; ++j)
                {
                    Vector3 p = transformTRS.MultiplyPoint(boundsPoints[j]);
                    bounds.Encapsulate(p);
                }
                boundsPoints.Dispose();
            }

            return bounds;
        }

        /// <summary>
        /// Fills the eight corners of an axis-aligned box. Indices 0 to 3 lie on the +z face and 4
        /// to 7 on the −z face, each face going around counterclockwise from (−x, −y). Leaves the
        /// array untouched if it is not allocated or holds fewer than eight entries. Example:
        /// center (0,0,0) with extents (1,2,3) gives point 0 = (−1,−2,3).
        /// </summary>
        private static void GetBoundsPoints(Bounds bounds, ref Unity.Collections.NativeArray<Vector3> points)
        {
            if (!points.IsCreated || points.Length < 8)
            {
                return;
            }
            
            Vector3 c = bounds.center;
            Vector3 e = bounds.extents;
            points[0] = c + new Vector3(-e.x, -e.y, e.z);
            points[1] = c + new Vector3(e.x, -e.y, e.z);
            points[2] = c + new Vector3(e.x, e.y, e.z);
            points[3] = c + new Vector3(-e.x, e.y, e.z);
            points[4] = c + new Vector3(-e.x, -e.y, -e.z);
            points[5] = c + new Vector3(e.x, -e.y, -e.z);
            points[6] = c + new Vector3(e.x, e.y, -e.z);
            points[7] = c + new Vector3(-e.x, e.y, -e.z);
        }
        
        /// <summary>
        /// Local pose saved for one node before it is moved to the root pose.
        /// </summary>
        private struct PreMergeTransform
        {
            public Vector3 Position;
            public Quaternion Rotation;
            public Vector3 Scale;       
        }
    }
}

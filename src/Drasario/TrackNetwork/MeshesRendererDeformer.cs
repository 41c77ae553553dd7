/*
 * Deforms the render meshes of a block's non-pivot models and turns them into render instances.
 * TryAdd selects models by their MeshFilter, the HideRoadAndRoadSide setting and the collider
 * debug mode. Deform prepares one MeshRendererData per model and gives it a deformed copy of the
 * mesh through DeformInternal, either directly or, in fast mode, through a background task. It
 * then completes the work within a per-frame budget and creates instances in model order.
 * DeformInternal picks one of four deform variants by which vertex channels the mesh has; with
 * Context.Multithreaded, it queues them on Context.DeformTasks as VerticesDeformerData items
 * instead of running them.
 */
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using Unity.Collections;
using Unity.Jobs;
using Drasario.Common;

namespace Drasario.TrackNetwork
{
    /// <summary>
    /// Holds the inputs and output arrays for one deform queued on Context.DeformTasks, read by the
    /// static Deform methods below. Reset clears nothing, and each enqueue assigns the fields its
    /// delegate uses.
    /// </summary>
    public class VerticesDeformerData : IResetable
    {
        public VerticesDeformer deformer;
        public DeformPart part;
        public NativeArray<Vector3> outVertices;
        public NativeArray<Vector3> outNormals;
        public NativeArray<Vector4> outTangents;
        public NativeArray<Vector2> outUV;
        public NativeArray<Vector2> outUV2;
        public NativeArray<Vector2> outUV3;
        public bool transition;
        public bool scale;
        public bool fixe;
        public bool tile;
        public MeshData meshData;

        #region Life Cycle

        void IResetable.Reset()
        {
        }

        #endregion
    }

    public class MeshesRendererDeformer : BlockDeformer
    {
        #region Fields

        /// <summary>
        /// One delegate per variant, created once, so queueing does not build a new delegate on
        /// each call.
        /// </summary>
        private static System.Action<VerticesDeformerData> _deformEvent = DeformItem;
        private static System.Action<VerticesDeformerData> _deformNormalEvent = DeformItemNormal;
        private static System.Action<VerticesDeformerData> _deformNormalTangentEvent = DeformItemNormalTangent;
        private static System.Action<VerticesDeformerData> _deformNormalTangentUVEvent = DeformItemNormalTangentUV;
        #endregion

        // #Deformer

        public override bool TryAdd(BlockModel model, Track track, ref bool addModel, bool isBridgeOrTunnel)
        {
            if (!model.Pivot)
            {
                var meshFilter = model.GetComponent<MeshFilter>();
                if (meshFilter != null)
                {
                    var mesh = Context.MeshData.Get(meshFilter);
                    if (mesh != null)
                    {
                        // Hiding applies only outside bridges and tunnels, and only to models that
                        // are neither locators nor locator children; Road and RoadSide parts are
                        // then refused.
                        if (track.Deformer.HideRoadAndRoadSide && (!isBridgeOrTunnel && !model.IsLocator && !model.IsLocatorChild))
                        {
                            if (model.DeformPart == DeformPart.Road || model.DeformPart == DeformPart.RoadSide)
                            {
                                return false; // DISCARD THIS MODEL
                            }
                        }

                        if (!track.MeshColliders.DebugMeshColliders)
                        {
                            // A model with its own MeshCollider returns true without setting
                            // addModel; MeshCollidersDeformer's TryAdd sets addModel for it when
                            // the collider mesh has data.
                            if (model.GetComponent<MeshCollider>() != null)
                            {
                                return true; // Don't add this model but don't skip bridge and tunnel objects
                            }
                        }
                        else
                        {
                            // Debug mode inverts the rule: only models with a MeshCollider are
                            // kept, so the collider geometry gets rendered.
                            if (model.GetComponent<MeshCollider>() == null)
                            {
                                return false; // DISCARD THIS MODEL
                            }
                        }

                        addModel = true;
                        return true;
                    }
                }
            }
            return false;
        }

        #region Deform

        /// <summary>
        /// Vertex-only variant, used when the mesh has no normal per vertex.
        /// </summary>
        private static void DeformItem(VerticesDeformerData item)
        {
            var vertices = item.meshData.vertices;
            item.deformer.Deform(vertices, item.outVertices, vertices.Length, item.part, item.transition, item.scale, item.fixe, item.tile);
        }

        private static void DeformItemNormal(VerticesDeformerData item)
        {
            var vertices = item.meshData.vertices;
            var deformJobHandle = item.deformer.Deform(
                vertices.Length,
                item.part,
                item.transition,
                item.scale,
                item.fixe,
                item.tile,
                vertices,
                item.outVertices,
                item.meshData.normals,
                item.outNormals);

            // Completes on the calling thread, so the queued item finishes only once its outputs
            // are written.
            deformJobHandle.Complete();
        }

        private static void DeformItemNormalTangent(VerticesDeformerData item)
        {
            var vertices = item.meshData.vertices;
            var deformJobHandle = item.deformer.Deform(
                vertices.Length,
                item.part,
                item.transition,
                item.scale,
                item.fixe,
                item.tile,
                vertices,
                item.outVertices,
                item.meshData.normals,
                item.outNormals,
                item.meshData.tangents,
                item.outTangents);
            deformJobHandle.Complete();
        }

        /// <summary>
        /// Tile variant; besides vertices, normals and tangents, it also receives the UV, UV2 and
        /// UV3 output arrays.
        /// </summary>
        private static void DeformItemNormalTangentUV(VerticesDeformerData item)
        {
            var vertices = item.meshData.vertices;
            item.deformer.Deform(
                vertices.Length,
                item.part,
                item.transition,
                item.scale,
                item.tile,
                vertices,
                item.outVertices,
                item.meshData.normals,
                item.outNormals,
                item.meshData.tangents,
                item.outTangents,
                item.meshData.uv,
                item.outUV,
                item.meshData.uv2,
                item.outUV2,
                item.meshData.uv3,
                item.outUV3);
        }

        /// <summary>
        /// Returns a real job handle only from the single-threaded normal and non-tiled
        /// normal-tangent paths; every other path returns default(JobHandle).
        /// </summary>
        public JobHandle DeformInternal(BlockModel model, VerticesDeformerCache deformerCache, MeshData meshData, MeshData instanceMeshData, bool transition, bool scale, bool fixe, bool tile, DeformPart part, bool ignoreTangent)
        {
            var jobHandle = default(JobHandle);
            var vertices = meshData.vertices;
            var verticesLength = vertices.Length;
            var outVertices = new NativeArray<Vector3>(verticesLength, Allocator.Persistent);
            instanceMeshData.vertices = outVertices;
            // UV sets and colors are copied only when the source has them, using the vertex count;
            // for example, a 24-vertex mesh with UVs gets a new 24-element uv array.
            if (meshData.uv.Length > 0)
            {
                instanceMeshData.uv = new NativeArray<Vector2>(verticesLength, Allocator.Persistent);
                NativeArray<Vector2>.Copy(meshData.uv, instanceMeshData.uv, verticesLength);
            }
            if (meshData.uv2.Length > 0)
            {
                instanceMeshData.uv2 = new NativeArray<Vector2>(verticesLength, Allocator.Persistent);
                NativeArray<Vector2>.Copy(meshData.uv2, instanceMeshData.uv2, verticesLength);
            }
            if (meshData.uv3.Length > 0)
            {
                instanceMeshData.uv3 = new NativeArray<Vector2>(verticesLength, Allocator.Persistent);
                NativeArray<Vector2>.Copy(meshData.uv3, instanceMeshData.uv3, verticesLength);
            }
            if (meshData.colors.Length > 0)
            {
                instanceMeshData.colors = new NativeArray<Color32>(verticesLength, Allocator.Persistent);
                NativeArray<Color32>.Copy(meshData.colors, instanceMeshData.colors, verticesLength);
            }
            // Normals are deformed only when there is one per vertex; otherwise the vertex-only
            // variant runs, and instance normals keep what CopyReferences set.
            if (meshData.normals.Length == vertices.Length)
            {
                var outNormals = new NativeArray<Vector3>(verticesLength, Allocator.Persistent);
                instanceMeshData.normals = outNormals;
                // Tangents also need ignoreTangent to be false and one tangent per vertex.
                if (!ignoreTangent && (meshData.tangents.Length == vertices.Length))
                {
                    var outTangents = new NativeArray<Vector4>(verticesLength, Allocator.Persistent);
                    instanceMeshData.tangents = outTangents;
                    // Multithreaded: an item is added to Context.DeformTasks with the matching
                    // static delegate and filled in, and the returned handle stays default.
                    if (Context.Multithreaded)
                    {
                        VerticesDeformerData item;
                        // Tiling selects the variant that also writes the UV outputs copied above.
                        if (tile)
                        {
                            item = Context.DeformTasks.Add(_deformNormalTangentUVEvent);
                            item.deformer = deformerCache.Data;
                            item.part = part;
                            item.outVertices = outVertices;
                            item.outNormals = outNormals;
                            item.outTangents = outTangents;
                            item.outUV = instanceMeshData.uv;
                            item.outUV2 = instanceMeshData.uv2;
                            item.outUV3 = instanceMeshData.uv3;
                            item.meshData = meshData;
                            item.transition = transition;
                            item.scale = scale;
                            item.fixe = fixe;
                            item.tile = tile;
                        }
                        else
                        {
                            item = Context.DeformTasks.Add(_deformNormalTangentEvent);
                            item.deformer = deformerCache.Data;
                            item.part = part;
                            item.outVertices = outVertices;
                            item.outNormals = outNormals;
                            item.outTangents = outTangents;
                            item.meshData = meshData;
                            item.transition = transition;
                            item.scale = scale;
                            item.fixe = fixe;
                            item.tile = tile;
                        }
                    }
                    else
                    {
                        // Single-threaded: the deformer is called directly on this thread.
                        if (tile)
                        {
                            deformerCache.Data.Deform(vertices.Length, part, transition, scale, tile, vertices, outVertices, meshData.normals, outNormals, meshData.tangents, outTangents, meshData.uv, instanceMeshData.uv, meshData.uv2, instanceMeshData.uv2, meshData.uv3, instanceMeshData.uv3);
                        }
                        else
                        {
                            jobHandle = deformerCache.Data.Deform(vertices.Length, part, transition, scale, fixe, tile, vertices, outVertices, meshData.normals, outNormals, meshData.tangents, outTangents);
                        }
                    }
                }
                else
                {
                    if (Context.Multithreaded)
                    {
                        var item = Context.DeformTasks.Add(_deformNormalEvent);
                        item.deformer = deformerCache.Data;
                        item.part = part;
                        item.outVertices = outVertices;
                        item.outNormals = outNormals;
                        item.outTangents = default;
                        item.meshData = meshData;
                        item.transition = transition;
                        item.scale = scale;
                        item.fixe = fixe;
                        item.tile = tile;
                    }
                    else
                    {
                        jobHandle = deformerCache.Data.Deform(vertices.Length, part, transition, scale, fixe, tile, vertices, outVertices, meshData.normals, outNormals);
                    }
                }
            }
            else
            {
                if (Context.Multithreaded)
                {
                    var item = Context.DeformTasks.Add(_deformEvent);
                    item.deformer = deformerCache.Data;
                    item.part = part;
                    item.outVertices = outVertices;
                    item.outNormals = default;
                    item.outTangents = default;
                    item.meshData = meshData;
                    item.transition = transition;
                    item.scale = scale;
                    item.fixe = fixe;
                    item.tile = tile;
                }
                else
                {
                    deformerCache.Data.Deform(vertices, outVertices, vertices.Length, part, transition, scale, fixe, tile);
                }
            }
            return jobHandle;
        }

        public override IEnumerator Deform(bool fastMode, TrackStreamingElapsedTime streamingElapsedTime)
        {
            var modelCount = Models.Count;
            if (modelCount == 0)
            {
                yield break;
            }

            // One deformer cache per location, shared by every model of this block in the loop.
            var deformer = Block.GetVerticesDeformer(Location);

            for (int i = 0; i < modelCount; i++)
            {
                var model = Models[i];

                var meshFilter = model.GetComponent<MeshFilter>();
                var localToWorldMatrix = GetLocalToWorldMatrix(model);
                var deformerCreationTask = deformer.CreateVerticeDeformerDataTask;
                // The deformer data may still be built by a task; Result blocks until it finishes,
                // then the task is dropped so later models reuse Data.
                if (deformerCreationTask != null)
                {
                    deformer.Data = deformerCreationTask.Result;
                    deformer.CreateVerticeDeformerDataTask = null;
                }
                // Set per model before deforming, with the negated block position as offset;
                // because LocalToWorld is identity, the deformed vertices carry the placement.
                deformer.Data.SetTransform(localToWorldMatrix, -Block.Transform.position);

                var meshData = Context.MeshData.Get(meshFilter);
                var meshRendererData = FrameObjectPool<MeshRendererData, Track>.New();
                var renderer = model.Renderer;
                meshRendererData.LightmapTilingOffset = renderer.lightmapScaleOffset;
                meshRendererData.LocalToWorld = Matrix4x4.identity;
                // Collider debug mode swaps the normal materials for collider materials.
                if (!Block.Track.MeshColliders.DebugMeshColliders)
                {
                    SetMaterials(model, meshRendererData, model.RendererMaterials);
                }
                else
                {
                    SetColMaterials(model, meshRendererData, model.RendererMaterials);
                }

                var jobHandle = default(JobHandle);
                var jobHandleDeformData = default(DeformJobsHandle);
                // In play mode, barrier models get no mesh data but still produce an instance
                // below.
                if (Application.isPlaying && model.HasFlag(DeformFlags.Barrier))
                {
                    meshRendererData.MeshData = null;
                }
                else
                {
                    var instanceMeshData = FrameObjectPool<MeshData, Track>.New();
                    instanceMeshData.CopyReferences(meshData);
                    // Submesh index arrays are copied into new persistent arrays, so each instance
                    // owns its indices.
                    instanceMeshData.subMeshes = new NativeArray<NativeArray<int>>(meshData.subMeshes.Length, Allocator.Persistent);
                    for (int subMeshIndex = 0; subMeshIndex < meshData.subMeshes.Length; subMeshIndex++)
                    {
                        instanceMeshData.subMeshes[subMeshIndex] = new NativeArray<int>(meshData.subMeshes[subMeshIndex], Allocator.Persistent);
                    }

                    if (fastMode)
                    {
                        // Fast mode leaves MeshData null and stores the task; the job handle stays
                        // default, which reports as completed.
                        meshRendererData.MeshData = null; // Will be set async
                        meshRendererData.MeshDataTask = LaunchDeformAsync(model, deformer, meshData, instanceMeshData, model.Transition, model.Scale, model.Fixe, model.Tile, Part, DeformContext.IgnoreTangents());
                    }
                    else
                    {
                        meshRendererData.MeshDataTask = null;
                        // Mesh data is assigned at once, although its arrays may still be written
                        // by the returned job or by a queued task.
                        jobHandle = DeformInternal(model, deformer, meshData, instanceMeshData, model.Transition, model.Scale, model.Fixe, model.Tile, Part, DeformContext.IgnoreTangents());
                        meshRendererData.MeshData = instanceMeshData;
                    }
                }

                jobHandleDeformData = new DeformJobsHandle(jobHandle, meshRendererData, model);
                _deformJobsHandleList.Add(jobHandleDeformData);
            }

            var deformJobsHandleListCout = _deformJobsHandleList.Count;

            // Yields at most once, after setup of all models, so the streaming budget can break
            // the frame.
            if (streamingElapsedTime != null)
            {
                yield return streamingElapsedTime.CheckYield();
            }

            // Pushes the scheduled jobs to worker threads before the loop starts waiting on them.
            JobHandle.ScheduleBatchedJobs();
            var processedItemCount = 0;
            while (processedItemCount < deformJobsHandleListCout)
            {
                var deformData = _deformJobsHandleList[processedItemCount];

                // A finished job is taken at once. An unfinished one blocks in Complete while the
                // frame budget has time left; otherwise the coroutine yields frames until it
                // finishes. For example, with three models whose second job is still running after
                // the budget is spent, the first gets its instance, then the loop waits frame by
                // frame before handling the second.
                if (!deformData.JobHandle.IsCompleted)
                {
                    if (!DeformFrameBudget.HasTimeLeft())
                    {
                        while (!deformData.JobHandle.IsCompleted)
                        {
                            yield return null;
                        }
                    }
                }

                deformData.JobHandle.Complete();

                // Instances are created in model order, each only after its own job completes.
                var instance = CreateInstance(deformData.Model);
                instance.MeshRendererData = deformData.MeshRendererData;
                processedItemCount++;
            }

            _deformJobsHandleList.Clear();
        }

        /// <summary>
        /// Runs DeformInternal on a thread-pool thread, completes its handle there, and returns the
        /// filled instanceMeshData as the task result.
        /// </summary>
        async Task<MeshData> LaunchDeformAsync(BlockModel model, VerticesDeformerCache deformer, MeshData meshData, MeshData instanceMeshData, bool transition, bool scale, bool fixe, bool tile, DeformPart part, bool ignoreTangent)
        {
            // The shared deformer gets the next model's transform before this task runs, so the
            // task deforms with a copy taken now.
            var modelDeformer = new VerticesDeformerCache { Data = deformer.Data };
            return await Task.Run(() =>
            {
                DeformInternal(model, modelDeformer, meshData, instanceMeshData, transition, scale, fixe, tile, part, ignoreTangent).Complete();
                return instanceMeshData;
            });
        }

        #endregion

        #region Fields

        /// <summary>
        /// Pending handles passed from the setup loop to the completion loop; cleared at the end of
        /// each Deform.
        /// </summary>
        private List<DeformJobsHandle> _deformJobsHandleList = new List<DeformJobsHandle>();

        #endregion
    }
}

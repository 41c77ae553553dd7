/*
 * Deforms the MeshCollider meshes of a block's models into collider data for the track. TryAdd
 * accepts models whose MeshCollider has available mesh data. Deform works at runtime only: it
 * schedules one vertex-and-normal deform job per model through the block's vertex deformer, and
 * can yield once to the streaming time budget. It then completes every job in order and registers
 * each result with the track's mesh collider store. The handle list carries pending jobs from the
 * scheduling phase to the completion phase and is emptied after each call.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Unity.Collections;
using Unity.Jobs;
using Drasario.Common;

namespace Drasario.TrackNetwork
{
    public class MeshCollidersDeformer : BlockDeformer
    {
        #region Fields

        private List<DeformJobsHandle> _deformJobsHandleList = new List<DeformJobsHandle>();

        #endregion

        // #Deformer

        public override bool TryAdd(BlockModel model, Track track, ref bool addModel, bool isBridgeOrTunnel)
        {
            var meshCollider = model.GetComponent<MeshCollider>();
            if (meshCollider != null)
            {
                var mesh = Context.MeshData.Get(meshCollider);
                if (mesh != null)
                {
                    addModel = true;
                    // In collider debug mode the model is marked not mergeable and refused here;
                    // the renderer deformer then keeps only models with a MeshCollider and draws
                    // them with collider materials.
                    if (track.MeshColliders.DebugMeshColliders)
                    {
                        model.NotMergeable = true;
                        return false;
                    }

                    return true;
                }
            }
            return false;
        }

        #region Deform

        public override IEnumerator Deform(bool fastMode, TrackStreamingElapsedTime streamingElapsedTime)
        {
            var modelCount = Models.Count;
            if (modelCount == 0)
            {
                yield break;
            }

            if (TrackTools.EditorMode)
            {
                yield break; // In editor mode, there's no colliders
            }

            // One deformer serves all models, and its transform is reset per model, so
            // SetTransform must run before each Deform call in the loop.
            var deformer = Block.GetVerticesDeformer(Location);

            for (int i = 0; i < modelCount; i++)
            {
                var model = Models[i];
                var meshCollider = model.GetComponent<MeshCollider>();
                if (meshCollider == null)
                {
                    Debug.LogError("Null mesh collider on block: " + Block.GameObject);
                    continue;
                }

                var mesh = Context.MeshData.Get(meshCollider);
                var localToWorldMatrix = GetLocalToWorldMatrix(model);
                // The offset is zero here, whereas the renderer path passes the negated block
                // position; LocalToWorld is set to identity below, so the deformed vertices are
                // used as they come out.
                deformer.Data.SetTransform(localToWorldMatrix, Vector3.zero);

                var positions = mesh.vertices;
                var normals = mesh.normals;
                // Deform reads normals using the positions count, so a model whose counts differ
                // is logged against its root and skipped.
                if (normals.Length != positions.Length)
                {
                    if (normals.Length == 0)
                    {
                        Debug.LogError("[Track] Mesh collider has no normals: " + model.GameObject.transform.root + ":" + model.GameObject, model.GameObject.transform.root);
                    }
                    else
                    {
                        Debug.LogError("[Track] Mesh collider normals length different of positions length: " + model.GameObject.transform.root + ":" + model.GameObject, model.GameObject.transform.root);
                    }
                    continue;
                }

                var length = positions.Length;
                // Persistent allocations outlive the frame and the jobs, so they must be disposed
                // explicitly by whatever releases this MeshData.
                var instanceVertices = new NativeArray<Vector3>(length, Allocator.Persistent);
                var instanceNormals = new NativeArray<Vector3>(length, Allocator.Persistent);
                var instanceMeshData = FrameObjectPool<MeshData, Track>.New();
                // After CopyReferences, the vertices, normals and submesh index arrays are
                // replaced with new arrays, so the instance does not share them with the cached
                // source mesh.
                instanceMeshData.CopyReferences(mesh);
                instanceMeshData.vertices = instanceVertices;
                instanceMeshData.normals = instanceNormals;
                instanceMeshData.subMeshes = new NativeArray<NativeArray<int>>(mesh.subMeshes.Length, Allocator.Persistent);
                for (int subMeshIndex = 0; subMeshIndex < mesh.subMeshes.Length; subMeshIndex++)
                {
                    instanceMeshData.subMeshes[subMeshIndex] = new NativeArray<int>(mesh.subMeshes[subMeshIndex], Allocator.Persistent);
                }

                var jobHandle = deformer.Data.Deform(positions.Length, Part, model.Transition, model.Scale, model.Fixe, model.Tile, positions, instanceVertices, normals, instanceNormals);
                var meshRendererData = FrameObjectPool<MeshRendererData, Track>.New();
                meshRendererData.MeshData = instanceMeshData;
                meshRendererData.LocalToWorld = Matrix4x4.identity;
                var jobHandleDeformData = new DeformJobsHandle(jobHandle, meshRendererData, model);
                _deformJobsHandleList.Add(jobHandleDeformData);
            }

            // Yields at most once, after every job is scheduled, so the jobs can run while the
            // streaming budget decides on a frame break.
            if (streamingElapsedTime != null)
            {
                yield return streamingElapsedTime.CheckYield();
            }

            {
                var deformJobsHandleListCout = _deformJobsHandleList.Count;
                for (int i = 0; i < deformJobsHandleListCout; i++)
                {
                    var deformData = _deformJobsHandleList[i];
                    // Complete blocks until the job finishes, before its output is read and handed
                    // to the collider store.
                    deformData.JobHandle.Complete();
                    SetColMaterials(_deformJobsHandleList[i].Model, _deformJobsHandleList[i].MeshRendererData, _deformJobsHandleList[i].Model.RendererMaterials);
                    Block.Track.MeshColliders.AddMeshCollider(_deformJobsHandleList[i].MeshRendererData);
                }
            }

            // Cleared so the next Deform call starts with no stale handles.
            _deformJobsHandleList.Clear();
        }

        #endregion
    }
}

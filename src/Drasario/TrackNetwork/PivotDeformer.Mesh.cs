/*
 * Pivot deformer for mesh pieces. TryAdd accepts pivot models whose mesh data can be obtained, and
 * Deform turns each placement into renderer data that either shares the cached mesh data or keeps
 * the model's own mesh.
 */
using Drasario.Common;
using UnityEngine;

namespace Drasario.TrackNetwork
{
    public class MeshesPivotDeformer : PivotDeformer
    {
        public override bool TryAdd(BlockModel model, Track track, ref bool addModel, bool isBridgeOrTunnel)
        {
            if (model.Pivot)
            {
                // With instancing, the model is marked unmergeable before the mesh-data lookup, so
                // the lookup runs with Mergeable false.
                if (track.EnableInstancing)
                {
                    model.NotMergeable = true;
                }

                var modelFilter = model.GetComponent<MeshFilter>();

                if (modelFilter != null && Context.MeshData.Get(modelFilter, model.Mergeable) != null)
                {
                    // Normally a model with a MeshCollider is claimed but not added, so no mesh
                    // instance is made for it. When mesh colliders are being debugged, only models
                    // that have one are added.
                    if (!track.MeshColliders.DebugMeshColliders)
                    {
                        if (model.GetComponent<MeshCollider>() != null)
                            return true;
                    }
                    else
                    {
                        if (model.GetComponent<MeshCollider>() == null)
                            return false;
                    }
                    addModel = true;
                    return true;
                }
            }
            return false;
        }

        public override void Deform(BlockModel model, Vector3 position, Quaternion rotation, Vector3 scale)
        {
            // Requires a renderer, since its lightmap scale and offset are copied. Mesh data is
            // shared only when the model is mergeable and the context merges meshes; otherwise the
            // model's own shared mesh is used.
            var modelFilter = model.GetComponent<MeshFilter>();
            var modelRenderer = model.Renderer;
            var matrix = Matrix4x4.TRS(position, rotation, scale);

            var meshRenderer = FrameObjectPool<MeshRendererData, Track>.New(true);
            meshRenderer.LightmapTilingOffset = modelRenderer.lightmapScaleOffset;
            meshRenderer.LocalToWorld = matrix;
            SetMaterials(model, meshRenderer, model.RendererMaterials);
            if (model.Mergeable && Context.MergeMeshes)
                meshRenderer.MeshData = Context.MeshData.Get(modelFilter, true);
            else
                meshRenderer.Mesh = modelFilter.sharedMesh;
            CreateInstance(model).MeshRendererData = meshRenderer;
        }
    }
}

/*
 * Sets up billboard rendering for the models of a block that carry a BillboardMeshContainer.
 * TryAdd claims those models during sub-block building. Before the base deform pass, PreDeform
 * sizes one billboard block per block index, material and render-queue offset. The per-model
 * Deform then writes each child billboard's world matrix into that block. When instancing is on,
 * or billboards are not active, each child becomes a mesh-renderer instance instead. The billboard
 * manager is looked up once and kept in a field that both passes read.
 */
using System.Collections;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.TrackCommon;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;
using Logger = Drasario.Common.Logger;

namespace Drasario.TrackNetwork
{
    public class BillboardPivotDeformer : MeshesPivotDeformer
    {
        /// <summary>
        /// Stays null until PreDeform finds a BillboardTrackManager on the track's GameObject, and
        /// stays null if the track has none. While null, the per-model Deform skips billboard
        /// children unless track instancing is on.
        /// </summary>
        private BillboardTrackManager _trackBillboardManager;

        /// <summary>
        /// Examples: track instancing off, runtime, Context.UseInstancing off gives true. Track
        /// instancing off, editor mode, no lightmap calculation gives false. Track instancing on
        /// always gives false.
        /// </summary>
        bool ActivateBillboards()
        {
            return (!Track.Current.EnableInstancing) && ((!TrackTools.EditorMode && !Context.UseInstancing) || Context.CalculateLightmaps);
        }

        /// <summary>
        /// Try to add a model to this collection.
        /// </summary>
        /// <param name="model">The model.</param>
        /// <param name="track">The track.</param>
        /// <param name="addModel">Set to true when the model must be added.</param>
        /// <param name="isBridgeOrTunnel">Whether the block is a bridge or a tunnel.</param>
        /// <returns>True if success, otherwise return false.</returns>
        public override bool TryAdd(BlockModel model, Track track, ref bool addModel, bool isBridgeOrTunnel)
        {
            var container = model.GameObject.GetComponentNoAlloc<BillboardMeshContainer>();
            var billboard = model.GameObject.GetComponentNoAlloc<BillboardMesh>();
            if (container != null)
            {
                addModel = true;
                if (billboard != null)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            if (billboard != null)
            {
                return true;
            }
            return false;
        }

        public override IEnumerator Deform(bool fastMode, TrackStreamingElapsedTime streamingElapsedTime)
        {
            // Sizing runs before base.Deform so the billboard blocks exist and are counted before
            // billboards are written into them.
            if (Models.Count != 0)
            {
                PreDeform();
            }

            yield return base.Deform(fastMode, streamingElapsedTime);
        }

        public void LogWarning(BillboardMeshContainer container, bool nullMesh)
        {
            if (nullMesh)
                Logger.LogWarning(GetType().Name, "Null mesh on billboard mesh" + container.gameObject.name + "(" + container.transform.root.gameObject.name + ")", container);
            else
                Logger.LogWarning(GetType().Name, "Null billboard" + container.gameObject.name + "(" + container.transform.root.gameObject.name + ")", container);
        }

        public void PreDeform()
        {
            // The lookup is retried on each call while no manager is found. Returning early leaves
            // the counts untouched, and the manager field stays null.
            if (_trackBillboardManager == null)
            {
                _trackBillboardManager = this.Block.Track.GameObject.GetComponentNoAlloc<BillboardTrackManager>();
                if (_trackBillboardManager == null)
                    return;
            }

            for (int i = 0; i < Models.Count; i++)
            {
                var model = Models[i];
                var container = model.GameObject.GetComponentNoAlloc<BillboardMeshContainer>();
                if (container != null)
                {
                    // Null children and children with a null mesh are only logged and skipped.
                    // They add nothing to the counts, and the per-model Deform skips them the same
                    // way.
                    for (int j = 0; j < container.Children.Count; j++)
                    {
                        var billboardMesh = container.Children[j];
                        if (billboardMesh == null)
                        {
                            LogWarning(container, false);
                            continue;
                        }
                        var mesh = billboardMesh.GetMesh();
                        if (mesh == null)
                        {
                            LogWarning(container, true);
                            continue;
                        }

                        var renderer = billboardMesh.gameObject.GetComponentNoAlloc<Renderer>();
                        // Children whose renderer has no material get no billboard block, so
                        // GetBillboardBlock later finds nothing for them.
                        if (renderer.sharedMaterial != null)
                        {
                            var billboardBlock = _trackBillboardManager.GetOrCreateBillboardBlock(Block.Index, renderer.sharedMaterial, container.RenderQueueOffset);

                            // Once a block is finalized its totals are fixed, so further calls on
                            // the same key add no counts. Example: two children sharing a material
                            // and offset, with 6 and 12 indices, give IndexCount 18 and
                            // BillboardsCount 2.
                            if (!billboardBlock.IsFinalized)
                            {
                                var mdata = _trackBillboardManager.MeshCache.GetMeshData(mesh);
                                var indexCount = mdata.Indices.Length;

                                billboardBlock.IndexCount += indexCount;
                                billboardBlock.RegisterIndexLayout(indexCount);
                                billboardBlock.VertexCount += mesh.vertexCount;
                                billboardBlock.BillboardsCount++;
                            }
                        }
                    }
                }
                else
                {
                    Debug.LogError("[" + GetType().Name + "] Cannot handle model " + model.GameObject.name + " has it does not contain BillboardMeshContainer! Try to reimport the mesh.");
                }
            }
        }

        public override void Deform(BlockModel model, Vector3 position, Quaternion rotation, Vector3 scale)
        {
            // Instanced models are marked not mergeable, so they stay as separate objects.
            bool enableInstancing = Track.Current.EnableInstancing;
            if (enableInstancing)
            {
                model.NotMergeable = true;
            }
            if (_trackBillboardManager != null || enableInstancing)
            {
                var container = model.GameObject.GetComponentNoAlloc<BillboardMeshContainer>();
                if (container != null)
                {
                    // The block's world matrix times the model's placement gives model-to-world.
                    // Each child's local TRS is applied on top of it below.
                    Matrix4x4 localToWorld = Block.Transform.localToWorldMatrix * Matrix4x4.TRS(position, rotation, scale);

                    for (int j = 0; j < container.Children.Count; j++)
                    {
                        var billboardMesh = container.Children[j];
                        if (billboardMesh == null)
                        {
                            LogWarning(container, false);
                            continue;
                        }
                        if (billboardMesh.GetMesh() == null)
                        {
                            Logger.LogError(GetType().Name, (Block.GameObject.name + " : Null mesh on billboard mesh : " + billboardMesh.gameObject.name + "(" + billboardMesh.transform.root.gameObject.name + ")"), billboardMesh.transform.root.gameObject);
                            continue;
                        }
                        Transform t = billboardMesh.transform;
                        Matrix4x4 bbTransform = Matrix4x4.TRS(t.localPosition, t.localRotation, t.localScale);
                        Matrix4x4 m = localToWorld * bbTransform;

                        // For rotating billboards only position and scale are kept. The rotation
                        // is reset to identity.
                        if (billboardMesh.CanRotate)
                        {
                            m.SetTRS(m.GetPosition(), Quaternion.identity, m.GetScale());
                        }

                        var renderer = billboardMesh.gameObject.GetComponentNoAlloc<Renderer>();
                        // This branch uses GetBillboardBlock rather than GetOrCreate, so it
                        // depends on PreDeform having created the block under the same block
                        // index, material and render-queue offset.
                        if (!enableInstancing && ActivateBillboards())
                        {
                            var billboard = _trackBillboardManager.GetBillboardBlock(Block.Index, renderer.sharedMaterial, container.RenderQueueOffset);
                            if (billboard != null)
                            {
                                if (!billboard.IsFinalized)
                                {
                                    // Billboards are appended only while the block is not
                                    // finalized, matching the counting done in PreDeform.
                                    var billboardData = billboard.AddBillboard();
                                    billboardData.LocalToWorldMatrix = m;
                                    billboardData.PivotPosition = m.GetPosition();
                                    billboardData.CanRotate = billboardMesh.CanRotate;
                                    billboardData.SetInfoFromMesh(billboardMesh);
                                }
                            }
                            else
                            {
                                Logger.LogError(GetType().Name, "No BillboardBlock found.");
                            }
                        }
                        else
                        {
                            var block = CreateInstance(model);
                            block.DisabledLightmapping = true;
                            var data = Common.FrameObjectPool<MeshRendererData, Track>.New(true);
                            data.Materials = renderer.sharedMaterials;
                            data.MeshData = Context.MeshData.Get(billboardMesh.GetMesh());
                            // Multiplying by the inverse of the block's world matrix turns the
                            // world matrix m into the block's local space.
                            data.LocalToWorld = Block.Transform.localToWorldMatrix.inverse * m;
                            block.MeshRendererData = data;
                            // The mesh object itself is attached only for instancing. The
                            // non-instanced path relies on MeshData from the context cache.
                            if (enableInstancing) data.Mesh = billboardMesh.GetMesh();
                        }
                    }
                }
            }
            // Whenever billboards are not active, the model is flagged as not mergeable in the
            // editor, whichever branch ran above.
            if (!ActivateBillboards())
            {
                model.EditorNotMergeable = true;
            }
        }
    }
}

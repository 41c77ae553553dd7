/*
 * Recreates the colliders of pivot models at each placement. TryAdd accepts pivot models whose own
 * GameObject has at least one Collider, and requests mesh data for the mesh colliders among them.
 * At runtime, Deform copies box, sphere and capsule colliders onto a single GameObject instance
 * that it creates on first need. Mesh colliders are not instanced; they are registered with the
 * track's mesh collider store together with a world matrix and collider materials. Nothing is
 * built in editor mode, and the scratch collider list lives from Create to Destroy.
 */
using System.Collections.Generic;
using UnityEngine;
using Drasario.Common;

namespace Drasario.TrackNetwork
{
    public class CollidersPivotDeformer : PivotDeformer
    {
        private List<Collider> _colliders;

        // #Life cycle

        public override void Create(Track track)
        {
            base.Create(track);

            _colliders = new List<Collider>();
        }

        public override void Destroy()
        {
            base.Destroy();

            _colliders = null;
        }

        // #Deformer

        public override bool TryAdd(BlockModel model, Track track, ref bool addModel, bool isBridgeOrTunnel)
        {
            if (model.Pivot)
            {
                // GetComponents reads only this GameObject, not its children.
                model.GameObject.GetComponents(_colliders);
                if (_colliders.Count > 0)
                {
                    for (int i = 0; i < _colliders.Count; i++)
                    {
                        var collider = _colliders[i] as MeshCollider;
                        if (collider != null)
                        {
                            Context.MeshData.Get(collider);
                        }
                    }
                    // Pivot models with no collider at all fall through and return false.
                    addModel = true;
                    return true;
                }
            }
            return false;
        }

        #region Deform

        public override void Deform(BlockModel model, Vector3 position, Quaternion rotation, Vector3 scale)
        {
            if (TrackTools.EditorMode)
            {
                return;
            }

            // Created lazily, so a model with only mesh colliders never spawns a GameObject, and
            // all primitive colliders of the model share one instance.
            GameObject instanceGo = null;

            model.GameObject.GetComponents(_colliders);
            for (int i = 0; i < _colliders.Count; i++)
            {
                var baseCollider = _colliders[i];

                var boxCollider = baseCollider as BoxCollider;
                if (boxCollider != null)
                {
                    if (instanceGo == null)
                    {
                        instanceGo = CreateGameObjectInstance(model, position, rotation, scale).GameObject;
                    }

                    // Shape values are copied as local values onto the instance GameObject, so its
                    // placement decides where the collider ends up.
                    var instanceCollider = instanceGo.AddComponent<BoxCollider>();
                    instanceCollider.center = boxCollider.center;
                    instanceCollider.size = boxCollider.size;
                    instanceCollider.material = boxCollider.material;
                }

                var sphereCollider = baseCollider as SphereCollider;
                if (sphereCollider != null)
                {
                    if (instanceGo == null)
                    {
                        instanceGo = CreateGameObjectInstance(model, position, rotation, scale).GameObject;
                    }

                    var instanceCollider = instanceGo.AddComponent<SphereCollider>();
                    instanceCollider.center = sphereCollider.center;
                    instanceCollider.radius = sphereCollider.radius;
                    instanceCollider.material = sphereCollider.material;
                }

                var capsuleCollider = baseCollider as CapsuleCollider;
                if (capsuleCollider != null)
                {
                    if (instanceGo == null)
                    {
                        instanceGo = CreateGameObjectInstance(model, position, rotation, scale).GameObject;
                    }

                    var instanceCollider = instanceGo.AddComponent<CapsuleCollider>();
                    instanceCollider.center = capsuleCollider.center;
                    instanceCollider.radius = capsuleCollider.radius;
                    instanceCollider.height = capsuleCollider.height;
                    instanceCollider.direction = capsuleCollider.direction;
                    instanceCollider.material = capsuleCollider.material;
                }

                // Each type test is an independent cast, so a collider that matches none of the
                // four types is ignored.
                var meshCollider = baseCollider as MeshCollider;
                if (meshCollider != null)
                {
                    var mesh = Context.MeshData.Get(meshCollider);
                    if (mesh == null)
                    {
                        // Logs the block and root names, then skips only this collider.
                        Debug.LogWarning("MeshCollider has null mesh at block " + Block.GameObject.name + " " + model.GameObject.transform.root.name);
                        continue;
                    }

                    var meshRendererData = FrameObjectPool<MeshRendererData, Track>.New();
                    // Adds the block's world position, so the incoming position is relative to the
                    // block. For example, a block at (100,0,0) and a pivot position of (2,0,3)
                    // give a translation of (102,0,3); rotation and scale are used as given.
                    meshRendererData.LocalToWorld = Matrix4x4.TRS(position + Block.Transform.position, rotation, scale);
                    meshRendererData.MeshData = mesh;

                    var renderer = model.Renderer;
                    // Without a renderer, the entry is registered with no collider materials set.
                    if (renderer != null)
                    {
                        SetColMaterials(model, meshRendererData, renderer.sharedMaterials);
                    }

                    Block.Track.MeshColliders.AddMeshCollider(meshRendererData);
                }
            }
        }

        #endregion
    }
}

/*
 * Turns pivot models flagged as animated into render instances. TryAdd accepts these models and
 * requests mesh data for every MeshFilter beneath them. At runtime, when a manager is present,
 * Deform passes the model to the track's TrackAnimationManager and builds render instances only
 * for the static meshes under the object it returns. In editor mode, or without a manager, Deform
 * builds one child instance per renderable mesh directly. Both paths reuse one scratch MeshFilter
 * list that Create allocates and Destroy drops, so Create must run before TryAdd or Deform.
 */
using System.Collections.Generic;
using UnityEngine;
using Drasario.Common;

namespace Drasario.TrackNetwork
{
    public class AnimationPivotDeformer : PivotDeformer
    {
        /// <summary>
        /// Scratch list, refilled by each GetComponentsInChildren call and cleared at the end of
        /// Deform; it is null before Create and after Destroy.
        /// </summary>
        private List<MeshFilter> _meshFilters;
        private TrackAnimationManager _animationManager;

        // #Life cycle

        public override void Create(Track track)
        {
            base.Create(track);

            _meshFilters = new List<MeshFilter>();

            // The manager is fetched or added on the track's GameObject and given the track, so
            // all animated pivots of one track share the same manager.
            _animationManager = track.GetOrAddComponent<TrackAnimationManager>();
            _animationManager.Track = track;
        }

        public override void Destroy()
        {
            base.Destroy();

            _meshFilters = null;
        }

        // #Deformer

        public override bool TryAdd(BlockModel model, Track track, ref bool addModel, bool isBridgeOrTunnel)
        {
            if (model.Pivot && model.Animated)
            {
                // Passing true includes inactive children, so meshes under disabled objects also
                // have their data requested.
                model.GameObject.GetComponentsInChildren<MeshFilter>(true, _meshFilters);

                for (int i = 0; i < _meshFilters.Count; i++)
                {
                    var meshFilter = _meshFilters[i];
                    // The returned value is not kept; the call only requests the mesh data during
                    // TryAdd, ahead of Deform.
                    Context.MeshData.Get(meshFilter, false);
                }

                addModel = true;

                return true;
            }
            return false;
        }

        #region Deform

        public static bool AnimationsEnabled => true;
        
        public override void Deform(BlockModel model, Vector3 position, Quaternion rotation, Vector3 scale)
        {
            // ReferenceEquals compares only the C# reference and bypasses UnityEngine.Object's
            // overloaded null check, so a manager whose native object was destroyed still takes
            // this branch.
            if (AnimationsEnabled && !TrackTools.EditorMode && !ReferenceEquals(_animationManager, null))
            {
                var animationGo = _animationManager.AddAnimation(model, Block, position, rotation, scale);
                // When the manager returns no object, the model's own GameObject is scanned
                // instead.
                if (animationGo == null)
                {
                    animationGo = model.GameObject;
                }

                animationGo.GetComponentsInChildren<MeshFilter>(true, _meshFilters);

                for (int i = 0; i < _meshFilters.Count; i++)
                {
                    var meshFilter = _meshFilters[i];
                    // Only static meshes get render instances here; non-static ones stay under the
                    // animation object as they are.
                    if (meshFilter.gameObject.isStatic)
                    {
                        var renderer = meshFilter.gameObject.GetComponentNoAlloc<Renderer>();
                        if (renderer == null)
                        {
                            continue;
                        }

                        var mesh = meshFilter.sharedMesh;
                        if (mesh == null)
                        {
                            continue;
                        }

                        // Pooled model bound to the mesh's GameObject with no parent model, marked
                        // both Animated and Objects.
                        var animationModel = FrameObjectPool<BlockModel, Track>.New();
                        animationModel.Create(Block.Track, meshFilter.gameObject, null);
                        animationModel.Animated = true;
                        animationModel.Objects = true;
                        // Composes the pivot transform with the renderer's local matrix. For
                        // example, a pivot at (0,0,5) with no rotation and unit scale, and a
                        // renderer local offset of (1,0,0), give a translation of (1,0,5).
                        var localMatrix = Matrix4x4.TRS(position, rotation, scale) * renderer.transform.GetLocalMatrix();

                        var instance = CreateInstance(animationModel);

                        var meshRendererData = FrameObjectPool<MeshRendererData, Track>.New();
                        meshRendererData.LightmapTilingOffset = renderer.lightmapScaleOffset;
                        meshRendererData.LocalToWorld = localMatrix;
                        meshRendererData.Materials = renderer.sharedMaterials;
                        meshRendererData.MeshData = Context.MeshData.Get(mesh);
                        meshRendererData.Mesh = mesh;
                        instance.MeshRendererData = meshRendererData;
                    }
                }
            }
            else
            {
                // Editor or manager-less path: every MeshFilter that has both a renderer and a
                // mesh becomes a child instance, static or not.
                model.GameObject.GetComponentsInChildren<MeshFilter>(true, _meshFilters);

                for (int i = 0; i < _meshFilters.Count; i++)
                {
                    var meshFilter = _meshFilters[i];
                    var renderer = meshFilter.gameObject.GetComponentNoAlloc<Renderer>();
                    if (renderer == null)
                    {
                        continue;
                    }

                    var mesh = meshFilter.sharedMesh;
                    if (mesh == null)
                    {
                        continue;
                    }

                    var localMatrix = Matrix4x4.TRS(position, rotation, scale) * renderer.transform.GetLocalMatrix();

                    var meshRendererData = FrameObjectPool<MeshRendererData, Track>.New();
                    meshRendererData.LightmapTilingOffset = renderer.lightmapScaleOffset;
                    meshRendererData.LocalToWorld = localMatrix;
                    meshRendererData.Materials = renderer.sharedMaterials;
                    meshRendererData.MeshData = Context.MeshData.Get(mesh);
                    meshRendererData.Mesh = mesh;

                    var childModel = FrameObjectPool<BlockModel, Track>.New();
                    childModel.Create(Block.Track, meshFilter.gameObject, model);
                    // The child carries the parent's locator, locator index and landmark instance.
                    childModel.Locator = model.Locator;
                    childModel.LocatorIndex = model.LocatorIndex;
                    childModel.LandMarkInstance = model.LandMarkInstance;

                    var instance = CreateInstance(childModel);
                    instance.MeshRendererData = meshRendererData;
                    // Lightmapping stays enabled only for meshes whose GameObject is static.
                    instance.DisabledLightmapping = !meshFilter.gameObject.isStatic;
                }
            }

            // Cleared so the scratch list holds no component references between calls.
            _meshFilters.Clear();
        }

        #endregion
    }
}

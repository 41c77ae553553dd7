/*
 * Base for the deformers that place a block's models. Each deformer belongs to one Block, location
 * and part, and shares a DeformContext. It gathers the models it accepts through TryAdd into
 * Models and builds instances for them in its Deform coroutine. The helpers create BlockInstance
 * records registered on the block, optionally with a new child GameObject, and pick the block's
 * road materials over a model's own materials where they apply.
 */
using System.Collections;
using System.Collections.Generic;
using Drasario.Common;
using UnityEngine;

namespace Drasario.TrackNetwork
{
    public abstract class BlockDeformer : IResetable
    {
        public BlockDeformers Deformers;
        public Block Block;
        public DeformLocation Location;
        public DeformPart Part;
        public DeformContext Context;
        public bool Dynamic;
        public List<BlockModel> Models = new List<BlockModel>();

        /// <summary>
        /// Returns whether this deformer claims the model. Implementations set addModel to true
        /// when the model should also go into Models, so a true result can come with addModel left
        /// false.
        /// </summary>
        public abstract bool TryAdd(BlockModel model, Track track, ref bool addModel, bool isBridgeOrTunnel);
        public abstract IEnumerator Deform(bool fastMode, TrackStreamingElapsedTime streamingElapsedTime);

        public virtual void Reset()
        {
            Models.Clear();
        }
        public virtual void Create(Track track)
        {
        }
        public virtual void Destroy()
        {
            Models.Clear();
        }

        public Matrix4x4 GetLocalToWorldMatrix(BlockModel model)
        {
            return model.GetLocalToWorldMatrix(Block);
        }
        public BlockInstance CreateInstance(BlockModel model)
        {
            return CreateInstance(Block, model);
        }
        /// <summary>
        /// Takes a BlockInstance from the pool and adds it to the block's instance list, so the
        /// block holds every instance created through this method.
        /// </summary>
        public static BlockInstance CreateInstance(Block block, BlockModel model)
        {
            var instance = FrameObjectPool<BlockInstance, Track>.New(true);
            instance.Model = model;
            block.Instances.Add(instance);
            return instance;
        }
        /// <summary>
        /// New objects start out static; in the editor their transform is also made non-editable.
        /// </summary>
        public static GameObject CreateNewGameObject()
        {
            var gameObject = new GameObject();
            gameObject.isStatic = true;
            if (Application.isEditor)
            {
                gameObject.transform.hideFlags = HideFlags.NotEditable;
                AutoSelectBlocks.CreateDontSave(gameObject);
            }
            return gameObject;
        }

        /// <summary>
        /// The transform is parented to the block before the local values are set, so position,
        /// rotation and scale end up relative to the block. The object is then made non-static, and
        /// it is named only in debug builds and in the editor.
        /// </summary>
        public BlockInstance CreateGameObjectInstance(BlockModel model, Vector3 position, Quaternion rotation, Vector3 scale)
        {
            var instance = CreateInstance(model);
            var gameObject = CreateNewGameObject();
            if (Debug.isDebugBuild || Application.isEditor)
            {
                gameObject.name = model.Name;
            }
            gameObject.isStatic = false;
            instance.GameObject = gameObject;
            var transform = gameObject.transform;
            transform.parent = Block.Transform;
            transform.localPosition = position;
            transform.localRotation = rotation;
            transform.localScale = scale;
            return instance;
        }

        /// <summary>
        /// Road parts that are neither object pieces nor non-deformable get the block-wide road
        /// materials when Deformers provides them; every other case keeps the materials passed in.
        /// </summary>
        public void SetMaterials(BlockModel model, MeshRendererData meshRenderer, Material[] materials)
        {
            if (model.DeformPart == DeformPart.Road && !model.Objects && !model.NotDeformable)
            {
                var roadMaterials = Deformers.RoadMaterials;
                if (roadMaterials != null)
                    materials = roadMaterials;
            }
            meshRenderer.Materials = materials;
        }
        /// <summary>
        /// Same rule, applied with the collision road materials.
        /// </summary>
        public void SetColMaterials(BlockModel model, MeshRendererData meshRenderer, Material[] materials)
        {
            if (model.DeformPart == DeformPart.Road && !model.Objects && !model.NotDeformable)
            {
                var roadColMaterials = Deformers.RoadColMaterials;
                if (roadColMaterials != null)
                    materials = roadColMaterials;
            }
            meshRenderer.Materials = materials;
        }
    }
}

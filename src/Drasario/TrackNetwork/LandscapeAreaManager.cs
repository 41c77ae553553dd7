/*
 * Keeps a serialized map from track blocks to LandscapeArea objects, which can hold many areas per
 * block and many blocks per area, and lets callers link and unlink them. OnCreate prunes stale
 * entries from the map and hands each remaining area this manager. Outside editor mode it then
 * merges each area's child renderers into one mesh, while in editor mode it re-enables their
 * renderers. Afterwards it subscribes to the static delete delegate so that deleted areas are
 * unlinked from every block, sets the state to Created and fires OnPostCreatedEvent. OnDestroy
 * removes the subscription and resets the state; looking up the blocks for an area scans the whole
 * map.
 */
using Drasario.Common;
using Drasario.RoadGraph;
using Drasario.Serialization;
using Drasario.TrackCommon;
using System;
using System.Collections.Generic;
using UnityEngine;
using Logger = Drasario.Common.Logger;

namespace Drasario.TrackNetwork
{
    [ExecuteInEditMode]
    public class LandscapeAreaManager : TrackPartComponent, IDtdVersionable
    {
        public enum CreationState
        {
            UnderCreation,
            Created
        }

        /// <summary>
        /// When true, OnCreate outside editor mode combines each area's renderers and destroys that
        /// area's original children.
        /// </summary>
        public bool MergeMeshes
        {
            get { return _mergeMeshes; }
            set { _mergeMeshes = value; }
        }

        public Dictionary<Block, List<LandscapeArea>> BlocksToLandscapeAreas
        {
            get { return _blocksToLandscapeAreas; }
        }

        [DtdSerializeField]
        private bool _mergeMeshes = true;

        /// <summary>
        /// Null until OnCreate creates it; LinkBlock, UnlinkLandscapeArea and GetLandscapeAreas
        /// expect it to exist, so they need OnCreate to have run first.
        /// </summary>
        [DtdSerializeField]
        private Dictionary<Block, List<LandscapeArea>> _blocksToLandscapeAreas = null;

        /// <summary>
        /// Backing delegate for OnPostCreatedEvent, invoked at the end of each OnCreate.
        /// </summary>
        private Action _onPostCreatedEvent = null;
        [HideInInspector]
        public event Action OnPostCreatedEvent
        {
            add
            {
                // Removing before adding means a handler subscribed twice is still called once per
                // invocation.
                _onPostCreatedEvent -= value;
                _onPostCreatedEvent += value;
            }
            remove
            {
                _onPostCreatedEvent -= value;
            }
        }
        /// <summary>
        /// Set to Created at the end of OnCreate and back to UnderCreation in OnDestroy, so callers
        /// can tell whether pruning and merging have finished.
        /// </summary>
        private CreationState _landscapeAreaCreationState = CreationState.UnderCreation;
        [HideInInspector]
        public CreationState LandscapeAreaCreationState
        {
            get { return _landscapeAreaCreationState; }
        }

        #region Public methods

        /// <summary>
        /// <para>Get the list of blocks that share <c>landscapeArea</c>.</para>
        /// </summary>
        /// <param name="landscapeArea">The landscape area.</param>
        /// <returns>The list of blocks that share the same <c>landscapeArea</c>.</returns>
        public List<Block> GetLinkedBlocks(LandscapeArea landscapeArea)
        {
            if (_blocksToLandscapeAreas == null)
            {
                return new List<Block>();
            }

            // Capacity is the number of blocks in the map, the most the result can hold.
            List<Block> blocks = new List<Block>(_blocksToLandscapeAreas.Count);
            foreach (KeyValuePair<Block, List<LandscapeArea>> entry in _blocksToLandscapeAreas)
            {
                // Matching runs LandscapeArea.Equals over every block's list, so the cost grows
                // with the total number of links.
                if (entry.Value.Exists(landscapeArea.Equals))
                {
                    blocks.Add(entry.Key);
                }
            }

            return blocks;
        }

        /// <summary>
        /// <para>Link a list of blocks to a landscapeArea</para>
        /// </summary>
        /// <param name="landscapeArea">The landscape area for linking</param>
        /// <param name="blocks">The blocks to that need to be linked.</param>
        public void LinkBlocks(LandscapeArea landscapeArea, List<Block> blocks)
        {
            // Logs a warning naming the first null argument and links nothing; each block then
            // goes through LinkBlock, so existing links are not duplicated.
            if (landscapeArea == null || blocks == null)
            {
                Logger.LogWarning("Drasario.TrackNetwork",
                                  $"Parameter {((landscapeArea == null) ? "landscapeArea" : "blocks")} is null.");
                return;
            }

            foreach (Block block in blocks)
            {
                LinkBlock(landscapeArea, block);
            }
        }

        /// <summary>
        /// <para>Link a block to a LandscapeArea.</para>
        /// </summary>
        /// <param name="landscapeArea">The landscape area for linking.</param>       
        /// <param name="block">The block to that need to be linked.</param>
        public void LinkBlock(LandscapeArea landscapeArea, Block block)
        {
            if (landscapeArea == null || block == null)
            {
                Logger.LogWarning("Drasario.TrackNetwork",
                                  $"Parameter {((landscapeArea == null) ? "landscapeArea" : "block")} is null.");
                return;
            }

            List<LandscapeArea> linkedLandscapeAreas;
            // The match is by block Index, and the read below uses the key that matched, so a
            // different Block instance with the same Index shares the existing entry.
            Block existingBlock = new List<Block>(_blocksToLandscapeAreas.Keys).Find(b => b.Index == block.Index);
            if (existingBlock != null)
            {
                linkedLandscapeAreas = _blocksToLandscapeAreas[existingBlock];
                // The area is added only if it is not already present, so linking twice leaves one
                // entry.
                if (!linkedLandscapeAreas.Exists(landscapeArea.Equals))
                {
                    linkedLandscapeAreas.Add(landscapeArea);
                }
            }
            else
            {
                // A new block key starts with a one-element list holding only this area.
                linkedLandscapeAreas = new List<LandscapeArea>(1);
                linkedLandscapeAreas.Add(landscapeArea);
                _blocksToLandscapeAreas.Add(block, linkedLandscapeAreas);
            }
        }

        /// <summary>
        /// <para>Unlink a list of block to a LandscapeArea.</para>
        /// </summary>
        /// <param name="landscapeArea">The LandscapeArea for Unlinking.</param>       
        /// <param name="blocks">The blocks that need to be unlinked.</param>  
        public void UnlinkBlocks(LandscapeArea landscapeArea, List<Block> blocks)
        {
            // Each block goes through UnlinkBlock, which warns for every block that had no link to
            // the area.
            if (landscapeArea == null || blocks == null)
            {
                Logger.LogWarning("Drasario.TrackNetwork",
                                  $"Parameter {((landscapeArea == null) ? "landscapeArea" : "blocks")} is null.");
                return;
            }

            foreach (Block block in blocks)
            {
                UnlinkBlock(landscapeArea, block);
            }
        }

        /// <summary>
        /// <para>Unlink a block to a LandscapeArea.</para>
        /// </summary>
        /// <param name="landscapeArea">The landscapeArea for unlinking.</param>       
        /// <param name="block">The block that need to be unlinked.</param>  
        public void UnlinkBlock(LandscapeArea landscapeArea, Block block)
        {
            if (landscapeArea == null || block == null)
            {
                Logger.LogWarning("Drasario.TrackNetwork",
                                  $"Parameter {((landscapeArea == null) ? "landscapeArea" : "block")} is null.");
                return;
            }
            if (_blocksToLandscapeAreas == null)
            {
                return;
            }

            // The lookup uses the Block key's own equality, unlike the Index match in LinkBlock.
            if (_blocksToLandscapeAreas.TryGetValue(block, out List<LandscapeArea> linkedLandscapeAreas) &&
                linkedLandscapeAreas.Exists(landscapeArea.Equals))
            {
                // Removing the last area leaves the block with an empty list; the next OnCreate
                // drops such entries.
                linkedLandscapeAreas.Remove(landscapeArea);
            }
            else
            {
                Logger.LogWarning("Drasario.TrackNetwork",
                                  $"Try to removing a link between landscape and block but this link doesn't exist.");
            }
        }

        /// <summary>
        /// <para> Special case Unlink every relation link with a LandscapeArea(pretty every call has a complexity of 0(number of blocks in a track))</para>
        /// </summary>
        /// <param name="landscapeArea">The landscapeArea for unlinking</param>
        public void UnlinkLandscapeArea(LandscapeArea landscapeArea)
        {
            if (landscapeArea == null)
            {
                Logger.LogWarning("Drasario.TrackNetwork", "Parameter landscapeArea is null.");
                return;
            }

            // UnlinkBlock edits only the lists and never the dictionary, so enumerating Keys stays
            // valid; each block not linked to the area logs a warning.
            foreach (Block block in _blocksToLandscapeAreas.Keys)
            {
                UnlinkBlock(landscapeArea, block);
            }
        }

        /// <summary>
        /// <para> Get a list of every landscapeArea </para>
        /// </summary>       
        public HashSet<LandscapeArea> GetLandscapeAreas()
        {
            // Gathers each distinct area once, even when several blocks link to it.
            HashSet<LandscapeArea> landscapeAreas = new HashSet<LandscapeArea>();
            // we need to check every landscapeArea
            foreach (KeyValuePair<Block, List<LandscapeArea>> entry in _blocksToLandscapeAreas)
            {
                foreach (LandscapeArea landscapeArea in entry.Value)
                {
                    if (!landscapeAreas.Contains(landscapeArea))
                    {
                        landscapeAreas.Add(landscapeArea);
                    }
                }
            }

            return landscapeAreas;
        }

        #endregion Public methods

        #region Private methods

        #region Event methods

        /// <summary>
        /// Both hooks do nothing, so deserialized links are used as stored until OnCreate prunes
        /// them.
        /// </summary>
        void IDtdVersionable.OnAfterDeserialize(int version)
        {
        }

        void IDtdVersionable.OnBeforeSerialize()
        {
        }

        protected override void OnCreate()
        {
            base.OnCreate();


            // A deserialized map is pruned before areas are given their manager, so null areas
            // never get their Manager set.
            if (_blocksToLandscapeAreas == null)
            {
                _blocksToLandscapeAreas = new Dictionary<Block, List<LandscapeArea>>();
            }
            else
            {
                CleanLinksBetweenBlocksAndLandscapeAreas();
            }

            // Refreshed manager of all landscapeAreas.
            if (_blocksToLandscapeAreas.Values.Count > 0)
            {
                SetManagerOfLandscapeAreas();
            }

            // Merging happens only outside editor mode, so edited scenes keep their separate child
            // objects.
            if (!TrackTools.EditorMode)
            {
                // Merge LandscapeAreas.
                if (_mergeMeshes)
                {
                    MergeLandscapeAreas();
                }
            }
            else
            {
                foreach (LandscapeArea landscapeArea in GetLandscapeAreas())
                {
                    // Need to show mesh if LandscapeAreas already merged earlier.
                    foreach (MeshRenderer meshRenderer in landscapeArea.GetComponentsInChildren<MeshRenderer>(true))
                    {
                        meshRenderer.enabled = true;
                    }
                }
            }

            // Deletions are tracked only after the map has been pruned and the areas prepared.
            PlugEvents();

            // The state is set before the event fires, so handlers already see Created.
            _landscapeAreaCreationState = CreationState.Created;
            if (Utils.IsActionValid(ref _onPostCreatedEvent))
            {
                _onPostCreatedEvent();
            }
        }

        protected override void OnDestroy()
        {
            // Stops the static delete delegate from reaching this manager after it is destroyed.
            UnplugEvents();

            _landscapeAreaCreationState = CreationState.UnderCreation;

            base.OnDestroy();
        }

        #endregion Event methods

        #region Utils methods

        /// <summary>
        /// Drops keys that are destroyed blocks, blockerpart models or blocks with no live areas,
        /// and strips destroyed areas from the remaining lists. Example: a list {A, null, B}
        /// becomes {A, B}, while a list {null} is removed together with its key.
        /// </summary>
        private void CleanLinksBetweenBlocksAndLandscapeAreas()
        {
            List<Block> blocksToRemove = new List<Block>(_blocksToLandscapeAreas.Keys.Count);
            // Enumerates a copy of the keys because entries are reassigned during the loop and the
            // removals run afterward.
            foreach (Block block in new List<Block>(_blocksToLandscapeAreas.Keys))
            {
                // A destroyed Unity object compares equal to null here, so such keys are queued
                // for removal.
                if (block == null)
                {
                    // Better to use UnlinkBlock method but this block doesn't exist anymore.
                    blocksToRemove.Add(block);
                    continue;
                }
                // A model name containing blockerpart, in any letter case, removes the block from
                // the map entirely.
                if (block.Model != null && block.Model.name.ToLower().Contains("blockerpart"))
                {
                    blocksToRemove.Add(block);
                    continue;
                }
                List<LandscapeArea> landscapeAreas;
                if (!_blocksToLandscapeAreas.TryGetValue(block, out landscapeAreas))
                {
                    // Better to use UnlinkBlock method but this block doesn't exit anymore (or is not in the dictionary).
                    blocksToRemove.Add(block);
                    continue;
                }

                int landscapeAreaCount = landscapeAreas.Count;
                if (landscapeAreaCount == 0)
                {
                    blocksToRemove.Add(block);
                    continue;
                }
                IList<int> landscapeAreaIndicesToRemove = new List<int>(landscapeAreaCount);
                // Indices are collected in ascending order and removed from the end, so earlier
                // indices stay valid: removing {1, 3} takes out index 3 first, then index 1.
                for (int i = 0; i < landscapeAreaCount; i++)
                {
                    if (landscapeAreas[i] == null)
                    {
                        landscapeAreaIndicesToRemove.Add(i);
                    }
                }
                int landscapeAreaIndicesToRemoveCount = landscapeAreaIndicesToRemove.Count;
                if (landscapeAreaIndicesToRemoveCount == 0)
                {
                    continue;
                }
                for (int i = landscapeAreaIndicesToRemoveCount - 1; i >= 0; i--)
                {
                    landscapeAreas.RemoveAt(landscapeAreaIndicesToRemove[i]);
                }
                if (landscapeAreas.Count == 0)
                {
                    blocksToRemove.Add(block);
                    continue;
                }
                _blocksToLandscapeAreas[block] = landscapeAreas;
            }

            // Need to remove broken relation block to landscapeAreas because it mean the landscapeArea doesn't exists anymore.
            foreach (Block block in blocksToRemove)
            {
                _blocksToLandscapeAreas.Remove(block);
            }
        }

        /// <summary>
        /// Assigns this component as Manager of every linked area; an area linked to several blocks
        /// gets the same value several times.
        /// </summary>
        private void SetManagerOfLandscapeAreas()
        {
            List<LandscapeArea> landscapeAreas;
            foreach (Block block in _blocksToLandscapeAreas.Keys)
            {
                if (!_blocksToLandscapeAreas.TryGetValue(block, out landscapeAreas))
                {
                    continue;
                }

                foreach (LandscapeArea landscapeArea in landscapeAreas)
                {
                    landscapeArea.Manager = this;
                }
            }
        }

        #endregion Utils methods

        #region Initialization methods

        private void PlugEvents()
        {
            PlugDeleteObjectsEvent();
        }

        private void UnplugEvents()
        {
            UnplugDeleteObjectsEvent();
        }

        private void PlugDeleteObjectsEvent()
        {
            DestroyableBehaviour.OnDeleteDelegate -= DeleteObjects;
            DestroyableBehaviour.OnDeleteDelegate += DeleteObjects;
        }

        private void UnplugDeleteObjectsEvent()
        {
            DestroyableBehaviour.OnDeleteDelegate -= DeleteObjects;
        }

        #endregion Initialization methods

        private bool LandscapeAreaExists(LandscapeArea landscapeArea)
        {
            foreach (List<LandscapeArea> landscapeAreas in _blocksToLandscapeAreas.Values)
            {
                if (landscapeAreas.Exists(landscapeArea.Equals))
                {
                    return true;
                }
            }

            return false;
        }

        private void MergeLandscapeAreas()
        {
            foreach (LandscapeArea landscapeArea in GetLandscapeAreas())
            {
                MergeLandscapeArea(landscapeArea);
            }
        }

        /// <summary>
        /// Direct children are captured before merging so that exactly those objects are destroyed
        /// afterward; an area with no children or no renderers is left untouched.
        /// </summary>
        private void MergeLandscapeArea(LandscapeArea landscapeArea)
        {
            int childCount = landscapeArea.transform.childCount;
            if (childCount == 0)
            {
                return;
            }
            List<GameObject> gameObjectsToMerge = new List<GameObject>(childCount);
            for (int i = 0; i < childCount; i++)
            {
                gameObjectsToMerge.Add(landscapeArea.transform.GetChild(i).gameObject);
            }

            // Includes inactive objects and any renderer on the area itself, so renderers nested
            // below the direct children are merged too.
            Renderer[] childRenderers = landscapeArea.gameObject.GetComponentsInChildren<Renderer>(true);
            if (childRenderers.Length == 0)
            {
                return;
            }
            List<GameObject> rendererObjectsToMerge = new List<GameObject>(childRenderers.Length);
            foreach (Renderer renderer in childRenderers)
            {
                rendererObjectsToMerge.Add(renderer.gameObject);
            }


            MemoryOptimizedSubmeshCombineDataExtractor submeshCombineDataExtractor = new MemoryOptimizedSubmeshCombineDataExtractor();
            var submeshCombineMergeConfiguration = ScriptableObject.CreateInstance<DefaultMergeConfiguration>();
            // Lightmap data is not merged, and shadow casting mode is not ignored while combining.
            submeshCombineMergeConfiguration.MergeLightmap = false;
            submeshCombineMergeConfiguration.IgnoreShadowCastingMode = false;
            MergeMeshesOperation<Track> mergeOperation =
                new MergeMeshesOperation<Track>(submeshCombineDataExtractor, submeshCombineMergeConfiguration)
                {
                    RootObject = landscapeArea.gameObject,
                    GenerateSubMeshes = false
                };

            mergeOperation.AddMeshesToMerge(rendererObjectsToMerge);
            mergeOperation.Merge();

            mergeOperation.Clear();
            foreach (var gameObject in gameObjectsToMerge)
            {
                // Object.Destroy takes effect at the end of the frame, so the children still exist
                // until then.
                UnityEngine.Object.Destroy(gameObject);
            }
        }

        /// <summary>
        /// Reached through the static delete delegate; each deleted object that carries a
        /// LandscapeArea is unlinked from every block.
        /// </summary>
        private void DeleteObjects(List<GameObject> selection)
        {
            foreach (GameObject obj in selection)
            {
                LandscapeArea landscapeArea = obj.GetComponent<LandscapeArea>();
                if (landscapeArea != null)
                {
                    UnlinkLandscapeArea(landscapeArea);
                }
            }
        }

        #endregion Private methods
    }
}

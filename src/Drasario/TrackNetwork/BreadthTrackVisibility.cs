/*
 * Turns on only the merged track root meshes near a camera by walking the block graph breadth
 * first, starting from the block nearest the camera. Each Update clears the per-root-mesh flags
 * and reads the camera block and depth limits. It then runs the search, whose OnVisitNode callback
 * decides whether each block is in front of or behind the camera and marks it. Finally it applies
 * the flags to the root mesh GameObjects. Initialize must run before Update because it sizes the
 * flag list and hooks the callback.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.RoadGraph;
using Drasario.TrackCommon;
using UnityEngine;

namespace Drasario.TrackNetwork
{
    /// <summary>
    /// The visibility is computed using Breadth First Search algorithm from the camera nearest block.
    /// There is 2 parameters 'frontBlockVisibilityCount' and 'backBlockVisibilityCount' that increase or decrease the visibility.
    /// If 'frontBlockVisibilityCount' is set to 1, only 1 block will be seen from the camera.
    /// If 'frontBlockVisibilityCount' is set to 2, only 2 block will be seen from the camera.
    /// etc.
    /// The visibility is also affected by the orientation of the camera.
    /// </summary>
    [DtdFormerlySerializedAs("TrackVisibilty")]
    public class BreadthTrackVisibility : TrackVisibility
    {
        /// <summary>
        /// Forward vector of the camera being processed, stored by GatherCameraLocationInformations
        /// and compared with the road tangent for depth 1 blocks.
        /// </summary>
        protected Vector3 _cameraDirection;

        /// <summary>
        /// One flag per merged root mesh, in the same order as the children of
        /// BlocksMerger.RootBlockMeshes; several blocks can share one flag.
        /// </summary>
        protected List<bool> _activesRootMeshes;

        protected UndirectedBreadthFirstSearch<Block> _visitor;
        /// <summary>
        /// Maps a visited block Index to true when the block lies in front of the camera and false
        /// when behind; deeper blocks read their parent's entry.
        /// </summary>
        protected Dictionary<int, bool> _frontBlocks;

        /// <summary>
        /// Depth limits for the two sides: a block at depth d is shown while d is at most the limit
        /// of its side.
        /// </summary>
        protected int _frontCount;
        protected int _backCount;


        public BreadthTrackVisibility()
            : base()
        {
            _visitor = new UndirectedBreadthFirstSearch<Block>();
        }

        // -----
        // INIT
        // -----
        /// <summary>
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();

            _activesRootMeshes = new List<bool>();
            // Sized to RootMeshCount with false as the fill value, so ActivateRootMesh can write
            // any root mesh index.
            ListExtensions.SetMaxSize(_activesRootMeshes, _track.BlocksMerger.RootMeshCount, false);
           
            UndirectedSearch<Block> us = _visitor;
            // The search reports every reached block to OnVisitNode, which does all the marking;
            // without this hook nothing would ever be activated.
            us.VisitNode += OnVisitNode;

            GetFrontAndBackVisibilityCount(out _frontCount, out _backCount);
            // The capacity is sized for blocks along both sides plus a spare; the dictionary still
            // grows if a branching graph reaches more blocks.
            _frontBlocks = new Dictionary<int, bool>(_frontCount + _backCount + 2);
        }

        // --------
        // DESTROY
        // --------
        /// <summary>
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();

            _activesRootMeshes = null;
            _visibilityChanged = null;
            _visitor = null;
        }

        /// <summary>
        /// </summary>
        public void GetFrontAndBackVisibilityCount(out int frontBlockVisibilityCount, out int backBlockVisibilityCount)
        {
            if(TrackPlugin.Proxy != null)
            {
                TrackPlugin.Proxy.GetBlockVisibilityCount(out frontBlockVisibilityCount, out backBlockVisibilityCount);
                // Proxy values are clamped to the block count, so a limit never exceeds the number
                // of blocks; without a proxy both limits fall back to 12 unclamped.
                frontBlockVisibilityCount = Mathf.Min(frontBlockVisibilityCount, _track.Blocks.Count);
                backBlockVisibilityCount = Mathf.Min(backBlockVisibilityCount, _track.Blocks.Count);
            }
            else
            {
                Debug.LogWarning("Not TrackProxy, use default visibility");
                frontBlockVisibilityCount = backBlockVisibilityCount = 12;
            }
        }

        // ------
        // UPDATE
        // ------
        /// <summary>
        /// </summary>
        public override void Update(int cameraInstanceId, Vector3 position, Vector3 forward)
        {
            base.Update(cameraInstanceId, position, forward);
            // Flags are cleared first so that blocks the camera has moved away from switch off in
            // ActivateBlocks.
            ResetActiveBlocks();

            int startBlockIndex = GatherCameraLocationInformations(forward);

            VisitGraph(startBlockIndex);
            ActivateBlocks();
        }

        /// <summary>
        /// </summary>
        protected void ResetActiveBlocks()
        {
            for(int i = 0; i < _track.BlocksMerger.RootMeshCount; i++)
            {
                _activesRootMeshes[i] = false;
            }
        }

        /// <summary>
        /// </summary>
        protected void VisitGraph(int startBlockIndex)
        {
            Block startBlock = _track.Blocks[startBlockIndex];

            // -> OnVisitNode()
            _visitor.Visit(startBlock);
            _visitor.Clear();   // Be sure that all states are cleared to call again Visit() on this visitor.

            // Front and back entries are only valid for one search; clearing them lets the next
            // search Add the same block indexes without a duplicate key exception.
            _frontBlocks.Clear();
        }

        protected void ActivateBlocks()
        {
            bool active;
            GameObject go;
            Transform blockMeshUniquesTransform = _track.BlocksMerger.RootBlockMeshes;

            // Child i is paired with flag i, so the child count must not exceed the flag list
            // size. Only objects whose state differs are toggled and reported through
            // NotifyVisibilityChanged.
            for(int i = 0; i < blockMeshUniquesTransform.childCount; i++)
            {
                go = blockMeshUniquesTransform.GetChild(i).gameObject;
                active = _activesRootMeshes[i];

                if(go.activeSelf != active)
                {
                    go.SetActive(active);
                    NotifyVisibilityChanged(i, active);
                }
            }
        }

        /// <summary>
        /// </summary>
        protected int GatherCameraLocationInformations(Vector3 cameraForward)
        {
            _cameraDirection = cameraForward;

            int cameraBlockIndex = CameraNearestBlockIndex;
            // Limits are read again on every update, so a changed proxy setting applies on the
            // next frame.
            GetFrontAndBackVisibilityCount(out _frontCount, out _backCount);

            if(_track.Blocks[cameraBlockIndex].IsRoundAbout)
            {
                // On a roundabout the back limit is set to the front one, so both ways around the
                // ring reach the same depth.
                _backCount = _frontCount;
            }

            return cameraBlockIndex;
        }

        /// <summary>
        /// </summary>
        protected virtual void ActivateRootMesh(Block block)
        {
            // Several blocks can map to one root mesh, so the mesh turns on when any one of its
            // blocks is reached.
            _activesRootMeshes[_track.BlocksMerger.GetRootMeshIndex(block.Index)] = true;
        }

        // ------
        // VISIT
        // ------
        /// <summary>
        /// </summary>
        protected virtual void OnVisitNode(Block block, VisitParameters parameters)
        {
            // Disabled blocks are neither shown nor walked through; the search stops at them.
            if(!block.Enabled)
            {
                parameters.Stop(false);
                return;
            }

            // Determine Block direction
            bool direction;

            if(parameters.Depth == 0)
            {
                // The camera block counts as front, so it is shown whenever the front limit is not
                // negative.
                direction = true;
            }
            else if(parameters.Depth == 1)
            {
                SplineLocation cameraLocation = CameraLocation;
                RoadArc cameraArc = _track.RoadGraph.Arcs[cameraLocation.ArcIndex];

                // Determine Camera direction
                Vector3 cameraTangent = cameraArc.GetBezier().GetTangent(cameraLocation.BezierTime);
                // True when the camera looks along the arc's Bezier direction at its current
                // location.
                bool cameraDirection = Vector3Extensions.DotProduct(_cameraDirection, cameraTangent) > 0;

                // Traverse on first level children
                direction = true;

                // A neighbour touching the camera arc's source node is in front only when the
                // camera looks against the arc. One touching the target node is in front when the
                // camera looks along the arc. With no shared node the neighbour stays front.
                ArcList<RoadArc> arcs = block.RoadArcs;
                for(int i = 0; i < arcs.Count; i++)
                {
                    RoadArc a = arcs[i];

                    if(cameraArc.SourceNode.Arcs.Contains(a))
                    {
                        direction = !cameraDirection;
                        break;
                    }
                    else if(cameraArc.TargetNode.Arcs.Contains(a))
                    {
                        direction = cameraDirection;
                        break;
                    }
                }

                _frontBlocks.Add(block.Index, direction);
            }
            else
            {
                // Blocks deeper than 1 copy their parent's side, so a whole branch keeps the
                // direction chosen at depth 1.
                Block parent = _visitor.GetParentNode(block);
                direction = _frontBlocks[parent.Index];
                _frontBlocks.Add(block.Index, direction);
            }

            // Check activation
            if(parameters.Depth <= (direction ? _frontCount : _backCount))
            {
                // Example with a front limit of 2 and a back limit of 1: the camera block, two
                // levels forward and one level back are marked. A front block at depth 3 or a back
                // block at depth 2 takes the else branch, which stops the search there.
                ActivateRootMesh(block);
            }
            else
            {
                parameters.Stop(false);
            }
        }
    }
}

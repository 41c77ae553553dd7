/*
 * Places road signs (turn, stripe, speed and village speed-limit signs) along a track's blocks.
 * Before the track deforms, Create rebuilds one sign list per block, has the environment's
 * RoadSignage report sign sites through the CreateTurn, CreateStripe and CreateStraight callbacks,
 * adds village speed signs, and then subscribes CreateSignage to Block.PreDeformEvent. Each sign
 * is stored as a side plus a 0..1 fraction along its block. When a block later pre-deforms,
 * CreateSignage turns these into local transforms and adds the sign models to that block's dynamic
 * sub-blocks. Outside editor mode the component removes itself after a non-streaming deform.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Drasario.Common;
using Drasario.Serialization;
using Unity.Mathematics;
using Drasario.RoadGraph;

namespace Drasario.TrackNetwork
{
    public class TrackRoadSignage : TrackPartComponent
    {
        [DtdSerializeField]
        private bool _enabled = true;

        [DtdSerializeField]
        private bool _showGizmos = false;

        [DtdSerializeField]
        private Vector3 _offset = Vector3.zero;

        /// <summary>
        /// Set to 1 in editor mode before Create and copied into the RoadSignage's Version;
        /// otherwise keeps its serialized value.
        /// </summary>
        [DtdSerializeField]
        private int _version = 0;

        /// <summary>
        /// Index i holds the signs for the block at index i of Track.Blocks at the time Create ran;
        /// each entry's Time is a fraction within that block.
        /// </summary>
        private List<List<SignageData>> _signages;

        /// <summary>
        /// Used only in editor mode, where GetSignages finds a block's slot by identity instead of
        /// by Block.Index.
        /// </summary>
        private List<Block> _blocks;

        private RoadSignage _roadSignage;

        public new bool Enabled
        {
            get
            {
                return _enabled;
            }
            set
            {
                _enabled = value;
            }
        }

        public bool ShowGizmos
        {
            get
            {
                return _showGizmos;
            }
            set
            {
                _showGizmos = value;
            }
        }

        public Vector3 Offset
        {
            get
            {
                return _offset;
            }
            set
            {
                _offset = value;
            }
        }

        /// <summary>
        /// A sub-environment takes precedence over the environment; returns null when the track has
        /// neither.
        /// </summary>
        public static RoadSignage GetSignage(Track track)
        {
            if (track.SubEnvironment != null)
                return track.SubEnvironment.RoadSignage;
            else if (track.Environment != null)
                return track.Environment.RoadSignage;
            
            return null;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            // The event is static and holds a delegate to this instance, so it must be removed or
            // CreateSignage would keep running with the cleared lists.
            Block.PreDeformEvent -= CreateSignage;
            
            _track = null;

            _signages = null;

            _blocks = null;
            
            _roadSignage = null;
        }

        protected override void OnDrawGizmos()
        {
            base.OnDrawGizmos();

            if (_enabled && _showGizmos)
            {
                var signage = GetSignage(_track);
                if (signage != null)
                    signage.DrawGizmos(_track);
            }
        }

        protected override void OnTrackPreDeform(DeformContext context)
        {
            base.OnTrackPreDeform(context);

            if (TrackTools.EditorMode)
            {
                // Version becomes 1 when streaming is off, or when streaming is on and lightmaps
                // are being calculated; otherwise the previous value stays.
                if (!this.Track.Streaming.Enabled || (this.Track.Streaming.Enabled && context.CalculateLightmaps))
                    _version = 1;
            }
            // Create must run first because it assigns _roadSignage, which receives the version.
            Create();
            if (_roadSignage != null)
                _roadSignage.Version = _version;
        }

        protected override void OnTrackPostDeform(DeformContext context)
        {
            base.OnTrackPostDeform(context);

            // At runtime the signs were already added during pre-deform, so the component removes
            // itself; streaming deforms keep it.
            if (!TrackTools.EditorMode && !context.Streaming)
                this.Track.RemoveComponent(this);
        }
       
        private void Create()
        {
            // Unsubscribing first stops repeated Create calls from subscribing twice, and leaves a
            // disabled component with no handler at all.
            Block.PreDeformEvent -= CreateSignage;

            if (this.Track.Environment == null)
                return;

            _roadSignage = GetSignage(this.Track);

            _signages = new List<List<SignageData>>();

            _blocks = new List<Block>();

            if (_enabled)
            {
                var blocks = this.Track.Blocks;
				// One empty list per block, so the integer part of a GetTime result indexes
				// _signages directly.
				for (int i = 0; i < blocks.Count; ++i)
                {
                    _signages.Add(new List<SignageData>());
                    _blocks.Add(blocks[i]);
                }
                // The callbacks fill the lists before SpeedSigns runs, so HasSign there sees turn,
                // stripe and straight signs already placed.
                _roadSignage.Signage(this.Track, CreateTurn, CreateStripe, CreateStraight);
                SpeedSigns(this.Track);
                Block.PreDeformEvent += CreateSignage;
            }
        }

        /// <summary>
        /// True if the block has any sign on the given side, whatever its Time.
        /// </summary>
        private bool HasSign(Block block, bool rightLocation)
        {
            List<SignageData> signages;
            if (!GetSignages(block, out signages))
                return false;
            for (int i = 0; i < signages.Count; ++i)
            {
                if (signages[i].RightLocation == rightLocation)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Tracks whether the previous block was a village: entering one puts a 50 sign on the
        /// right at the block start, leaving one puts a 50 sign on the left at the start of the
        /// first non-village block; either is skipped if that side already has a sign. Flags
        /// F,T,T,F give a right sign on block 1 and a left sign on block 3.
        /// </summary>
        private void SpeedSigns(Track track)
        {
            var village = false;
            var blocks = track.Blocks;
			for (int i = 0; i < blocks.Count; ++i)
            {
                var block = blocks[i];
                var newVillage = RoadSignage.IsVillage(block);
                if (newVillage && !village && !HasSign(block, true))
                { 
                    var signage = new SignageData();
                    signage.Model = _roadSignage.Speed50SignModel;
                    signage.RightLocation = true;
                    signage.Time = 0;
                    AddSignage(i, signage);
                }
                else if (!newVillage)
                {
                    if (village && !HasSign(block, false))
                    {
                        var signage = new SignageData();
                        signage.Model = _roadSignage.Speed50SignModel;
                        signage.RightLocation = false;
                        signage.Time = 0;
                        AddSignage(i, signage);
                    }
                }
                village = newVillage;
            }
        }

        private void CreateStraight(Track track, PathItem<RoadNode, RoadArc> signItem, bool rightLocation, bool start)
        {
            float time;
            if (GetTime(signItem, out time))
            {
                // The integer part of time is the block index and the remainder the position in
                // it: 3.25 gives block 3 with Time 0.25.
                int blockIndex = (int)time;
                var signage = new SignageData();
                // start chooses the 120 model, otherwise the 90 model.
                signage.Model = start ? _roadSignage.Speed120SignModel : _roadSignage.Speed90SignModel;
                signage.RightLocation = rightLocation;
                signage.Time = time - blockIndex;
                AddSignage(blockIndex, signage);
            }
        }

        /// <summary>
        /// Projects the item's position onto its block's Bezier with a nearest-time search and adds
        /// the block index; fails when the index is outside the track's blocks.
        /// </summary>
        private bool GetTime(PathItem<RoadNode, RoadArc> item, out float time)
        {
            var blockIndex = item.GetBlockIndex();
            if (blockIndex < 0 || blockIndex >= _track.Blocks.Count)
            {
                time = 0;
                return false;
            }
            var spline = _track.Blocks[blockIndex].GetBezier();
		    float distance, parameter;
		    var t = spline.ComputeNearestTime(item.Position, out distance, out parameter);
            time = blockIndex + t;
            return true;
        }

        private void AddSignage(int blockIndex, SignageData signage)
        {
            // Out-of-range indices are dropped. A sign on the same side within 0.01 of an existing
            // Time is ignored, so the first sign added at a spot wins.
            if (blockIndex >= 0 && blockIndex < _signages.Count)
            {
                var signages = _signages[blockIndex];
                for (int i = 0; i < signages.Count; ++i)
                {
                    var sign = signages[i];
                    if (sign.RightLocation == signage.RightLocation && Mathf.Abs(sign.Time - signage.Time) < 0.01f)
                        return;
                }
                signages.Add(signage);
            }
        }

        /// <summary>
        /// Editor mode looks the block up by identity in _blocks; at runtime it trusts Block.Index,
        /// bounded by the list count.
        /// </summary>
        private bool GetSignages(Block block, out List<SignageData> signages)
        {
            if (TrackTools.EditorMode)
            {
                var index = _blocks.IndexOf(block);
                if (index >= 0)
                {
                    signages = _signages[index];
                    return true;
                }
            }
            else
            {
                var index = block.Index;
                if (index >= 0 && index < _signages.Count)
                {
                    signages = _signages[block.Index];
                    return true;
                }
            }
            signages = null;
            return false;
        }

        /// <summary>
        /// The stripe model always uses StripeSignRotation; with HardcodedRotations, succession
        /// turn and speed models face 90 degrees and any other model -90; otherwise rotation is 0.
        /// </summary>
        private Quaternion GetRotation(GameObject model)
        {
            float rotation = 0;
            if (model == _roadSignage.StripeSignModel)
                rotation = _roadSignage.StripeSignRotation;
            else if (_roadSignage.HardcodedRotations)
            {
                if (model == _roadSignage.TurnRightSuccessionModel || model == _roadSignage.TurnLeftSuccessionModel)
                    rotation = 90;
                else if (model == _roadSignage.StripeSignModel)
                    rotation = 90;
                else if (model == _roadSignage.Speed50SignModel)
                    rotation = 90;
                else if (model == _roadSignage.Speed90SignModel)
                    rotation = 90;
                else if (model == _roadSignage.Speed120SignModel)
                    rotation = 90;
                else
                    rotation = -90;
            }
            return Quaternion.Euler(0, rotation, 0);
        }

        /// <summary>
        /// Starts from the sum of the three offsets and moves z by LocalLength times time. With a
        /// model, x goes to the outer edge of the road-side bounds for that side, and a side with
        /// no width returns false so the sign is skipped. Without a model, x adds the road-side
        /// width lerped between the first arc's source and target nodes.
        /// </summary>
        private bool GetLocalPosition(Block block, float time, bool rightLocation, out Vector3 localPosition) 
        {
            localPosition = _roadSignage.SignOffset + _offset + block.SignageOffset;
            localPosition.z = localPosition.z + block.LocalLength * time;
            if (block.Model != null)
            {
                DeformLocation deformLocation = rightLocation ? DeformLocation.Right : DeformLocation.Left;
                var bounds = block.SubBlocks.GetBounds(DeformPart.RoadSide, deformLocation);
                if (bounds.size.x < Mathf.Epsilon)
                    return false;
                localPosition.x = localPosition.x + (rightLocation ? bounds.max.x : bounds.min.x);
            }
            else
            {
                if (block.RoadArcs[0].Length > 0)
                {
                    var sourceNode = block.RoadArcs[0].SourceNode;
                    var targetNode = block.RoadArcs[0].TargetNode;
                    float rStartOnTrack = 0;
                    if (rightLocation)
                    {
                        float rStart = sourceNode.RightRoadSideWidth;
                        float rEnd = targetNode.RightRoadSideWidth;
                        rStartOnTrack = Mathf.Lerp(rStart, rEnd, time);
                    }
                    else
                    {
                        float rStart = sourceNode.LeftRoadSideWidth;
                        float rEnd = targetNode.LeftRoadSideWidth;
                        rStartOnTrack = Mathf.Lerp(rStart, rEnd, time);
                    }
                    localPosition.x = localPosition.x + rStartOnTrack;
                }
                // Left signs are mirrored along the block: LocalLength 20, time 0.25 and zero
                // offsets give z 5 on the right and 15 on the left.
                localPosition.z = rightLocation ? localPosition.z : block.LocalLength - localPosition.z;
            }
            return true;
        }

        /// <summary>
        /// Runs for every block that pre-deforms, so non-deformable blocks and blocks without a
        /// slot are skipped. One pooled BlockModel is reused for all signs, with only
        /// DeformLocation changed per sign.
        /// </summary>
        private void CreateSignage(Block block, DeformContext context)
        {
            if (!block.Deformable)
                return;

            List<SignageData> signages;
            if (!GetSignages(block, out signages))
                return;

            BlockModel blockModels = FrameObjectPool<BlockModel, Track>.New();
            blockModels.DeformPart = DeformPart.RoadSide;
            blockModels.Pivot = true;
            blockModels.Objects = true;

            for (int j = 0; j < signages.Count; ++j)
            {
                var signage = signages[j];
                if (signage.Model == null)
                    continue;

                DeformLocation deformLocation = signage.RightLocation ? DeformLocation.Right : DeformLocation.Left;
                // With CheckBarriers, a sign is only placed on a side that has a barrier locator.
                if (_roadSignage.CheckBarriers && block.Locators.GetBarrier(deformLocation) == null)
                    continue;

                Vector3 localPosition;
                if (!GetLocalPosition(block, signage.Time, signage.RightLocation, out localPosition))
                    continue;

                var transform = Matrix4x4.TRS(localPosition, GetRotation(signage.Model), Vector3.one);
                blockModels.DeformLocation = deformLocation;

                block.DynamicSubBlocks.AddModels(signage.Model, blockModels, transform, null, null);
            }
        }

        /// <summary>
        /// A negative angle means a right turn; float.MinValue or float.MaxValue selects the
        /// succession model, and a roundabout overrides both. If GetTime fails, the chosen sign is
        /// dropped.
        /// </summary>
        private void CreateTurn(SignageParameters parameters, PathItem<RoadNode, RoadArc> signItem, bool roundAbout)
        {
            var signage = new SignageData();
            var angle = parameters.Turn.AngleInDeg;
            if (angle < 0)
            {
                if (roundAbout)
                    signage.Model = _roadSignage.RoundAboutRightModel;
                else
                    signage.Model = angle == float.MinValue ? _roadSignage.TurnRightSuccessionModel : _roadSignage.TurnRightModel;
            }
            else
            {
                if (roundAbout)
                    signage.Model = _roadSignage.RoundAboutLeftModel;
                else
                    signage.Model = angle == float.MaxValue ? _roadSignage.TurnLeftSuccessionModel : _roadSignage.TurnLeftModel;
            }
            float time;
            if (GetTime(signItem, out time))
            {
                int blockIndex = (int)time;
                signage.RightLocation = parameters.RightLocation;
                signage.Time = time - blockIndex;
                AddSignage(blockIndex, signage);
            }
        }

        /// <summary>
        /// After ordering the two times, count is the rounded-up distance times signs per meter,
        /// spread evenly from first to last inclusive: 10 m at 0.5 per meter gives 5 signs at
        /// fractions 0, 0.25, 0.5, 0.75 and 1, each landing in whichever block its time falls in.
        /// </summary>
        private void CreateStripe(SignageParameters parameters, PathItem<RoadNode, RoadArc> firstItem, PathItem<RoadNode, RoadArc> lastItem)
        {
            float firstTime;
            if (!GetTime(firstItem, out firstTime))
                return;
            float lastTime;
            if (!GetTime(lastItem, out lastTime))
                return;
            if (firstTime > lastTime)
            {
                var temp = firstTime;
                firstTime = lastTime;
                lastTime = temp;
            }
            var count = Mathf.CeilToInt(firstItem.ComputeDistance(lastItem) * _roadSignage.StripeSignByMeter);
            for (int i = 0; i < count; ++i)
            {
                var signage = new SignageData();
                float time = firstTime + (lastTime - firstTime) * ((float)i / (float)(count - 1));
                int blockIndex = (int)time;
                signage.Time = time - blockIndex;
                signage.Model = _roadSignage.StripeSignModel;
                signage.RightLocation = parameters.RightLocation;
                AddSignage(blockIndex, signage);
            }
        }
    }
}

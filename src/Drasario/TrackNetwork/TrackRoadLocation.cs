/*
 * Stores a point on the road as a block's unique id plus a normalized time across that block's
 * arcs, and rebuilds a full spline location from them against a given track. The constructor
 * converts a spline location to this form. GetSplineLocation converts back by looking the block up
 * again, so the stored data holds no arc indices of the track.
 */
using Drasario.RoadGraph;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.TrackNetwork
{
    [System.Serializable]
    public struct TrackRoadLocation
    {
        // target block Id
        [SerializeField, DtdSerializeField, HideInInspector]
        private uint _blockUniqueId;

        // time in block arcs index and time
        [SerializeField, DtdSerializeField, HideInInspector]
        private float _blockArcIndexTime;

        public TrackRoadLocation(Track track, SplineLocation splineLocation)
        {
            RoadArc arc = track.RoadGraph.Arcs[splineLocation.ArcIndex];
            Block   block = arc.GetParent();

            int arcBlockIndex = block.RoadArcs.IndexOf(arc);
            _blockUniqueId = block.UniqueId;
            // Example: arc 2 of a 4-arc block at bezier time 0.4 stores 2.4 / 4 = 0.6.
            _blockArcIndexTime = ((arcBlockIndex + splineLocation.BezierTime) / block.RoadArcs.Count);
        }

        public TrackRoadLocation(TrackRoadLocation other)
        {
            _blockUniqueId = other._blockUniqueId;
            _blockArcIndexTime = other._blockArcIndexTime;
        }

        public bool GetSplineLocation(Track track, out SplineLocation splineLocation)
        {
            Block block = track?.FindBlockByUniqueId(_blockUniqueId);

            // Both a null track and an unknown id land here, giving false and a default location.
            if (block == null)
            {
                splineLocation = new SplineLocation();
                return false;
            }

            int arcsCount       = block.RoadArcs.Count;
            float time          = _blockArcIndexTime * arcsCount;
            // The 0.6 example reverses to 2.4, so arc 2 at bezier time 0.4; a stored time of 1
            // clamps to the last arc with bezier time 1.
            int arcBlockIndex   = Mathf.Clamp(Mathf.FloorToInt(time), 0, arcsCount - 1);
            RoadArc arc         = block.RoadArcs[arcBlockIndex];
            float bezierTime    = time - arcBlockIndex;
            CubicBezier bezier  = arc.GetBezier();
                
            splineLocation.Initialized = true;
            splineLocation.ArcIndex    = arc.Index;
            splineLocation.BezierTime  = bezierTime;
            splineLocation.BezierLength = bezier.ComputeTimeToLength(bezierTime, 10);
            splineLocation.Position     = bezier.GetPosition(bezierTime);

            return true;
        }

        public Block GetBlock(Track track)
        {
            return track.FindBlockByUniqueId(_blockUniqueId);
        }

        public void GetInternalData(out uint blockUniqueId, out float blockArcIndexTime)
        {
            blockUniqueId = _blockUniqueId;
            blockArcIndexTime = _blockArcIndexTime;
        }

        public override bool Equals(object instance)

        {
            // Equal only when the block id and the stored time match exactly as floats.
            if (instance == null || GetType() != instance.GetType())
                return false;

            TrackRoadLocation trackRoadLocation = (TrackRoadLocation)instance;
            if (trackRoadLocation._blockUniqueId != _blockUniqueId)
                return false;
            if (trackRoadLocation._blockArcIndexTime != _blockArcIndexTime)
                return false;

            return true;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}

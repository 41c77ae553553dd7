/*
 * Maps world positions and track times onto the road graph, in one of two time schemes chosen by
 * the track profile's NearestBlockContiniousTime flag. In block mode a normalized time is split
 * evenly across blocks, then across the arcs of a block path; otherwise it is split evenly across
 * all road graph arcs. ArcTimeToContiniousTime and ContiniousTimeToArcTime convert between arc
 * time and this normalized time. The instance methods first find the nearest spline location and
 * then convert it.
 */
using Drasario.Common;
using Drasario.RoadGraph;
using Drasario.TrackCommon;
using UnityEngine;

namespace Drasario.TrackNetwork
{
    public class NearestBlock : INearestBlock
    {
        private Track            _track;
        /// <summary>
        /// Last nearest location, passed back into NearestSpline.GetNearest on each query and then
        /// replaced by its result.
        /// </summary>
        private SplineLocation   _location;

        public NearestBlock(Track track)
        {
            _track = track;
        }

        public int Get(Vector3 position)
        {
            _location = NearestSpline.GetNearest(_track.RoadGraph, position, _location);

            int blockIndex =  _track.RoadGraph.Arcs[_location.ArcIndex].GetParent().Index;
            return blockIndex;
        }

        public float GetTime(Vector3 position)
        {
            // Scales the normalized time to the range of the active scheme: 0 to the block count
            // in block mode, 0 to the arc count otherwise.
            if (_track.Profile.NearestBlockContiniousTime)
            {
                float time = GetNormalizedTime(position) * _track.Blocks.Count;
                return time;
            }
            else
            {
                float time = GetNormalizedTime(position) * _track.RoadGraph.Arcs.Count;
                return time;
               
            }
        }

        public float GetNormalizedTime(Vector3 position)
        {
            _location = NearestSpline.GetNearest(_track.RoadGraph, position, _location);

            return ArcTimeToContiniousTime(_track, _location.ArcIndex, _location.BezierTime);
        }

        /// <summary>
        /// distance ratio is ratio from block start and end
        /// </summary>
        /// <param name="trackNetwork"></param>
        /// <param name="blockIndex"></param>
        /// <param name="distanceRatio"></param>
        /// <returns></returns>
        public static float GetNormalizedTime(Track trackNetwork, int blockIndex, float distanceRatio)
        {
            // Example: on a 4-block track, block 1 with a 2-arc path and a ratio whose linear time
            // is 1 gives 1 / 2 = 0.5, then (1 + 0.5) / 4 = 0.375. Only the first path is used; a
            // block with no paths logs an error and yields 0.
            BlockRoadGraphTools tools = new BlockRoadGraphTools(trackNetwork.Blocks[blockIndex]);
            if (tools.PathCount != 0)
            {
                LinearPath<RoadNode, RoadArc> path = tools.GetLinearPath(0);

                // time [0..block arcs count]
                float time = path.GetLinearTime(path.Length * distanceRatio);

                // time [0..1]
                time /= tools.GetPath(0).Arcs.Count;

                // time [0..tracks blocks count]
                float contintinousTime = blockIndex + time;

                // time [0...1] inside track
                contintinousTime /= trackNetwork.Blocks.Count;
                return contintinousTime;
            }
            Debug.LogError("Invalid time");
            return 0.0f;
        }

        public static float ArcTimeToContiniousTime(Track track, int arcIndex, float arcBezierTime)
        {
            if (track.Profile.NearestBlockContiniousTime)
            {
                RoadArc arc = track.RoadGraph.Arcs[arcIndex];
                Block   block = arc.GetParent();

                BlockRoadGraphTools tools = new BlockRoadGraphTools(block);

                // Finds the arc's position a within a path of its parent block. Example: a = 1 of
                // 4 arcs, bezier time 0.5, block 3 of 10 gives (1.5 / 4 + 3) / 10 = 0.3375. An arc
                // found in no path returns 0.
                for (int p = 0; p < tools.PathCount; p++)
                {
                    Path<RoadNode, RoadArc> path = tools.GetPath(p);

                    for (int a = 0; a < path.Arcs.Count; a++)
                        if (path.Arcs[a] == arc)
                        {
                            float _arcBezierTime = arcBezierTime + a;
                            _arcBezierTime /= path.Arcs.Count;
                            _arcBezierTime += block.Index;
                            return _arcBezierTime / track.Blocks.Count;
                        }
                }

                return 0.0f;
            }
            else
            {                
                // Example: arc 2 of 4 at time 0.5 gives 2.5 / 4 = 0.625.
                float contiguous = arcIndex + arcBezierTime;
                contiguous /= track.RoadGraph.Arcs.Count;
                return contiguous;
            }
        }

        /// <summary>
        /// Convert network's normalized time to arc's index and time. Supports both useBlocks true\false
        /// </summary>
        public static bool ContiniousTimeToArcTime(Track trackNetwork, float time, out int arcIndex, out float bezierTime)
        {
            if (trackNetwork.Profile.NearestBlockContiniousTime)
            {
                int blocksCount = trackNetwork.Blocks.Count;

                float blockTime = time * blocksCount;

                // Clamping sends time 1 to the last block with a remainder of 1, so it ends at the
                // end of that block's last arc. With no blocks the clamp yields -1, and the check
                // below returns false with zeroed outputs.
                int blockIndex = Mathf.Clamp(Mathf.FloorToInt(blockTime), 0, blocksCount - 1);

                blockTime -= blockIndex;


                if (blockIndex < 0 || blockIndex >= trackNetwork.Blocks.Count)
                {
                    arcIndex = 0;
                    bezierTime = 0;
                    return false;
                }

                BlockRoadGraphTools tools = new BlockRoadGraphTools(trackNetwork.Blocks[blockIndex]);
                Path<RoadNode, RoadArc> path = tools.GetPath(0);

                // assumes only a single path in the block
                blockTime *= path.Arcs.Count;

                // Tracing the 0.3375 example back: 3.375 gives block 3 with remainder 0.375. Times
                // 4 arcs that is 1.5, so the second arc at bezier time 0.5.
                int   arcInBlockIndex = Mathf.Clamp(Mathf.FloorToInt(blockTime), 0, path.Arcs.Count - 1);
                bezierTime  = blockTime - arcInBlockIndex;
                arcIndex    = path.Arcs[arcInBlockIndex].Index;
            }
            else
            {
                int arcsCount = trackNetwork.RoadGraph.Arcs.Count;

                float arcTime = time * arcsCount;
                // As in block mode, time 1 clamps to the last arc with bezier time 1.
                arcIndex = Mathf.Clamp(Mathf.FloorToInt(arcTime), 0, arcsCount - 1);
                bezierTime = arcTime - arcIndex;
            }

            return true;
        }
    }
}

/*
 * Groups paths that share a start and end node. Each path is paired with a LinearPath sampled at
 * the given resolution, so a 0..1 time along a path can be turned into an arc index and an
 * arc-local time. Width queries map the time through the linear path and read the chosen arc's
 * edges and road-side widths. Left and right are swapped for arcs the path runs backwards.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.RoadGraph
{
    public class RoadGraphSection<TNode, TArc>
        where TNode : RoadNode<TNode, TArc>
        where TArc : RoadArc<TNode, TArc>
    {
        /// <summary>
        /// Parallel lists: entry i of one belongs to entry i of the other.
        /// </summary>
        private List<Path<TNode, TArc>> _paths;
        private List<LinearPath<TNode, TArc>> _linearPaths;

        public RoadGraphSection(Path<TNode, TArc>[] paths, int linearPathResolution)
        {
            var linearPaths = new List<LinearPath<TNode, TArc>>();
            for (int i = 0; i < paths.Length; i++)
            {
                linearPaths.Add(new LinearPath<TNode, TArc>(paths[i], linearPathResolution));
            }

            _paths = new List<Path<TNode, TArc>>(paths);
            _linearPaths = linearPaths;
        }

        public Path<TNode, TArc>[] Paths
        {
            // Builds a new array on every call, so callers cannot change the section's list
            // through it.
            get { return _paths.ToArray(); }
        }

        public LinearPath<TNode, TArc>[] LinearPaths
        {
            get { return _linearPaths.ToArray(); }
        }

        /// <summary>
        /// Splits time evenly by arc count, ignoring arc lengths. With 4 arcs, time 0.6 gives
        /// floatIndex 2.4, arcIndex 2 and 0.4 returned. Time 1 clamps to arcIndex 3 and returns 1.
        /// </summary>
        public static float GetArcTime(Path<TNode, TArc> path, float time, out int arcIndex)
        {
            int arcCount = path.Arcs.Count;
            float floatIndex = time * arcCount;
            arcIndex = Mathf.Clamp(Mathf.FloorToInt(floatIndex), 0, arcCount - 1);
            return floatIndex - arcIndex;
        }

        public int PathCount
        {
            get { return _paths.Count; }
        }

        public Path<TNode, TArc> GetPath(int index)
        {
            return _paths[index];
        }

        public LinearPath<TNode, TArc> GetLinearPath(int index)
        {
            return _linearPaths[index];
        }

        /// <summary>
        /// position is the curve point itself, at lateral distance 0, at the arc-local time.
        /// </summary>
        public void GetWidthData(int pathIndex,
                                 float time,
                                 out Vector3 position,
                                 out Vector3 leftPosition,
                                 out float leftRoadSideWidth,
                                 out Vector3 rightPosition,
                                 out float rightRoadSideWidth)
        {
            var path = _paths[pathIndex];
            int arcIndex;
            // time is replaced by the arc-local time, so everything below is evaluated on one arc.
            time = GetLinearTime(pathIndex, time, out arcIndex);

            var roadArc = (RoadArc<TNode, TArc>)path.Arcs[arcIndex];
            position = roadArc.GetLateralPosition(time, 0f);

            // A reversed arc runs from target to source along the path, so its left side is the
            // path's right, and the outs are passed swapped.
            if (path.IsReversed(arcIndex))
            {
                roadArc.GetWidthData(time,
                                     out rightPosition,
                                     out rightRoadSideWidth,
                                     out leftPosition,
                                     out leftRoadSideWidth);
            }
            else
            {
                roadArc.GetWidthData(time,
                                     out leftPosition,
                                     out leftRoadSideWidth,
                                     out rightPosition,
                                     out rightRoadSideWidth);
            }
        }

        /// <summary>
        /// Scales the 0..1 time to a distance along the linear path, then lets the linear path find
        /// the arc and local time. For example, length 200 and time 0.25 give 50.
        /// </summary>
        public float GetLinearTime(int pathIndex, float time, out int arcIndex)
        {
            var linearPath = _linearPaths[pathIndex];
            return linearPath.GetLinearTime(linearPath.Length * time, out arcIndex);
        }
    }
}

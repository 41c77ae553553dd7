/*
 * Splits a road graph into sections and answers position and width queries along paths.
 * TryComputeSections runs an undirected depth-first search from each unvisited node. It cuts a
 * path when it reaches a visited node or a node with more than two arcs, then groups paths with
 * equal start and end nodes into sections. Instances hold paths with linear paths built at
 * LinearPathResolution and answer width queries the way RoadGraphSection does. The static helpers
 * map a 0..1 global time onto the graph's arcs by index.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.RoadGraph
{
    public class RoadGraphTools<TNode, TArc>
        where TNode : RoadNode<TNode, TArc> 
        where TArc : RoadArc<TNode, TArc>
    {
        /// <summary>
        /// Static and mutable: a change affects only linear paths built later by SetPath. Sections
        /// from TryComputeSections use 10 instead.
        /// </summary>
        public static int LinearPathResolution = 100;

        private List<Path<TNode, TArc>> _paths;
        private List<LinearPath<TNode, TArc>> _linearPaths;

        public RoadGraphTools(Path<TNode, TArc>[] paths)
        {
            SetPath(paths);
        }

        /// <summary>
        /// Leaves both lists unset, so a subclass must call SetPath before any query.
        /// </summary>
        protected RoadGraphTools() {}

        public int PathCount
        {
            get { return _paths.Count; }
        }

        public Path<TNode, TArc>[] Paths
        {
            get { return _paths.ToArray(); }
        }

        public LinearPath<TNode, TArc>[] LinearPaths
        {
            get { return _linearPaths.ToArray(); }
        }

        /// <summary>
        /// Same even split as RoadGraphSection.GetArcTime, but for the non-generic path type.
        /// </summary>
        public static float GetArcTime(Path<RoadNode, RoadArc> path, float time, out int arcIndex)
        {
            float floatIndex = time * path.Arcs.Count;
            arcIndex = Mathf.Clamp(Mathf.FloorToInt(floatIndex), 0, path.Arcs.Count - 1);
            return floatIndex - arcIndex;
        }

        public static bool TryComputeSections(RoadGraph roadGraph,
                                              int roadGraphFirstNodeIndex,
                                              out RoadGraphSection<TNode, TArc>[] sections)
        {
            var roadGraphNodeCount = roadGraph.Nodes.Count;
            if (roadGraphNodeCount == 0)
            {
                sections = null;
                return false;
            }

            // Visiting starts at roadGraphFirstNodeIndex and wraps around: with 5 nodes and index
            // 3 the order is 3, 4, 0, 1, 2. The index is expected to lie between 0 and the node
            // count.
            var graphVisitOrder = new NodeList<RoadNode>();
            for (int i = roadGraphFirstNodeIndex; i < roadGraphNodeCount; i++)
            {
                graphVisitOrder.Add(roadGraph.Nodes[i]);
            }

            for (int i = 0; i < roadGraphFirstNodeIndex; i++)
            {
                graphVisitOrder.Add(roadGraph.Nodes[i]);
            }

            var paths = new List<Path<TNode, TArc>>();
            var visitedNodes = new HashSet<TNode>();
            // Iterates through the non-generic IEnumerable and casts each item to TNode.
            foreach (TNode node in (System.Collections.IEnumerable)graphVisitOrder)
            {
                if (!visitedNodes.Contains(node))
                {
                    // A new search runs for each unvisited node. visitedNodes is shared across
                    // searches, so nodes reached by an earlier search are not used as starts
                    // again.
                    var undirectedDepthFirstSearch = new UndirectedDepthFirstSearch<TNode, TArc>();
                    undirectedDepthFirstSearch.VisitArc += (arc, reversed, parameters) => {
                        // Walking an arc backwards stops the search without making a path.
                        if (reversed)
                        {
                            parameters.Stop();
                            return;
                        }

                        var nextNode = arc.TargetNode;
                        // A path ends on reaching an already visited node or a node with more than
                        // two arcs; CompletePath builds the path ending in this arc.
                        if (visitedNodes.Contains(nextNode) || nextNode.Arcs.Count > 2)
                        {
                            var nextPath = new Path<TNode, TArc>();
                            undirectedDepthFirstSearch.CompletePath(ref nextPath, arc);
                            paths.Add(nextPath);
                            parameters.Stop();
                        }
                    };

                    undirectedDepthFirstSearch.VisitNode += (visitedNode, parameters) => {
                        if (!visitedNodes.Contains(visitedNode))
                        {
                            visitedNodes.Add(visitedNode);
                        }
                    };

                    undirectedDepthFirstSearch.Visit(node);
                }
            }

            var sectionsList = new List<RoadGraphSection<TNode, TArc>>();

            var sectionPaths = new List<Path<TNode, TArc>>();
            // Groups paths with equal start and end nodes. The inner loop runs backwards, so
            // removing a later match does not shift indices still to be checked, and index i stays
            // valid.
            for (int i = 0; i < paths.Count; i++)
            {
                var path = paths[i];
                sectionPaths.Add(path);
                for (int j = paths.Count - 1; j > i; j--)
                {
                    var otherPath = paths[j];
                    if (path.StartNode.Equals(otherPath.StartNode) && path.EndNode.Equals(otherPath.EndNode))
                    {
                        sectionPaths.Add(otherPath);
                        paths.Remove(otherPath);
                    }
                }

                // Each section samples its linear paths at resolution 10.
                sectionsList.Add(new RoadGraphSection<TNode, TArc>(sectionPaths.ToArray(), 10));
                sectionPaths.Clear();
            }

            sections = sectionsList.ToArray();
            return true;
        }

        /// <summary>
        /// Spreads time evenly over all arcs in list order, ignoring length: with 10 arcs,
        /// globalTime 0.35 gives arc 3 at time 0.5.
        /// </summary>
        public static Matrix4x4 GetTransformRoadCenter(RoadGraph roadGraph, float globalTime)
        {
            int arcCount = roadGraph.Arcs.Count;
            float floatIndex = globalTime * arcCount;
            int index = Mathf.Clamp(Mathf.FloorToInt(floatIndex), 0, arcCount - 1);
            float time = floatIndex - index;

            return roadGraph.Arcs[index].GetTransformRoadCenter(time);
        }

        /// <summary>
        /// Reverse of that mapping: arc 3 at Bezier time 0.5 over 10 arcs gives 0.35.
        /// </summary>
        public static float ArcTimeToContiniousTime(RoadGraph roadGraph, SplineLocation location)
        {
            return (location.ArcIndex + location.BezierTime) / roadGraph.Arcs.Count;
        }

        /// <summary>
        /// Rebuilds both parallel lists; the path array is copied into a new list, but the paths
        /// themselves are shared.
        /// </summary>
        protected void SetPath(Path<TNode, TArc>[] paths)
        {
            var linearPaths = new List<LinearPath<TNode, TArc>>();
            for (int i = 0; i < paths.Length; i++)
            {
                linearPaths.Add(new LinearPath<TNode, TArc>(paths[i], LinearPathResolution));
            }

            _paths = new List<Path<TNode, TArc>>(paths);
            _linearPaths = linearPaths;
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
        /// Same as RoadGraphSection.GetWidthData, minus the center position output.
        /// </summary>
        public void GetWidthData(int pathIndex,
                                 float time,
                                 out Vector3 leftPosition,
                                 out float leftRoadSideWidth,
                                 out Vector3 rightPosition,
                                 out float rightRoadSideWidth)
        {
            var path = _paths[pathIndex];
            int arcIndex;
            time = GetLinearTime(pathIndex, time, out arcIndex);

            var roadArc = (RoadArc<TNode, TArc>)path.Arcs[arcIndex];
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
        /// The 0..1 time is scaled by the linear path's length before the lookup.
        /// </summary>
        public float GetLinearTime(int pathIndex, float time, out int arcIndex)
        {
            var linearPath = GetLinearPath(pathIndex);
            return linearPath.GetLinearTime(linearPath.Length * time, out arcIndex);
        }
    }

    public class RoadGraphTools : RoadGraphTools<RoadNode, RoadArc> {}
}

/*
 * Splits a spline road graph into chains of arcs that run between junctions or dead ends, then
 * finds sharp turns along each chain. ComputePaths walks the graph node by node and calls the
 * recursive GetPath twice per chain, once forward and once backward, sharing one visited-node set
 * that is cleared only when ComputePaths ends. The resulting paths are kept in Paths and can be
 * passed one at a time to GetTurns. GetTurns samples the Bezier curve of each arc, joins curved
 * samples into turns, and then keeps only turns that pass the angle and length limits set through
 * the properties.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using Drasario.Common;

namespace Drasario.RoadGraph
{
    public abstract class TurnsRecorder<TNode, TArc> where TNode : SplineNode<TNode, TArc> where TArc : SplineArc<TNode, TArc>
    {
        /// <summary>
        /// Limits used by GetTurns: only samples with a curvature radius below 200 join a turn, and
        /// a finished turn must reach 80 degrees and a length of 60 to be kept.
        /// </summary>
        float _maxCurvatureRadius = 200f;
        float _minAngle = 80f;
        float _minLength = 60f;

        /// <summary>
        /// Filled by GetPath and emptied at the end of ComputePaths, so a node already placed in
        /// one chain does not start or join another.
        /// </summary>
        HashSet<TNode> _visitedNodes = new HashSet<TNode>();
        List<Path<TNode, TArc>> _paths = new List<Path<TNode, TArc>>();
        bool _reversePaths;
        bool _generateDebug;

        public abstract int GetConnectionCount(TArc arc);
        
        public float MaxCurvatureRadius
        {
            get { return _maxCurvatureRadius; }
            set { _maxCurvatureRadius = value; }
        }

        public float MinAngle
        {
            get { return _minAngle; }
            set { _minAngle = value; }
        }

        public float MinLength
        {
            get { return _minLength; }
            set { _minLength = value; }
        }

        public bool ReversePaths
        {
            get { return _reversePaths; }
            set { _reversePaths = value; }
        }

        public bool GenerateDebug
        {
            get { return _generateDebug; }
            set { _generateDebug = value; }
        }

        public List<Path<TNode, TArc>> Paths { get { return _paths; } }

        #region Crossroad Consolidation

        /// <summary>
        /// Adds parentArc to the path, then follows the chain through the node at its other end
        /// while that node has exactly two arcs. Junction nodes are never marked visited here, so
        /// one junction can end several chains.
        /// </summary>
        public void GetPath(TNode sourceNode, Path<TNode, TArc> path, TArc parentArc, bool addAtEnd)
		{
            _visitedNodes.Add(sourceNode);

            // The reversed flag tells whether the arc is crossed from target to source. When
            // appending, the walk leaves sourceNode, so the arc is reversed if sourceNode is its
            // target. When prepending, the walk goes back toward sourceNode, so the arc is
            // reversed unless it ends at sourceNode.
            if (addAtEnd)
            {
                // simple addition to the path
                path.AddArcAtEnd(parentArc, parentArc.TargetNode == sourceNode);
            }
            else
            {
                // complicated insertion because of the tree search
                path.AddArcAtBegin(parentArc, parentArc.TargetNode != sourceNode);
            }
		
			// recursive search
			TNode oppositeNode = parentArc.SourceNode == sourceNode ? parentArc.TargetNode : parentArc.SourceNode;
			
            // A node with more than two arcs is a junction and a node with one arc is a dead end,
            // and either one ends the chain.
            if (oppositeNode.Arcs.Count > 2)
            {
                return;
            }
            if (oppositeNode.Arcs.Count == 1)
            {
                return;
            }

            TArc nextArc;
            // On a node with two arcs, the next arc is whichever of the two is not the arc the
            // walk came in on.
            if (parentArc != oppositeNode.Arcs[0])
            {
                nextArc = oppositeNode.Arcs[0];
            }
            else
            {
                nextArc = oppositeNode.Arcs[1];
            }

            // This happens only when both arc entries of the node hold the same arc, which leaves
            // no arc to move on to.
            if (nextArc == parentArc)
            {
                IDrasarioLogger.LogError<RoadGraphRuntimeLoggerTags>("GetPath error");
                return;
            }
            
            // This check comes after the arc is added, so on a loop the closing arc is still added
            // before the walk stops.
            if (_visitedNodes.Contains(oppositeNode))
            {
                return;
            }
            
            GetPath(oppositeNode, path, nextArc, addAtEnd);
        }

        # endregion

        #region Compute Paths

        public void ComputePaths(Graph<TNode, TArc> graph)
        {
            _paths.Clear();

            for (int nodeIndex = 0; nodeIndex < graph.Nodes.Count; ++nodeIndex)
            {
                TNode node = graph.Nodes[nodeIndex];
                if (!_visitedNodes.Contains(node) && node.Arcs.Count == 2)
                {
                    Path<TNode, TArc> path = new Path<TNode, TArc>();

                    // The first call walks forward through Arcs[0] and the second walks backward
                    // through Arcs[1], giving one path through the start node. If the chain is a
                    // loop, the first call already adds every arc, so the second call is skipped.
                    GetPath(node, path, node.Arcs[0], true);
                    if (!path.Arcs.Contains(node.Arcs[1]))
                    {
                        GetPath(node, path, node.Arcs[1], false);
                    }

                    TryAddPath(path);
                }
            }

            _visitedNodes.Clear();
        }

        /// <summary>
        /// An empty path is dropped. ReversePaths flips each path before it is stored.
        /// </summary>
        void TryAddPath(Path<TNode, TArc> path)
        {
            if (path.Arcs.Count == 0) return;

            if (_reversePaths)
            {
                path.Reverse();
            }

            _paths.Add(path);
        }

        #endregion

        #region Turns

        public List<SplineGraphTurn<TNode, TArc>> GetTurns(Path<TNode, TArc> path, int iterationCount = 30)
        {
            float angle = 0;
            float len = 0;
            Vector3 prevPos = path.StartNode.Position;

            // Samples run from t = 0 to t = 1. With the default 30 samples, inc is 1/29.
            float inc = 1f / (iterationCount - 1);
            SplineGraphTurn<TNode, TArc> currentTurn = null;
            var results = new List<SplineGraphTurn<TNode, TArc>>();
            for (int i = 0; i < path.Arcs.Count; ++i)
            {
                CubicBezier bezier = path.Arcs[i].GetBezier();
                // While a turn is still open, sample 0 is skipped because it is the same point as
                // the last sample of the previous arc.
                for (int j = currentTurn == null ? 0 : 1; j < iterationCount; ++j)
                {
                    float t = j * inc;
                    if (path.IsReversed(i))
                    {
                        // invert value
                        t = 1 - t;
                    }
                    Vector3 curPos = bezier.GetPosition(t);
                    float radius = bezier.GetCurvatureRadiusXZ(t);
                    // A reversed arc is crossed the other way, so t is mirrored and the curvature
                    // changes sign, which keeps left and right turns consistent along the path.
                    if (path.IsReversed(i))
                    {
                        // invert sign
                        radius = -radius;
                    }
                    if (Mathf.Abs(radius) < MaxCurvatureRadius)
                    {
                        // compute values
                        float dist = Vector3.Distance(prevPos, curPos);
                        // The step length divided by the signed radius gives the turned angle in
                        // radians. For example, a step of 10 on a radius of 50 gives 0.2 rad,
                        // about 11.5 degrees.
                        float deltaAngle = Mathf.Rad2Deg * (dist / radius);

                        // add to current turn
                        if (currentTurn != null)
                        {
                            // A change of sign means the curve bends the other way, so the open
                            // turn is closed and a new turn starts at this sample.
                            if (angle == 0 || Mathf.Sign(angle) == Mathf.Sign(deltaAngle))
                            {
                                angle += deltaAngle;
                                len += dist;
                            }
                            else
                            {
                                currentTurn = null;
                            }
                        }

                        // create a new one
                        float bezierLength = bezier.ComputeTimeToLength(t, iterationCount);
                        // The new turn starts with the angle of this step but with a length of 0.
                        // FirstItem keeps this start position, while LastItem is moved forward at
                        // every curved sample.
                        if (currentTurn == null)
                        {
                            currentTurn = new SplineGraphTurn<TNode, TArc>();
                            if (_generateDebug)
                            {
                                currentTurn.DebugPositions1 = new List<Vector3>();
                                currentTurn.DebugPositions2 = new List<Vector3>();
                            }
                            currentTurn.FirstItem = new PathItem<TNode, TArc>(path, i, t, bezierLength);
                            currentTurn.LastItem = new PathItem<TNode, TArc>(path, i, t, bezierLength);
                            results.Add(currentTurn);
                            angle = deltaAngle;
                            len = 0;
                        }

                        // save debug positions
                        if (_generateDebug)
                        {
                            // Marks a point offset from the curve, across the tangent in the
                            // horizontal plane, by the signed radius.
                            var radiusIndicator = curPos + bezier.GetTangent(t).CrossProduct(Vector3.up) * radius;
                            currentTurn.DebugPositions1.Add(curPos);
                            currentTurn.DebugPositions2.Add(radiusIndicator);
                        }

                        // add positions
                        currentTurn.AngleInDeg = angle;
                        currentTurn.Length = len;
                        currentTurn.LastItem.ArcIndex = i;
                        currentTurn.LastItem.BezierTime = t;
                        currentTurn.LastItem.BezierLength = bezierLength;
                    }
                    else
                    {
                        currentTurn = null;
                    }
                    // The previous position is updated on straight samples too, so each step
                    // length covers only one sample interval.
                    prevPos = curPos;
                }
            }
            // Goes backward so that RemoveAt does not shift the entries still to be checked. With
            // the default limits, a turn of 90 degrees over a length of 70 is kept, while a turn
            // of 45 degrees is removed.
            for (int i = results.Count - 1; i >= 0; --i)
            {
                currentTurn = results[i];
                if (Mathf.Abs(currentTurn.AngleInDeg) < MinAngle ||
                    currentTurn.Length < MinLength)
                {
                    results.RemoveAt(i);
                }
            }
            return results;
        }

        #endregion

    }
}

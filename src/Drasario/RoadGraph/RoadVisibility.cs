/*
 * Breadth-first walk of a road graph that samples each visited arc at evenly spaced Bezier times.
 * At each sample it moves an occludee renderer there and asks a VisibilityRequest how many pixels
 * are visible from a start position. Compute is a coroutine: it starts at the node nearest the
 * start position and steps the search once per yield until it finishes. A sample below
 * MinVisiblePixels requests a stop and calls the overridable Stop hook; Reset runs at the start of
 * each Compute.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using UnityEngine;

namespace Drasario.RoadGraph
{
    public class RoadVisibility<TNode, TArc> : UndirectedBreadthFirstSearch<TNode, TArc>
        where TNode : RoadNode<TNode, TArc>
        where TArc : RoadArc<TNode, TArc>
    {
        private Vector3 _startPosition;
        private VisibilityRequest _visibilityRequest;
        private MeshRenderer _occludee;

        private int _minVisiblePixels = 100;
        public int MinVisiblePixels
        {
            get { return _minVisiblePixels; }
            set { _minVisiblePixels = value; }
        }

        private int _visibilityIterationCount = 16;
        public int VisibilityIterationCount
        {
            get { return _visibilityIterationCount; }
            // At least 2 samples, so the divisor count - 1 in OnVisitArc is never zero and both
            // ends of the arc are sampled.
            set { _visibilityIterationCount = Math.Max(2, value); }
        }

        public RoadVisibility()
        {
            _visibilityRequest = new VisibilityRequest();
            VisitArc += OnVisitArc;
        }

        public System.Collections.IEnumerator Compute(RoadGraph<TNode, TArc> splineGraph, 
                                                      Vector3 startPosition,
                                                      MeshRenderer occludee)
        {
            _startPosition = startPosition;
            _occludee = occludee;

            Reset();

            var nearest = NearestSpline.GetNearest(splineGraph, startPosition);
            TArc arc = splineGraph.Arcs[nearest.ArcIndex];
            // Starts from the nearer end of the nearest arc: Bezier time 0.7 picks the target
            // node, while 0.5 or less picks the source.
            TNode node = nearest.BezierTime > 0.5f ? arc.TargetNode : arc.SourceNode;
            SetStartNode(node);

            while (!Finished)
            {
                Step();
                yield return null;
            }
        }

        protected virtual void Reset() {}

        protected virtual void Stop(TArc arc) {}

        private void OnVisitArc(TArc arc, bool reversed, VisitParameters parameters)
        {
            var bezier = arc.GetBezier();
            for (int i = 0; i < _visibilityIterationCount; i++)
            {
                // Samples span 0..1 inclusive: 16 iterations step by 1/15. A reversed walk samples
                // from the target end first.
                float time = i / (float)(_visibilityIterationCount - 1);
                if (reversed)
                {
                    time = 1f - time;
                }

                Vector3 position = bezier.GetPosition(time);
                // The occludee is placed at the curve's position and rotation before each test,
                // and it keeps its last placement after the walk.
                _occludee.transform.position = position;
                _occludee.transform.rotation = bezier.GetTransform(time).GetRotation();

                // A count under the threshold requests a stop from the search and tells subclasses
                // through Stop(arc).
                if (_visibilityRequest.Test(_startPosition, position, _occludee) < _minVisiblePixels)
                {
                    parameters.Stop();
                    Stop(arc);
                }
            }
        }
    }
}

/*
 * Builds small road graphs on the ground plane and checks the searches on them. ShortestPathFinder
 * finds paths between two spline locations, DistanceRecorder works under a distance limit, and a
 * TurnsRecorder subclass splits a closed loop into paths. ShortestLoopFinder runs twice on one
 * finder and path. Node places a node and faces it along x before adding it to the graph. Arc adds
 * the arc and then sets its default tangents, so arc lengths follow the node positions unless a
 * test widens the tangents afterwards.
 */
using System.Linq;
using Drasario.RoadGraph;
using Graph = Drasario.RoadGraph.RoadGraph;
using UnityEngine;
using Xunit;

namespace Drasario.Tests.RoadGraph
{
    public class RoadGraphPathTests
    {
        private static RoadNode Node(Graph graph, float x, float z)
        {
            var node = new RoadNode();
            node.SetPosition(new Vector3(x, 0f, z));
            node.SetForward(Vector3.right);
            graph.AddNode(node);
            return node;
        }

        private static RoadArc Arc(Graph graph, RoadNode source, RoadNode target)
        {
            var arc = new RoadArc(source, target, null);
            graph.AddArc(arc);
            arc.SetDefaultTangents();
            return arc;
        }

        [Fact]
        public void ShortestPathTakesTheShortRouteAndWalksTheLastArcBackward()
        {
            // n0 - n1 - n2 along x; n1 - n3 goes far out, and n3 - n2 comes back.
            var graph = new Graph();
            RoadNode n0 = Node(graph, 0f, 0f), n1 = Node(graph, 10f, 0f), n2 = Node(graph, 20f, 0f), n3 = Node(graph, 10f, 40f);
            RoadArc a0 = Arc(graph, n0, n1), a1 = Arc(graph, n1, n2), a2 = Arc(graph, n1, n3), a3 = Arc(graph, n3, n2);

            var finder = new ShortestPathFinder<RoadNode, RoadArc>(graph);
            var path = new Path<RoadNode, RoadArc>();
            finder.FindPath(SplineLocation.FromArcTime<RoadNode, RoadArc>(a0, 0.2f),
                            SplineLocation.FromArcTime<RoadNode, RoadArc>(a3, 0.5f), path);

            // By straight-line distances, half of a3 is about 20.6 m from n2, which is 10 m from
            // n1, so about 30.6 m in all. Going through a2 and n3 costs about 40 m before a3 even
            // starts, so a2 is left out.
            Assert.Equal(new[] { a0, a1, a3 }, path.Arcs);
            Assert.False(path.IsReversed(0));
            Assert.False(path.IsReversed(1));
            Assert.True(path.IsReversed(2));
            Assert.Same(n0, path.StartNode);
            // The last arc is walked backward, so the path ends at that arc's source, n3, even
            // though the target location lies short of it.
            Assert.Same(n3, path.EndNode);
        }
    
        [Fact]
        public void ANodeFirstReachedByALongArcIsRelaxedThroughAShorterRouteFoundLater()
        {
            var graph = new Graph();
            RoadNode n0 = Node(graph, 0f, 0f), n1 = Node(graph, 10f, 10f), n2 = Node(graph, 20f, 0f), n3 = Node(graph, 30f, 0f);
            // Listed first at n0, and made long by its wide tangents.
            RoadArc detour = Arc(graph, n0, n2);
            detour.TangentInLength = 60f;
            detour.TangentOutLength = -60f;
            RoadArc a0 = Arc(graph, n0, n1), a1 = Arc(graph, n1, n2), a2 = Arc(graph, n2, n3);
            // The detour must be longer than a0 plus a1. The case under test is n2 being reached
            // first through the detour and then relaxed through the shorter route.
            Assert.True(detour.Length > a0.Length + a1.Length);

            var finder = new ShortestPathFinder<RoadNode, RoadArc>(graph);
            var path = new Path<RoadNode, RoadArc>();
            SplineLocation start = SplineLocation.FromArcTime<RoadNode, RoadArc>(a0, 0.1f);
            finder.FindPath(start, SplineLocation.FromArcTime<RoadNode, RoadArc>(a2, 0.5f), path);

            Assert.Equal(new[] { a0, a1, a2 }, path.Arcs);
            // Distances run from the start location, not from its arc's node.
            Assert.Equal(a0.Length - start.BezierLength + a1.Length, finder.GetDistance(n2), 3);
        }

        [Fact]
        public void ANodeStoppedAtTheDistanceLimitIsVisitedWhenAShorterRouteReachesIt()
        {
            var graph = new Graph();
            RoadNode n0 = Node(graph, 0f, 0f), n1 = Node(graph, 10f, 10f), n2 = Node(graph, 20f, 0f), n3 = Node(graph, 30f, 0f);
            // Listed first at n0, and made long by its wide tangents: n2 is first reached past the limit.
            RoadArc detour = Arc(graph, n0, n2);
            detour.TangentInLength = 60f;
            detour.TangentOutLength = -60f;
            RoadArc a0 = Arc(graph, n0, n1), a1 = Arc(graph, n1, n2), a2 = Arc(graph, n2, n3);

            var recorder = new DistanceRecorder<RoadNode, RoadArc>(graph);
            // With a0 plus a1 at 30 and the detour at 50, the limit is 40. As in the test above,
            // the detour is built longer than a0 plus a1, so n2 lies past the limit through the
            // detour but within it through n1.
            recorder.MaxDistance = (a0.Length + a1.Length + detour.Length) * 0.5f;
            recorder.Start(n0);

            Assert.Equal(a0.Length + a1.Length, recorder.GetDistance(n2), 3);
            // n3 lies beyond n2, so having a distance for it shows that the search went on from n2
            // once the shorter route reached it.
            Assert.True(recorder.HasDistance(n3));
        }

        private class Recorder : TurnsRecorder<RoadNode, RoadArc>
        {
            /// <summary>
            /// A fixed count of two for every arc is the only thing this subclass changes.
            /// </summary>
            public override int GetConnectionCount(RoadArc arc) { return 2; }
        }

        [Fact]
        public void AClosedLoopBecomesOnePathWithEachArcOnce()
        {
            var graph = new Graph();
            RoadNode n0 = Node(graph, 0f, 0f), n1 = Node(graph, 40f, 0f), n2 = Node(graph, 20f, 40f);
            RoadArc a0 = Arc(graph, n0, n1), a1 = Arc(graph, n1, n2), a2 = Arc(graph, n2, n0);

            var recorder = new Recorder();
            recorder.ComputePaths(graph);

            Assert.Single(recorder.Paths);
            Assert.Equal(3, recorder.Paths[0].Arcs.Count);
            // Ordering by Index compares which arcs the path holds, whatever arc the loop happens
            // to start from.
            Assert.Equal(new[] { a0, a1, a2 }, recorder.Paths[0].Arcs.OrderBy(arc => arc.Index));
        }

        [Fact]
        public void ALoopFoundAgainOnTheSameFinderAndPathIsTheSameLoop()
        {
            var graph = new Graph();
            RoadNode n0 = Node(graph, 0f, 0f), n1 = Node(graph, 40f, 0f), n2 = Node(graph, 20f, 40f);
            RoadArc a0 = Arc(graph, n0, n1), a1 = Arc(graph, n1, n2), a2 = Arc(graph, n2, n0);

            var finder = new ShortestLoopFinder<RoadNode, RoadArc>(graph);
            var path = new Path<RoadNode, RoadArc>();
            SplineLocation location = SplineLocation.FromArcTime<RoadNode, RoadArc>(a0, 0.5f);
            finder.FindLoop(location, path);
            // The second search reuses the finder and the path. The assertion below matches a
            // single search, so nothing left over from the first call shows in the result.
            finder.FindLoop(location, path);

            // The loop starts in the middle of a0, goes round and comes back onto a0, so a0
            // appears at both ends.
            Assert.Equal(new[] { a0, a1, a2, a0 }, path.Arcs);
        }
}
}

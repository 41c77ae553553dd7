/*
 * Splits a block's road network into paths that run between its connection nodes, using graph
 * searches that stay inside the block. ComputePaths starts a depth-first search from each
 * connection node not yet reached and records one path each time the search hits another
 * connection or a node it has already seen. ComputeShortestPathsBetweenAllConnections instead runs
 * Dijkstra from every connection, weighted by arc length. The constructor hands the ComputePaths
 * result to SetPath.
 */
using System.Collections.Generic;

namespace Drasario.TrackNetwork
{
    using RoadGraph;

    public class BlockRoadGraphTools : RoadGraphTools
    {
        public BlockRoadGraphTools(Block block)
        {
            var paths = ComputePaths(block);
            SetPath(paths);
        }

        /// <summary>
        /// Each path is closed when the search meets a connection node or a node it has already
        /// seen. For a straight block with connections A and B, the search from A reaches B, stores
        /// A→B and marks B, so the loop later skips B and no B→A path is added.
        /// </summary>
        public static Path<RoadNode, RoadArc>[] ComputePaths(Block block)
        {
            var paths = new List<Path<RoadNode, RoadArc>>();
            // Shared by every search in the loop, so a node reached by one search is not used as
            // the start of another.
            var visitedNodes = new HashSet<RoadNode>();
            var nodes = block.RoadNodes;

            for (int i = 0; i < nodes.Count; i++)
            {
                var node = nodes[i];
                
                // Searches start only from connection nodes; inner nodes are only ever reached
                // from them.
                if (!node.IsConnection || visitedNodes.Contains(node))
                {
                    continue;
                }

                var bfs = new UndirectedDepthFirstSearch<RoadNode, RoadArc>();
                bool firstArc = true;
                bool firstArcReversed = false;

                bfs.VisitArc += (arc, reversed, parameters) =>
                {
                    if (arc.GetParent() != block)
                    {
                        parameters.Stop();
                        return;
                    }

                    // The first arc fixes the travel direction. Later arcs that run against it end
                    // the search, except in a roundabout, where the loop can be walked either way.
                    if (firstArc)
                    {
                        firstArcReversed = reversed;
                        firstArc = false;
                    }
                    else if (reversed != firstArcReversed && !block.IsRoundAbout)
                    {
                        parameters.Stop();
                        return;
                    }
                    
                    // The far end depends on which way the arc was crossed.
                    var otherNode = reversed ? arc.SourceNode : arc.TargetNode;
                    bool visitedOtherNode = bfs.IsVisitedNode(otherNode);

                    if (otherNode.IsConnection | visitedOtherNode)
                    {
                        Path<RoadNode, RoadArc> path = new Path<RoadNode, RoadArc>();
                        bfs.CompletePath(ref path, arc);

                        // In a roundabout, meeting a node already seen means the loop has closed,
                        // so the search's own path to that node is reversed and added on, keeping
                        // each arc's reversal flag.
                        if (block.IsRoundAbout && visitedOtherNode)
                        {
                            Path<RoadNode, RoadArc> endPath = new Path<RoadNode, RoadArc>();
                            bfs.CompletePath(ref endPath, otherNode);
                            endPath.Reverse();

                            for (int j = 0; j < endPath.Arcs.Count; j++)
                            {
                                path.AddArcAtEnd(endPath.Arcs[j], endPath.IsReversed(j));
                            }
                        }

                        paths.Add(path);
                        parameters.Stop();

                        if (!visitedNodes.Contains(otherNode))
                        {
                            visitedNodes.Add(otherNode);
                        }
                    }
                };

                bfs.VisitNode += (visitedNode, parameters) =>
                {
                    if (!visitedNodes.Contains(visitedNode))
                    {
                        visitedNodes.Add(visitedNode);
                    }
                };

                bfs.Visit(node);
            }

            return paths.ToArray();
        }

        /// <summary>
        /// Gives one shortest path from every connection to every other connection it can reach
        /// inside the block. A→B and B→A are both produced, since each connection runs its own
        /// search.
        /// </summary>
        public static Path<RoadNode, RoadArc>[] ComputeShortestPathsBetweenAllConnections(Block block)
        {
            var paths = new List<Path<RoadNode, RoadArc>>();
            var nodes = block.RoadNodes.ToList();
            nodes.RemoveAll(node => !node.IsConnection);

            for (int i = 0; i < nodes.Count; i++)
            {
                var node = nodes[i];
                // Made fresh for each start node, so it only stops the same search from recording
                // a target twice.
                var visitedNodes = new HashSet<RoadNode>();
                var dijkstra = new Dijkstra<RoadNode, RoadArc>(arc => arc.Length, 1 << 6);

                dijkstra.VisitArc += (arc, reversed, parameters) =>
                {
                    if (arc.GetParent() != block)
                    {
                        parameters.Stop();
                        return;
                    }

                    var otherNode = reversed ? arc.SourceNode : arc.TargetNode;

                    // Only connection nodes end a path; inner nodes are passed through.
                    if (otherNode.IsConnection)
                    {
                        if (visitedNodes.Contains(otherNode))
                        {
                            parameters.Stop();
                            return;
                        }

                        Path<RoadNode, RoadArc> path = new Path<RoadNode, RoadArc>();
                        dijkstra.CompletePath(ref path, arc);
                        paths.Add(path);

                        parameters.Stop();
                        visitedNodes.Add(otherNode);
                    }
                };

                dijkstra.Visit(node);
            }

            return paths.ToArray();
        }
    }
}

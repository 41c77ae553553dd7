/*
 * Exposes a graph as a node count and a list of adjacent node IDs per node.
 */
using System.Collections.Generic;

namespace Drasario.Common.Graph
{
    public interface IGraph
    {
        int GetNodeCount();

        List<int> GetAdjacencies(int nodeID);
    }
}

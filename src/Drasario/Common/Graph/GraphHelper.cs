using Unity.Collections;
using UnityEngine;

namespace Drasario.Common.Graph
{ 
    public static class GraphHelper
    {
        /// <summary>
        /// Kahn's algorithm. The result is true only when every vertex is sorted, meaning there is
        /// no cycle. An unallocated sorted array only runs the check. Assumes nodes are indexed
        /// 0..count-1 with no null slots.
        /// </summary>
        public static bool TopologicalSort(IGraph graph,
            ref NativeArray<int> sorted)
        {
            int vertexCount = graph.GetNodeCount();
            // An array shorter than the vertex count is refused, so a true result means sorted
            // holds a complete order.
            if (sorted.IsCreated && sorted.Length < vertexCount)
            {
                Logger.LogError(nameof(GraphHelper), "Not enough spaces in given array.");
                return false;
            }

            var degree = new NativeArray<int>(vertexCount, Allocator.Temp, NativeArrayOptions.ClearMemory); // Ingoing degree per vertices
            for (int i = 0; i < vertexCount; i++) // O(v)
            {
                var adjacentsPerVertex = graph.GetAdjacencies(i);
                var count = adjacentsPerVertex.Count;
                for (int j = 0; j < count; j++) // O(connected edges)
                {
                    ++degree[adjacentsPerVertex[j]];
                }
            }

            // Collect all vertices with an ingoing degree of 0
            var queue = new NativeArray<int>(vertexCount, Allocator.Temp);
            int front = 0; // We read an element from the front of the queue and go decreasing ingomig degree of adjacent vertices
            int rear = 0;  // We write when a vertex has no ingoing edges anymore
            for (int i = 0; i < vertexCount; i++) // O(v)
                if (degree[i] == 0)
                    queue[rear++] = i;
            int index = 0;

            int sortedNodesCount = 0;
            // For elements in the queue whose front is the first element to read, and the rear is the next element to write at
            while (front != rear) // We loop until we have read everything written, at each loop we read from the front and write at the rear so not necessary to loop until rear == vertexCount
            {
                // Set top vertex to current vertex.
                var topVertex = queue[front++];
                if (sorted.IsCreated && index < sorted.Length)
                    sorted[index++] = topVertex; // Push top vertex index to output

                var adjacentsPerVertex = graph.GetAdjacencies(topVertex);
                var count = adjacentsPerVertex.Count;
                for (int i = 0; i < count; i++) // O(connected edges)
                {
                    // Decrease ingoing degree by 1. Add index to queue if new ingoing degree == 0.
                    var vertexIndex = adjacentsPerVertex[i];
                    --degree[vertexIndex];
                    if (degree[vertexIndex] == 0)
                        queue[rear++] = vertexIndex;
                }
                sortedNodesCount++;
            }

            var dagCheck = true;
            // Vertices on a cycle never reach in-degree 0, so they are never counted.
            if (sortedNodesCount != vertexCount)
                dagCheck = false;

            degree.Dispose();
            queue.Dispose();

            return dagCheck;
        }

        public static bool IsDag(IGraph graph)
        {
            // The sort output is discarded; only the acyclicity result is used.
            var dump = new NativeArray<int>(graph.GetNodeCount(), Allocator.Temp, NativeArrayOptions.ClearMemory);
            var res = TopologicalSort(graph, ref dump);
            dump.Dispose();
            return res;
        }

        /// <summary>
        /// Breadth-first search along link direction. A node always counts as reaching itself, even
        /// without a self-loop.
        /// </summary>
        public static bool IsReachable(IGraph graph, int nodeStart, int nodeEnd)
        {
            if (nodeStart == nodeEnd)
                return true;

            var nodeCount = graph.GetNodeCount();
            
            var checkArray = new NativeArray<bool>(nodeCount, Allocator.Temp, NativeArrayOptions.ClearMemory);
            var queue = new NativeArray<int>(nodeCount, Allocator.Temp, NativeArrayOptions.ClearMemory);

            int front = 0;
            int rear = 0;
            checkArray[nodeStart] = true;
            queue[rear++] = nodeStart;

            bool endNodeReached = false;
            while(front != rear)
            {
                var curNode = queue[front++]; // Remove from queue.
                var adjacencies = graph.GetAdjacencies(curNode);
                var count = adjacencies.Count;
                for(int i = 0; i < count; i++)
                {
                    var newNode = adjacencies[i];
                    // The end node is checked before it is marked, so it is never queued.
                    if (newNode == nodeEnd) // We will reach that node
                    {
                        endNodeReached = true;
                        break;
                    }
                    else if (!checkArray[newNode]) // Have we already visited this node ?
                    {
                        checkArray[newNode] = true; // No, mark it as visited
                        queue[rear++] = newNode; // Add to queue
                    }
                }
                if (endNodeReached)
                    break; // We found nodeEnd
            }

            checkArray.Dispose();
            queue.Dispose();

            return endNodeReached;
        }
    }
}

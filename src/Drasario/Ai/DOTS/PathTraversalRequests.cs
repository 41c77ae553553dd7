/*
 * Converts between positions on a path and distances along it. Each node stores its cumulative
 * distanceToPathRoot and distanceToPreviousNode, the length of the segment ending at it. A
 * registration is a node id plus a ratio along the segment toward the next node. TryTraversePath
 * turns a registration into an absolute distance, offsets it, and maps it back to a node index and
 * ratio. TryComputeDistanceOnPath measures the forward distance between two registrations.
 */
using System.Runtime.CompilerServices;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Profiling;

namespace Drasario.Ai.DOTS {
  public static partial class PathTraversalRequests {
    static readonly ProfilerMarker traversePathPerfMarker1 = new ProfilerMarker (ProfilerCategory.Ai, "PathTraversalRequests.TryTraversePath");

    /// <returns>True if the position where the required distance ends up in the path was found</returns>
    [MethodImpl (MethodImplOptions.AggressiveInlining)]
    public static bool TryTraversePath<T> (PathRegistrationData fromRegistration, float traversalDistance, T pathNodes,
      out IndexedPathRegistrationData destinationRegistration) where T : unmanaged,
      Unity.Collections.INativeList<PathNode> {
      // The node index is resolved first, and clamping is off, so moving past either end fails.
      return TryTraversePath (PathHelpers.ComputeIndexedPathRegistration (fromRegistration, pathNodes), traversalDistance, pathNodes, out destinationRegistration, false);
    }

    /// <summary>
    /// Moves traversalDistance along the path (backwards when negative) from a registration whose
    /// node index is known. Leaving the path fails, unless clampToPathEnds stops it on the first or
    /// last node.
    /// </summary>
    public static bool TryTraversePath<T> (IndexedPathRegistrationData fromRegistration, float traversalDistance, T pathNodes,
      out IndexedPathRegistrationData destinationRegistration, bool clampToPathEnds) where T : unmanaged,
      Unity.Collections.INativeList<PathNode> {
      // Every failing return leaves the destination as NULL.
      destinationRegistration = IndexedPathRegistrationData.NULL;
      var pathNodesLength = pathNodes.Length;
      var fromRegistrationData = fromRegistration.pathRegistrationData;
      int index = fromRegistration.crossedNodeIndex;
      // The stored index is trusted only while it still points at the registered node.
      if (index >= pathNodesLength || pathNodes[index].id != fromRegistrationData.pathNodeId)
        index = PathHelpers.GetPathNodeIndex (fromRegistrationData.pathNodeId, pathNodes);
      // With fewer than two nodes there is no segment to move along.
      if (index < 0 || pathNodesLength < 2)
        return false;

      // The ratio applies to the segment from index to index+1, whose length is stored on the next
      // node. The last node has no next segment, so its length is 0.
      var segmentLength = index + 1 < pathNodesLength ? pathNodes[index + 1].distanceToPreviousNode : 0.0f;
      // Example: node at 10, ratio 0.5, next segment 4 and traversal 3 give 10 + 2 + 3 = 15.
      var targetDistance = pathNodes[index].distanceToPathRoot + fromRegistrationData.ratioToNextNode * segmentLength + traversalDistance;
      var firstDistance = pathNodes[0].distanceToPathRoot;
      var lastDistance = pathNodes[pathNodesLength - 1].distanceToPathRoot;
      if (targetDistance < firstDistance || targetDistance > lastDistance) {
        if (!clampToPathEnds)
          return false;
        targetDistance = math.clamp (targetDistance, firstDistance, lastDistance);
      }

      // These two walks settle on the last node at or before the target, or node 0. With nodes at
      // 0, 10, 14 and 20, a target of 15 lands on index 2.
      while (index > 0 && pathNodes[index].distanceToPathRoot > targetDistance)
        index--;
      while (index < pathNodesLength - 1 && pathNodes[index + 1].distanceToPathRoot <= targetDistance)
        index++;

      var ratioToNextNode = 0.0f;
      // On the last node the ratio stays 0.
      if (index < pathNodesLength - 1) {
        var nextSegmentLength = pathNodes[index + 1].distanceToPreviousNode;
        // Continuing the example, (15 - 14) / 6 ≈ 0.167. A zero-length segment gives 0 rather than
        // dividing by zero.
        ratioToNextNode = nextSegmentLength > 0.0f ? (targetDistance - pathNodes[index].distanceToPathRoot) / nextSegmentLength : 0.0f;
      }

      // The stored index lets later calls skip the id search while it still matches.
      destinationRegistration = new IndexedPathRegistrationData (pathNodes[index].id, (byte) index, ratioToNextNode);
      return true;
    }

    [MethodImpl (MethodImplOptions.AggressiveInlining)]
    public static bool TryComputeDistanceOnPath (PathRegistrationData fromRegistration, PathRegistrationData toRegistration, DynamicBuffer<PathNode> pathNodes, out float distance) {
      var fromPathNodeIndex = PathHelpers.GetPathNodeIndex (fromRegistration.pathNodeId, pathNodes);
      var toPathNodeIndex = PathHelpers.GetPathNodeIndex (toRegistration.pathNodeId, pathNodes);

      distance = 0;
      var pathNodesLength = pathNodes.Length;
      // Only forward measurement is accepted: the target node must be at or after the start node.
      if (fromPathNodeIndex >= 0 && toPathNodeIndex >= fromPathNodeIndex) {
        // The start needs a following segment. A target on the last node is allowed only with
        // ratio 0.
        if (fromPathNodeIndex < pathNodesLength - 1 && (toPathNodeIndex < pathNodesLength - 1 || toRegistration.ratioToNextNode == 0)) {
          // Compute added distance

          // Add the unfinished part of the current path node
          var nextPathNodeDistance = pathNodes[fromPathNodeIndex + 1].distanceToPreviousNode;
          // Remainder of the start's segment. With nodes at 0, 10, 14 and 20, start at node 0
          // ratio 0.5 gives 5, and the root-distance difference 20 - 10 adds 10.
          distance += nextPathNodeDistance * (1 - fromRegistration.ratioToNextNode);

          // Add intermediates nodes
          if (toPathNodeIndex > fromPathNodeIndex)
            distance += pathNodes[toRegistration.ratioToNextNode != 0 ? toPathNodeIndex + 1 : toPathNodeIndex].distanceToPathRoot - pathNodes[fromPathNodeIndex + 1].distanceToPathRoot;

          // Substract the extra bit into the last node
          if (toRegistration.ratioToNextNode != 0) {
            // Removes the part of the target's segment beyond it. For node 2 ratio 0.5 that is 6 ×
            // 0.5 = 3, giving 12 (from 5 to 17).
            nextPathNodeDistance = pathNodes[toPathNodeIndex + 1].distanceToPreviousNode;
            distance -= nextPathNodeDistance * (1 - toRegistration.ratioToNextNode);
          }

          // A zero or negative result counts as failure.
          return distance > 0;
        }
      }

      return false;
    }
  }
}

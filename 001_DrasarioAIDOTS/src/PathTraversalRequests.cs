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
      out IndexedPathRegistrationData destinationRegistration) where T : struct,
      Unity.Collections.INativeList<PathNode> {
      // Resolves the node index up front; the final false is passed to the overload unchanged.
      return TryTraversePath (PathHelpers.ComputeIndexedPathRegistration (fromRegistration, pathNodes), traversalDistance, pathNodes, out destinationRegistration, false);
    }

    [MethodImpl (MethodImplOptions.AggressiveInlining)]
    public static bool TryComputeDistanceOnPath (PathRegistrationData fromRegistration, PathRegistrationData toRegistration, DynamicBuffer<PathNode> pathNodes, out float distance) {
      // A negative index means the node id is not in the buffer, which makes the method return
      // false.
      var fromPathNodeIndex = PathHelpers.GetPathNodeIndex (fromRegistration.pathNodeId, pathNodes);
      var toPathNodeIndex = PathHelpers.GetPathNodeIndex (toRegistration.pathNodeId, pathNodes);

      distance = 0;
      var pathNodesLength = pathNodes.Length;
      // The target must sit at or after the start node; going backwards is never measured.
      if (fromPathNodeIndex >= 0 && toPathNodeIndex >= fromPathNodeIndex) {
        // The last node has no next node to read, so a target on it is only allowed with a zero
        // ratio.
        if (toPathNodeIndex < pathNodesLength - 1 || toRegistration.ratioToNextNode == 0) {
          // Compute added distance

          // Add the unfinished part of the current path node
          var nextPathNodeDistance = pathNodes[fromPathNodeIndex + 1].distanceToPreviousNode;
          // With segment length 10 and start ratio 0.25, this adds 7.5 m.
          distance += nextPathNodeDistance * (1 - fromRegistration.ratioToNextNode);

          // Add intermediates nodes
          if (toPathNodeIndex > fromPathNodeIndex)
            distance += pathNodes[toPathNodeIndex + 1].distanceToPathRoot - pathNodes[fromPathNodeIndex + 1].distanceToPathRoot;

          // Substract the extra bit into the last node
          if (toRegistration.ratioToNextNode != 0) {
            nextPathNodeDistance = pathNodes[toPathNodeIndex + 1].distanceToPreviousNode;
            // Lengths come from cumulative distanceToPathRoot, so the tail past the target is
            // removed here.
            distance -= nextPathNodeDistance * (1 - toRegistration.ratioToNextNode);
          }

          // A zero result, for example the same point twice, counts as a failure even though
          // distance is written.
          return distance > 0;
        }
      }

      return false;
    }
  }
}

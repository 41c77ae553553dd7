/*
 * Builds and maintains an AI agent's path as a list of nodes sampled along the gate links of a
 * racing line, and registers world positions against that path. A request places one node at the
 * agent's racing-line registration and then calls AddNodesToPath. That method walks link by link,
 * picks each next link through the preferred routes, and drops nodes at a spacing set by curvature
 * until a node-count or length limit is reached. Every PathNode has a RacingLinePathNodeData entry
 * at the same index, and methods that trim or extend the path change both lists together. The
 * registration methods test the segments between consecutive nodes and return the crossed node
 * index and a ratio along that segment. The remaining methods project racing-line data points and
 * zones onto the current path and compute the agent's lateral deviation.
 */
using System.Runtime.CompilerServices;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Profiling;
using Unity.Transforms;
using UnityEngine;
using Drasario.Common;
using Drasario.DOTS;

namespace Drasario.Ai.DOTS
{
    using Drasario.RacingLine.DOTS;

    public static class PathRequests
    {
        #region Constants
        public const float MIN_ACCEPTABLE_REGISTRATION_RATIO = -0.001f;
        #endregion

        #region Profiling
        /// <summary>
        /// These markers use the Ai profiler category and carry the names of methods in this class.
        /// </summary>
        private static readonly ProfilerMarker _removeNodesToPathPerfMarker = new ProfilerMarker(ProfilerCategory.Ai, "PathRequests.RemoveNodesToPath");
        private static readonly ProfilerMarker _computeRatioOnLinkPerfMarker = new ProfilerMarker(ProfilerCategory.Ai, "PathRequests.ComputeRatioOnLink");
        private static readonly ProfilerMarker _addDataPointFromRacingLinePerfMarker = new ProfilerMarker(ProfilerCategory.Ai, "PathRequests.AddDataPointFromRacingLine");
        private static readonly ProfilerMarker _updatePathCurvesFromRacingLinePerfMarker = new ProfilerMarker(ProfilerCategory.Ai, "PathRequests.UpdatePathCurvesFromRacingLine");
        private static readonly ProfilerMarker _addNodesToPathPerfMarker = new ProfilerMarker(ProfilerCategory.Ai, "PathRequests.AddNodesToPath");
        #endregion

        /// <summary>
        /// Both output lists are allocated with Allocator.Temp, so the caller owns them and they
        /// last only for the current frame or job scope. The count of added nodes and the result of
        /// AddNodesToPath are discarded here.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void RequestNewPathFromRacingLineRegistration(
            in RacingLine racingLine,
            in NativeArray<RacingLinePreferredRoute> preferredRoutes,
            in RacingLinePathRequestParameters pathRequestParameters,
            in RacingLineRegistrationData currentRacingLineRegistration,
            in AiLaneComponentData aiLaneComponentData,
            out NativeList<PathNode> pathNodes,
            out NativeList<RacingLinePathNodeData> racingLineNodeData)
        {
            #region Path Creation

            // These blob references are fetched once and passed by ref to BuildPathNode, so the
            // first node reads the same gate data that the extension loop reads later.
            ref var racingLineGateBlob = ref racingLine.GetGatePositionsArray();
            ref var gateRightDirections = ref racingLine.GetGateRightDirectionArray();
            ref var gateUpDirections = ref racingLine.GetGateUpDirectionsArray();
            ref var linkBlobArray = ref racingLine.GetGateLinksArray();
            ref var gatesWaypointsArray = ref racingLine.GetGateWaypointsArray();
            ref var gatesNormalizedDistancesArray = ref racingLine.GetGateNormalizedDistancesArray();
            ref var gatesNormalsArray = ref racingLine.GetGateNormalsArray();

            // The first node sits exactly at the agent's current link and longitudinal
            // registration, so the path starts where the agent is registered on the racing line.
            var firstPathNode = BuildPathNode(
                PathNodeId.FIRST_ID,
                currentRacingLineRegistration.linkId,
                currentRacingLineRegistration.longitudinalRegistration,
                in racingLine,
                in aiLaneComponentData,
                ref racingLineGateBlob,
                ref gateRightDirections,
                ref gateUpDirections,
                ref linkBlobArray,
                ref gatesWaypointsArray,
                ref gatesNormalsArray,
                ref gatesNormalizedDistancesArray);
            // AddNodesToPath accumulates each new node's distanceToPathRoot from its predecessor.
            // Zeroing the root here makes every later value a distance from this node.
            firstPathNode.distanceToPathRoot = 0.0f;

            pathNodes = new NativeList<PathNode>(1, Allocator.Temp) { firstPathNode };

            // This list mirrors pathNodes index for index. AddNodesToPath reads its last entry to
            // know the link and ratio where it should continue.
            racingLineNodeData = new NativeList<RacingLinePathNodeData>(1, Allocator.Temp)
            {
                new RacingLinePathNodeData()
                {
                    linkId = currentRacingLineRegistration.linkId,
                    longitudinalRegistration = currentRacingLineRegistration.longitudinalRegistration,
                },
            };

            // Extends the single-node path until the request's node-count or length limit is
            // reached, or until no next link can be found on any route.
            AddNodesToPath(
                racingLine,
                ref pathNodes,
                ref racingLineNodeData,
                in preferredRoutes,
                in pathRequestParameters,
                in aiLaneComponentData,
                out int addedNodesCount);
            #endregion
        }
        #region Private methods
        /// <summary>
        /// Drops the first nodeToRemove entries from both parallel lists, so the node that was at
        /// that index becomes the new root, and then rebases the distances. Example: distances 0,
        /// 5, 10, 15 with nodeToRemove 2 leave 10, 15, which are rebased to 0, 5. nodeToRemove must
        /// be a valid index. With 0, nothing is removed and every distance is reduced by the root's
        /// own value.
        /// </summary>
        internal static void RemoveNodesToPath(
            ref NativeList<PathNode> pathNodes,
            ref NativeList<RacingLinePathNodeData> racingLineNodeData,
            int nodeToRemove)
        {
            // This value is read before RemoveRange because afterwards the same index holds a
            // different node.
            var distanceToPathRoot = pathNodes[nodeToRemove].distanceToPathRoot;
            pathNodes.RemoveRange(0, nodeToRemove);
            racingLineNodeData.RemoveRange(0, nodeToRemove);

            // After rebasing, the new root has distance 0 and the spacing between nodes is
            // unchanged.
            for (int i = 0, count = pathNodes.Length; i < count; i++)
            {
                var node = pathNodes[i];
                node.distanceToPathRoot -= distanceToPathRoot;
                pathNodes[i] = node;
            }
        }
        #endregion
        #region Registration
        /// <summary>
        /// Uses the path's own track-limit bounds and returns the first accepted registration in
        /// path order, not the closest one.
        /// </summary>
        public static bool TryFindFirstRegistrationOnPath(
            float3 position,
            NativeArray<PathNode> pathNodes,
            out IndexedPathRegistrationData pathRegistrationData)
        {
            return TryRegisterOnPath(position, pathNodes, stopOnFirstRegistration: true, out pathRegistrationData);
        }

        /// <summary>
        /// Searches every segment that starts at node 1 or later, using the nodes' track limits as
        /// lateral bounds. The segment from node 0 to node 1 is never tested, so a path with fewer
        /// than three nodes yields NULL and false.
        /// </summary>
        public static bool TryRegisterOnPath(
            float3 position,
            NativeArray<PathNode> pathNodes,
            bool stopOnFirstRegistration,
            out IndexedPathRegistrationData pathRegistrationData
            )
        {
            pathRegistrationData = RegisterOnPath(position, pathNodes, 1, pathNodes.Length - 1, true, stopOnFirstRegistration);
            return pathRegistrationData != IndexedPathRegistrationData.NULL;
        }

        /// <summary>
        /// Uses the same full-path range as TryRegisterOnPath. The lateral test here is the
        /// absolute offset below MaxLateralDistance from the parameters instead of the per-node
        /// track limits.
        /// </summary>
        public static bool TryRegisterOnWithCustomRestriction(
            float3 position,
            DynamicBuffer<PathNode> pathNodes,
            bool stopOnFirstRegistration,
            out IndexedPathRegistrationData pathRegistrationData,
            in PathRegistrationUpdateParameters racingLineRegistrationUpdateParameters
            )
        {
            pathRegistrationData = RegisterOnPath(position, pathNodes.AsNativeArray(), 1, pathNodes.Length - 1, false, stopOnFirstRegistration,
                racingLineRegistrationUpdateParameters.MaxLateralDistance);
            return pathRegistrationData != IndexedPathRegistrationData.NULL;
        }

        /// <summary>
        /// The window is range.x nodes behind and range.y nodes ahead of the last crossed node,
        /// clamped to [1, Length - 1]. Example: crossedNodeIndex 10, range (2, 3) and 30 nodes give
        /// start 8 and max 13, so segments 8→9 through 12→13 are checked. The ref registration is
        /// overwritten even on failure, where it becomes NULL.
        /// </summary>
        public static bool TryUpdateRegistrationInRange(
            float3 position,
            DynamicBuffer<PathNode> pathNodes,
            ref IndexedPathRegistrationData pathRegistrationData,
            Vector2Int range,
            bool stopOnFirstRegistration
            )
        {
            int startNodeIndex = math.max(1, pathRegistrationData.crossedNodeIndex - range.x);
            int maxNodeIndex = math.min(pathRegistrationData.crossedNodeIndex + range.y, pathNodes.Length - 1);

            pathRegistrationData = RegisterOnPath(position, pathNodes.AsNativeArray(), startNodeIndex, maxNodeIndex, true, stopOnFirstRegistration);
            return pathRegistrationData != IndexedPathRegistrationData.NULL;
        }

        /// <summary>
        /// Uses the same window as TryUpdateRegistrationInRange with the MaxLateralDistance test.
        /// The ref registration is replaced by the result, which is NULL when no segment qualifies.
        /// </summary>
        public static bool TryUpdateRegistrationInRangeWithRestriction(
            float3 position,
            DynamicBuffer<PathNode> pathNodes,
            bool stopOnFirstRegistration,
            ref IndexedPathRegistrationData pathRegistrationData,
            Vector2Int range,
            in PathRegistrationUpdateParameters racingLineRegistrationUpdateParameters
            )
        {
            int startNodeIndex = math.max(1, pathRegistrationData.crossedNodeIndex - range.x);
            int maxNodeIndex = math.min(pathRegistrationData.crossedNodeIndex + range.y, pathNodes.Length - 1);

            pathRegistrationData = RegisterOnPath(position, pathNodes.AsNativeArray(), startNodeIndex, maxNodeIndex, false, stopOnFirstRegistration,
                racingLineRegistrationUpdateParameters.MaxLateralDistance);
            return pathRegistrationData != IndexedPathRegistrationData.NULL;
        }

        /// <summary>
        /// Scans segments i→i+1 for i in [startNodeIndex, maxNodeIndex). A position on a node's
        /// plane within its limits ends the scan at once with ratio 0 or 1. Otherwise a position
        /// between two node planes is projected onto the straight segment and accepted if its
        /// lateral offset passes the chosen test. Among accepted candidates, the one nearest its
        /// projected point is kept. The result carries the segment's start node id, its index and
        /// the ratio.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static IndexedPathRegistrationData RegisterOnPath(
            float3 position,
            NativeArray<PathNode> pathNodes,
            int startNodeIndex,
            int maxNodeIndex,
            bool usePathLateralBounds,
            bool stopOnFirstRegistration,
            float maxLateralDistance = float.MinValue
        )
        {
            bool hasRegistered = false;
            int closestCrossedLinkStartNodeIndex = startNodeIndex;
            // Starts at MaxValue so the first accepted candidate with a finite distance wins the
            // comparison.
            float closestPathLateralDistance = float.MaxValue;
            float registrationRatio = float.MinValue;
            for (int i = startNodeIndex; i < maxNodeIndex; i++)
            {
                var node1 = pathNodes[i];
                var node2 = pathNodes[i + 1];

                // A node hit ends the search immediately, even if an earlier segment already
                // produced a between-nodes candidate; that candidate is then replaced.
                if (IsPositionOnNode(position, node1))
                {
                    closestCrossedLinkStartNodeIndex = i;
                    registrationRatio = 0.0f;
                    hasRegistered = true;
                    break;
                }
                // A hit on the second node is reported on segment i with ratio 1, not on segment i
                // + 1 with ratio 0.
                if (IsPositionOnNode(position, node2))
                {
                    closestCrossedLinkStartNodeIndex = i;
                    registrationRatio = 1.0f;
                    hasRegistered = true;
                    break;
                }
                // The position falls between the two node planes, so it is projected onto the
                // straight segment joining them.
                if (IsPositionBetweenNodes(position, node1, node2))
                {
                    // Compute path registration data for 'position'
                    var link = node2.position - node1.position;
                    var linkLength = math.length(link);
                    var normalizedLink = math.normalize(link);
                    var positionProjectedLength = math.dot(position - node1.position, normalizedLink);
                    // Example: node1 (0,0,0), node2 (10,0,0), position (4,2,0) give a projected
                    // length of 4 and a ratio of 0.4, so pointOnPath is (4,0,0). The clamp keeps
                    // the point on the segment when the node planes are tilted relative to it.
                    var ratioOnLink = linkLength <= math.EPSILON ? 0.0f : Mathf.Clamp01(positionProjectedLength / linkLength);
                    var pointOnPath = node1.position + normalizedLink * (linkLength * ratioOnLink);

                    var lerpedUp = PathHelpers.GetLerpedUpDirection(node1, node2, ratioOnLink);
                    var rightDirection = PathHelpers.GetLerpedRightDirection(node1, node2, ratioOnLink);
                    // Removes the part of the interpolated right direction that lies along the
                    // segment, so the lateral offset is measured perpendicular to it. In the
                    // example, right (0,1,0) is unchanged and the lateral offset comes out as 2.
                    rightDirection -= normalizedLink * math.dot(normalizedLink, rightDirection);
                    var normalizedRightDirection = math.normalize(rightDirection);
                    var trueUp = math.normalize(math.cross(normalizedLink, normalizedRightDirection));

                    // The offset is signed: positive toward rightDirection and negative toward the
                    // other side.
                    var pathLateralDistance = math.dot(position - pointOnPath, normalizedRightDirection);

                    // trackLimit.x and trackLimit.y are interpolated separately and then ordered
                    // with min and max, so the bound test does not depend on which component holds
                    // the lower value.
                    var lerpedlateralLimit1 = math.lerp(node1.trackLimit.x, node2.trackLimit.x, ratioOnLink);
                    var lerplateralLimit2 = math.lerp(node1.trackLimit.y, node2.trackLimit.y, ratioOnLink);
                    var minMiddleLateralBound = math.min(lerpedlateralLimit1, lerplateralLimit2);
                    var maxMiddleLateralBound = math.max(lerpedlateralLimit1, lerplateralLimit2);
                    // In bounds mode, the signed offset must lie inside the interpolated track
                    // limits. In the other mode, only its magnitude is compared with
                    // maxLateralDistance.
                    bool trackBoundRestriction = usePathLateralBounds ?
                        pathLateralDistance >= minMiddleLateralBound && pathLateralDistance <= maxMiddleLateralBound : 
                        math.abs(pathLateralDistance) < maxLateralDistance;

                    {
                        if (trackBoundRestriction)
                        {
                            // Candidates are ranked by full 3D distance to the projected point,
                            // not by the signed lateral offset alone, so a height difference also
                            // counts.
                            var distance = math.length(position - pointOnPath);

                            if (distance < closestPathLateralDistance)
                            {
                                closestCrossedLinkStartNodeIndex = i;
                                registrationRatio = ratioOnLink;
                                closestPathLateralDistance = distance;
                                hasRegistered = true;
                                // With stopOnFirstRegistration, the first accepted candidate ends
                                // the scan even if a later segment would be closer.
                                if (stopOnFirstRegistration)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            if (!hasRegistered)
            {
                return IndexedPathRegistrationData.NULL;
            }

            // The node index is narrowed to a byte, so this field can hold only index values from
            // 0 to 255.
            return new IndexedPathRegistrationData(pathNodes[closestCrossedLinkStartNodeIndex].id, (byte)closestCrossedLinkStartNodeIndex, registrationRatio);
        }

        /// <summary>
        /// Returns true when the position is within about sqrt(EPSILON) of the node. It also
        /// returns true when the position lies in the node's plane (the normal component truncated
        /// to zero by TruncateWithDeviation with 0.1) and within the track limit on its side:
        /// trackLimit.x opposite rightDirection and trackLimit.y toward it. The limits are squared,
        /// so their signs do not matter. A zero right-direction component matches neither branch.
        /// </summary>
        private static bool IsPositionOnNode(float3 position, PathNode node)
        {
            var nodeToPosition = position - node.position;
            var positionSqrLength = math.lengthsq(nodeToPosition);

            // The squared length is compared with EPSILON, so this accepts distances below about
            // 3.4e-4.
            if (positionSqrLength < math.EPSILON)
            {
                return true;
            }

            var normalDotResult = math.abs(math.dot(node.normal, nodeToPosition)).TruncateWithDeviation(0.1f);
            var rightDirectionDotResult = math.dot(node.rightDirection, nodeToPosition);

            return normalDotResult == 0.0f && ((math.sign(rightDirectionDotResult) < 0.0f && positionSqrLength < node.trackLimit.x * node.trackLimit.x) || (math.sign(rightDirectionDotResult) > 0.0f && positionSqrLength < node.trackLimit.y * node.trackLimit.y));
        }

        /// <summary>
        /// Compares the sign of the position's signed distance to each node's plane, and returns
        /// true when the signs differ. A position exactly on one plane gets sign 0, which differs
        /// from the other sign, so it also counts as between the nodes.
        /// </summary>
        private static bool IsPositionBetweenNodes(float3 position, PathNode node1, PathNode node2)
        {
            var positionToNode1 = position - node1.position;
            var node1NormalDotResult = math.dot(node1.normal, positionToNode1);

            var positionToNode2 = position - node2.position;
            var node2NormalDotResult = math.dot(node2.normal, positionToNode2);

            return math.sign(node1NormalDotResult) != math.sign(node2NormalDotResult);
        }

        /// <summary>
        /// Tests the link against the interval that runs from the link of entry 1 to the link of
        /// entry Length - 2, leaving out the first and last entries. The buffer therefore needs at
        /// least two entries.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsRacingLineLinkInPathInterval(
            RacingLineGateLinkId linkId,
            RacingLine racingLine,
            DynamicBuffer<RacingLinePathNodeData> racingLinePathNodeDatas)
        {
            RacingLineGateLinkId firstLinkId = racingLinePathNodeDatas[1].linkId;
            RacingLineGateLinkId lastLinkId = racingLinePathNodeDatas[racingLinePathNodeDatas.Length - 2].linkId;
            return RacingLineHelpers.IsGateLinkInLinkInterval(linkId, racingLine, firstLinkId, lastLinkId);
        }

        #endregion
        #region Lateral deviation / Track boundaries

        /// <summary>
        /// Uses angle and lengthCurrentNodeToPosition to get a perpendicular distance
        /// (lengthToHit). It adds the position's distance from node2's plane, stretched by the
        /// angle between the two node normals. The result is the distance from the position to a
        /// point offset along node1's right direction, divided by that sum.
        /// </summary>
        private static float ComputeRatioOnLink(float3 position, PathNode node1, PathNode node2, float angle, float lengthCurrentNodeToPosition, float positionProjectedLength)
        {
            var lengthToHit = math.sin(angle) * lengthCurrentNodeToPosition;
            var angleDif = MathUtils.Angle(node1.normal, node2.normal);
            var nextNodeToPosition = position - node2.position;
            var positionProjectedLengthFromNode2 = math.abs(math.dot(-node2.normal, nextNodeToPosition));
            var localCosAngle = math.abs(math.cos(angleDif));
            // When the normals are close to perpendicular (|cos| at or below EPSILON), the
            // projected length is used unstretched so the division by the cosine is skipped.
            var addedLength = localCosAngle > math.EPSILON ? positionProjectedLengthFromNode2 / localCosAngle : positionProjectedLengthFromNode2;

            var hitLocalNodeDistance = lengthToHit + addedLength;
            var hitNode = node1.position + node1.rightDirection * positionProjectedLength;
            // The ratio is passed through RoundWithDeviation with 0.01 before it is returned.
            return (math.length(position - hitNode) / hitLocalNodeDistance).RoundWithDeviation(0.01f);
        }
        #endregion
        #region Zone Management

        /// <summary>
        /// Resolves the registration's link to its current and next gates. All six blob arrays are
        /// indexed with the same gate index, so they are expected to be parallel per gate.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void GetSurrondingGates(in RacingLine racingLine, in RacingLineRegistrationData racingLineRegistrationData,
            out RacingLineGate gateA, out RacingLineGate gateB)
        {
            ref var gatesBlob = ref racingLine.GetGatePositionsArray();
            ref var gateRightDirectionArray = ref racingLine.GetGateRightDirectionArray();
            ref var gateUpArray = ref racingLine.GetGateUpDirectionsArray();
            ref var gatesBlobArray = ref racingLine.GetGateLinksArray();
            ref var gatesNormalizedDistancesArray = ref racingLine.GetGateNormalizedDistancesArray();
            ref var gatesNormalsArray = ref racingLine.GetGateNormalsArray();

            var currentLinkIndex = racingLine.GetGateLinkIndex(racingLineRegistrationData.linkId);
            var link = gatesBlobArray[currentLinkIndex];

            var currentGateIndex = racingLine.GetGateIndex(link.currentGate);
            gateA = new RacingLineGate(gatesBlob[currentGateIndex], gateRightDirectionArray[currentGateIndex],  gateUpArray[currentGateIndex],
                gatesNormalsArray[currentGateIndex], gatesNormalizedDistancesArray[currentGateIndex]);

            var nextGateIndex = racingLine.GetGateIndex(link.nextGate);
            gateB = new RacingLineGate(gatesBlob[nextGateIndex], gateRightDirectionArray[nextGateIndex], gateUpArray[nextGateIndex],
                gatesNormalsArray[nextGateIndex], gatesNormalizedDistancesArray[nextGateIndex]);
        }
        #endregion
        
        #region Lateral deviation
        /// <summary>
        /// The previous value is saved first, so it is set even when the path is invalid. An
        /// invalid path reports a deviation of 0 instead of a stale value.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void UpdatePathLateralDeviation(
            ref PathLateralDeviation pathLateralDeviation,
            in AiLocalToWorld aiLocalToWorld,
            in AiBound aiBound,
            in PathStatus pathStatus,
            in IndexedPathRegistration pathRegistration,
            DynamicBuffer<PathNode> pathNodes
            )
        {
            pathLateralDeviation.previousValue = pathLateralDeviation.value;
            if (pathStatus.validityStatus == PathValidityStatus.Valid)
            {
                // The centre of the AI bound goes through MathUtils.GetRelativePosition with the
                // local-to-world matrix. The path helper then measures the lateral deviation
                // against the registered segment.
                var aiCenter = MathUtils.GetRelativePosition(aiLocalToWorld.value, aiBound.value.Center);
                pathLateralDeviation.value = PathHelpers.ComputeLateralDeviation(aiCenter, pathNodes, pathRegistration.value);
            }
            else
            {
                pathLateralDeviation.value = 0.0f;
            }
        }

        /// <summary>
        /// Measures deviation against the racing line itself rather than the path nodes. The racing
        /// line is evaluated between the two surrounding gates at the longitudinal registration,
        /// and the offset is projected onto the slerped right direction. Example: nodeP (0,0,0),
        /// right (1,0,0) and aiCenter (1.5,0,2) give 1.5.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void UpdatePathLateralDeviation(
            ref PathLateralDeviation pathLateralDeviation,
            in RacingLine racingLine,
            in RacingLineRegistrationDataResult registrationDataResult,
            in AiLocalToWorld aiLocalToWorld,
            in AiBound aiBound,
            in IndexedPathRegistration pathRegistration
            )
        {
            pathLateralDeviation.previousValue = pathLateralDeviation.value;

            var aiCenter = MathUtils.GetRelativePosition(aiLocalToWorld.value, aiBound.value.Center);

            GetSurrondingGates(in racingLine, registrationDataResult.racingLineRegistrationData,
                out var gateA, out var gateB);

            // Uses the same quadratic Bezier as BuildPathNode, so this point matches where a path
            // node would be placed at this registration before any lane offset.
            var nodeP = RacingLineHelpers.GetSimpleQuadraticBezierPosition(gateA.position, gateA.normal,
                gateB.position, gateB.normal, registrationDataResult.racingLineRegistrationData.longitudinalRegistration);

            var right = MathUtils.Slerp(gateA.right, gateB.right, registrationDataResult.racingLineRegistrationData.longitudinalRegistration);
            var nodePToAi = aiCenter - nodeP;
            pathLateralDeviation.value = math.dot(right, nodePToAi);
        } 
        #endregion 
        #region Path Building

        #region Datapoint Management
        /// <summary>
        /// Picks one curve for the agent's registration: a curve that contains it or, failing that,
        /// the curve whose start is the fewest nodes away, as reported by IsRegistrationInZone.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static ClosestZoneData FindClosestZoneFromRegistration(
            in DynamicBuffer<PathCurveData> pathZonesData,
            in IndexedPathRegistration pathRegistration,
            int gateCount,
            ushort halfPathSize
            )
        {
            if (pathZonesData.Length <= 0)
            {
                // An empty buffer returns a not-found result with a default curve and index -1.
                return new ClosestZoneData(false, new PathCurve(), -1, false);
            }
            PathCurve closestZone = new PathCurve();
            bool hasContainedRegistration = false;
            int closestZoneIndex = 0;
            int closestNodesFromStartZoneDistance = int.MaxValue;
            for (int i = 0; i < pathZonesData.Length; i++)
            {
                var zone = pathZonesData[i];
                var isInZone = IsRegistrationInZone(
                    in pathRegistration,
                    in zone,
                    gateCount,
                    halfPathSize,
                    out var nbNodesFromStartRegistration);

                // A containing zone replaces the current pick, so the last containing zone in
                // buffer order wins. Until one is found, the smallest start distance wins, and on
                // a tie the earlier zone is kept. Zones with an open start report 0 and so rank
                // first among zones that do not contain the registration.
                if (isInZone || !hasContainedRegistration && nbNodesFromStartRegistration < closestNodesFromStartZoneDistance)
                {
                    hasContainedRegistration = isInZone;

                    closestZoneIndex = i;
                    closestZone = zone.curve;
                    closestNodesFromStartZoneDistance = nbNodesFromStartRegistration;
                }
            }
            return new ClosestZoneData(true, closestZone, closestZoneIndex, hasContainedRegistration);
        }

        /// <summary>
        /// The curve's stored start and end path registrations may be NULL, which marks an open
        /// end. Each branch shifts a stored registration by the agent's node id and ratio with
        /// ShiftByNodeAndRatio and compares the result with PathRegistrationData.FIRST.
        /// </summary>
        private static bool IsRegistrationInZone(
            in IndexedPathRegistration pathRegistration,
            in PathCurveData zone,
            int gateCount,
            ushort halfPathSize,
            out int nbNodesFromStartRegistration)
        {
            nbNodesFromStartRegistration = 0;

            var pathCurveRegistrationData = zone.curve.curveBakedData.pathCurveRegistrationData;

            var curveStartReg = pathCurveRegistrationData.curveStartPathRegistrationData;

            var curveEndReg = pathCurveRegistrationData.curveEndPathRegistrationData;

            // With an open start, the registration is inside when the value shifted from the end
            // is at least FIRST and below halfPathSize nodes. The distance count stays 0.
            if (curveStartReg == PathRegistrationData.NULL)
            {// Everything after END
                var regNodeId = pathRegistration.value.pathRegistrationData.pathNodeId.value;
                var regRatio = pathRegistration.value.pathRegistrationData.ratioToNextNode;
                var regDiff = curveEndReg.ShiftByNodeAndRatio(
                    regNodeId, 
                    regRatio, 
                    gateCount);
                return regDiff >= PathRegistrationData.FIRST && 
                        regDiff < new PathRegistrationData(new PathNodeId(halfPathSize), 0.0f);
            }
            else if (curveEndReg == PathRegistrationData.NULL)
            {// Everything before start
                // With an open end, the zone never counts as containing the registration. Only the
                // node count from the start is reported, for FindClosestZoneFromRegistration to
                // rank it.
                var regNodeId = pathRegistration.value.pathRegistrationData.pathNodeId.value;
                var regRatio = pathRegistration.value.pathRegistrationData.ratioToNextNode;
                var regDiff = curveStartReg.ShiftByNodeAndRatio(
                    regNodeId,
                    regRatio, 
                    gateCount);
                nbNodesFromStartRegistration = regDiff.pathNodeId.value;
                return false;
            }
            else
            {// registration between start and end
                // With both ends set, the count comes from the start shift. The registration is
                // inside when the end shift is at least FIRST and the start shift is not smaller
                // than the end shift.
                var regNodeId = pathRegistration.value.pathRegistrationData.pathNodeId.value;
                var regRatio = pathRegistration.value.pathRegistrationData.ratioToNextNode;
                var regDiffStart = curveStartReg.ShiftByNodeAndRatio(
                    regNodeId, regRatio, 
                    gateCount);
                nbNodesFromStartRegistration = regDiffStart.pathNodeId.value;
                var regDiffEnd = curveEndReg.ShiftByNodeAndRatio(
                    regNodeId, 
                    regRatio, 
                    gateCount);
                return regDiffEnd >= PathRegistrationData.FIRST && regDiffStart >= regDiffEnd;
            }
        }

        /// <summary>
        /// Rebuilds the buffer from scratch on each call with the racing-line data points that
        /// project onto the current path, lie on the current route and come after the agent's
        /// registration.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void AddDataPointFromRacingLine(
            in AiRacingLineContainer racingLineContainer,
            in IndexedPathRegistration indexedPathRegistration,
            in NativeArray<PathNode> pathNodes,
            in NativeArray<RacingLinePathNodeData> rlPathNodes,
            in RacingLineRouteId currentRouteId,
            ref DynamicBuffer<PathDataPointData> pathDataPointsData)
        {
            var racingLine = racingLineContainer.racingLine;

            #region Clear & Compute values from current path
            pathDataPointsData.Clear();

            // The path's span is measured in gate links, from the first node-data entry to the
            // last.
            var linkId = rlPathNodes[0].linkId.value;
            var ratio = rlPathNodes[0].longitudinalRegistration;

            var endLinkId = rlPathNodes[rlPathNodes.Length-1].linkId.value;
            var pathNodesLinkCountDuration = endLinkId - linkId;

            var gateLinkCount = racingLine.GatesLinksCount;
            // Handles wrapping past the lap start. Example: 100 links, start link 95 and end link
            // 3 give 3 - 95 = -92, which becomes 3 + (100 - 95) = 8.
            if (pathNodesLinkCountDuration < 0)
            {
                pathNodesLinkCountDuration = endLinkId + (gateLinkCount - linkId);
            }
            #endregion

            var length = racingLine.DataPointsCount;
            for (var i = 0; i < length; ++i)
            {

                var racingLineDataPoint = racingLine.GetDataPointFromIndex(i);

                // Compare distance between start of the path and the racing line placement
                if (racingLine.GetDataPointRegistrationData(i).ShiftByNodeAndRatio(linkId, ratio, gateLinkCount).linkId.value 
                    > pathNodesLinkCountDuration)
                {
                    // A data point whose link, shifted by the path's start link and ratio, lies
                    // beyond the span is skipped before any geometry is computed.
                    continue;
                }

                // Refuse if on other route
                racingLine.TryGetRouteIdFromLink(racingLineDataPoint.gateLinkId, out var candidateRouteId);
                // Data points on a link whose route differs from currentRouteId are skipped.
                if (currentRouteId != candidateRouteId)
                {
                    continue;
                }

                // Else try registration on racing line
                if (TryFindFirstRegistrationOnPath(racingLineDataPoint.position, pathNodes, out var pathRegistration))
                {
                    // A point is kept only if it registers on the path (using track-limit bounds,
                    // with the first segment excluded) and lies after the agent's own
                    // registration, so points already passed are dropped.
                    if (PathHelpers.IsPathRegistrationLocatedAfter(pathRegistration.pathRegistrationData, indexedPathRegistration.value.pathRegistrationData))
                    {
                        var dataPointId = racingLine.GetDataPointId(i);
                        var racingLineDataPointRatio = racingLine.GetDataPointRatioFromIndex(i);

                        // Add DataPointData
                        var dataPoint = ComputePathDataPointDataFromRacingLine(racingLine,
                            racingLineDataPoint, pathRegistration.pathRegistrationData,
                            racingLineDataPoint.gateLinkId, new PathDataPointId(dataPointId), PathCurveId.NO_ID,
                            racingLineDataPointRatio);
                        // Entries are appended in racing-line data-point index order and are not
                        // tied to a curve (NO_ID).
                        pathDataPointsData.Add(dataPoint);
                    }
                }
            }
        }

        /// <summary>
        /// The curvature radius is read from the data point's own gate link. The ratio passed in is
        /// stored unchanged in the PathDataPoint.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static PathDataPointData ComputePathDataPointDataFromRacingLine(RacingLine racingLine,
            RacingLineDataPoint racingLineDataPoint,
            PathRegistrationData pathRegistrationData,
            RacingLineGateLinkId dataPointLinkId,
            PathDataPointId pathDataPointId,
            PathCurveId pathCurveId,
            float ratio)
        {
            var radius = racingLine.GetCurvatureRadiusFromGateLinkIndex(racingLine.GetGateLinkIndex(dataPointLinkId));

            var dataPoint = new PathDataPoint(
                pathDataPointId,
                pathCurveId,
                pathRegistrationData,
                radius,
                ratio,
                racingLineDataPoint
            );

            return new PathDataPointData(dataPoint);
        }
        #endregion

        #region PathCurve Management

        /// <summary>
        /// Rebuilds the buffer with racing-line zones that fall within the path's link span, start
        /// on the current route and have both gate positions registering on the path.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void UpdatePathCurvesFromRacingLine(in RacingLine racingLine,
            in NativeArray<PathNode> pathNodes,
            in NativeArray<RacingLinePathNodeData> rlPathNodes,
            in RacingLineRouteId currentRouteId,
            ref DynamicBuffer<PathCurveData> pathZonesData)
        {
            pathZonesData.Clear();


            // The span calculation, including the wrap past the lap start, matches
            // AddDataPointFromRacingLine.
            var linkId = rlPathNodes[0].linkId.value;
            var ratio = rlPathNodes[0].longitudinalRegistration;

            var endLinkId = rlPathNodes[rlPathNodes.Length - 1].linkId.value;
            var pathNodesLinkCountDuration = endLinkId - linkId;

            var gateLinkCount = racingLine.GatesLinksCount;
            if (pathNodesLinkCountDuration < 0)
            {
                pathNodesLinkCountDuration = endLinkId + (gateLinkCount - linkId);
            }

            var length = racingLine.ZonesCount;

            for (var i = 0; i < length; ++i)
            {
                var startRegistrationLink = racingLine.GetZoneStartRegistrationData(i).ShiftByNodeAndRatio(linkId,ratio,gateLinkCount).linkId;

                // A zone whose shifted start link lies beyond the span is skipped without reading
                // its end.
                if (startRegistrationLink.value > pathNodesLinkCountDuration)
                {
                    continue;
                }

                var endRegistrationLink = racingLine.GetZoneEndRegistrationData(i).ShiftByNodeAndRatio(linkId, ratio, gateLinkCount).linkId;
                
                // A zone must also end within the span, so zones that run past the path's last
                // link are dropped.
                if (!(endRegistrationLink.value <= pathNodesLinkCountDuration))
                {
                    continue;
                }

                // Refuse if on other route
                var zone = racingLine.GetZoneFromIndex(i);
                var zoneStartPosition = racingLine.GetGatePosition(zone.zoneStartGateId);
                var zoneEndPosition = racingLine.GetGatePosition(zone.zoneEndGateId);

                racingLine.TryGetRouteIdFromLink(startRegistrationLink, out var routeIdStart);
                racingLine.TryGetRouteIdFromLink(endRegistrationLink, out var routeIdEnd);

                // Only the route of the start link is compared with currentRouteId.
                if(currentRouteId != routeIdStart)
                {
                    continue;
                }

                // Else find path registrations
                if (TryFindFirstRegistrationOnPath(zoneStartPosition, pathNodes, out var startPathRegistration)
                    && TryFindFirstRegistrationOnPath(zoneEndPosition, pathNodes, out var endPathRegistration))
                {
                    // This point is reached when both the start and end gate positions register on
                    // the path, each on its first accepted segment.
                    var curveId = racingLine.GetCurveId(i);

                    // Create curve
                    var pathCurveRegistrationData = new PathCurveRegistrationData(
                        startPathRegistration.pathRegistrationData,
                        endPathRegistration.pathRegistrationData);

                    var pathZone = ComputePathCurveDataFromRacingLine(racingLine,
                        zone, startRegistrationLink, endRegistrationLink, 
                        new PathCurveId(curveId), pathCurveRegistrationData);
                    pathZonesData.Add(pathZone);
                }
            }
        }

        /// <summary>
        /// Uses the normals of node 1 and node Length - 2. Returns true when the position is on the
        /// positive side of the first plane and the negative side of the second. It needs at least
        /// two nodes for these indices to exist.
        /// </summary>
        private static bool IsPositionInPathRange(float3 position, in NativeArray<PathNode> pathNodes)
        {
            var rightDir = math.normalize(pathNodes[1].normal);
            var toFirstNode = math.dot(rightDir, position - pathNodes[1].position);
            var rightDir2 = math.normalize(pathNodes[pathNodes.Length - 2].normal);
            var toFirstNode2 = math.dot(rightDir2, position - pathNodes[pathNodes.Length - 2].position);
            return math.sign(toFirstNode) > 0.0f && math.sign(toFirstNode2) < 0.0f;
        }

        /// <summary>
        /// Samples the racing line at a link and longitudinal ratio and returns a PathNode.
        /// Position, right direction, normal, up and normalized distance come from interpolating
        /// the link's two gates. Racing and track limits come from interpolating the two gates'
        /// waypoints. GeneratePathNodeWithParameters then shifts the node into the agent's lane.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static PathNode BuildPathNode(
            PathNodeId nextPathNodeId,
            in RacingLineGateLinkId linkId,
            in float longitudinalRegistration,
            in RacingLine racingLine,
            in AiLaneComponentData aiLaneComponentData,
            ref BlobArray<float3> gatesPositionsArray,
            ref BlobArray<float3> gatesRightDirectionsArray,
            ref BlobArray<float3> gatesUpArray,
            ref BlobArray<RacingLineGateLink> linksArray,
            ref BlobArray<RacingLineGateWaypoints> gatesWaypointsArray,
            ref BlobArray<float3> gatesNormalsArray,
            ref BlobArray<float> gatesNormalizedDistancesArray)
        {
            var linkIndex = racingLine.GetGateLinkIndex(linkId);
            var link = linksArray[linkIndex];

            int currentGateIndex = racingLine.GetGateIndex(link.currentGate);
            int nextGateIndex = racingLine.GetGateIndex(link.nextGate);

            // The node sits on a quadratic Bezier between the two gate positions, shaped by their
            // normals, at the given longitudinal ratio.
            var nodePosition = RacingLineHelpers.GetSimpleQuadraticBezierPosition(
                gatesPositionsArray[currentGateIndex], gatesNormalsArray[currentGateIndex],
                gatesPositionsArray[nextGateIndex], gatesNormalsArray[nextGateIndex],
                longitudinalRegistration);

            var rightDirection = RacingLineHelpers.GetRightDirection(
                gatesRightDirectionsArray[currentGateIndex],
                gatesRightDirectionsArray[nextGateIndex], longitudinalRegistration);

            var normal = RacingLineHelpers.GetNormal(
                gatesNormalsArray[currentGateIndex],
                gatesNormalsArray[nextGateIndex],
                longitudinalRegistration);

            var up = RacingLineHelpers.GetUp(
                gatesUpArray[currentGateIndex],
                gatesUpArray[nextGateIndex],
                longitudinalRegistration);

            var normalizedDistance = RacingLineHelpers.GetNormalizedDistance(
                gatesNormalizedDistancesArray[currentGateIndex],
                gatesNormalizedDistancesArray[nextGateIndex],
                longitudinalRegistration);

            #region Compute left/right limits
            // Limits are read from the waypoints of the link's from and to gates and interpolated
            // with the same ratio as the position.
            var racingLineGateLinkGatesIds = racingLine.GetGateLinkGatesIds(linkId);
            ref var waypointsBlob = ref gatesWaypointsArray;
            var fromCornerWaypoint = waypointsBlob[racingLine.GetGateWaypointIndex(racingLineGateLinkGatesIds.fromGateId)];
            var toCornerWaypoint = waypointsBlob[racingLine.GetGateWaypointIndex(racingLineGateLinkGatesIds.toGateId)];

            var lerpedRacingLineLimit = RacingLineHelpers.GetLerpedWaypointLimits(
                fromCornerWaypoint.RacingLimits, toCornerWaypoint.RacingLimits, longitudinalRegistration);

            var lerpedTrackLimits = RacingLineHelpers.GetLerpedWaypointLimits(
                fromCornerWaypoint.TrackLimits, toCornerWaypoint.TrackLimits, longitudinalRegistration);
            #endregion

            // The node takes its flags from the from gate's waypoint only.
            return GeneratePathNodeWithParameters(
                in aiLaneComponentData,
                in nextPathNodeId,
                nodePosition,
                normal,
                up,
                rightDirection,
                lerpedRacingLineLimit,
                lerpedTrackLimits,
                normalizedDistance,
                fromCornerWaypoint.flags);
        }

        /// <summary>
        /// Appends nodes from the last node-data entry onward, one gate link per outer iteration,
        /// until the node or length limit is reached or no next link exists. Each node's spacing
        /// depends on the curvature of the link it is placed on. pathNodes and racingLineNodeData
        /// grow together, one entry each per node.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static bool AddNodesToPath(
            RacingLine racingLine,
            ref NativeList<PathNode> pathNodes,
            ref NativeList<RacingLinePathNodeData> racingLineNodeData,
            in NativeArray<RacingLinePreferredRoute> preferredRoutes,
            in RacingLinePathRequestParameters pathRequestParameters,
            in AiLaneComponentData aiLaneComponentData,
            out int addedNodesCount
            )
        {
            ref var racingLineGateBlob = ref racingLine.GetGatePositionsArray();
            ref var gateRightDirections = ref racingLine.GetGateRightDirectionArray();
            ref var gateUpDirections = ref racingLine.GetGateUpDirectionsArray();
            ref var linkBlobArray = ref racingLine.GetGateLinksArray();
            ref var gatesWaypointsArray = ref racingLine.GetGateWaypointsArray();
            ref var zonesBlobArray = ref racingLine.GetZonesArray();
            ref var gatesNormalizedDistancesArray = ref racingLine.GetGateNormalizedDistancesArray();
            ref var gatesNormalsArray = ref racingLine.GetGateNormalsArray();
            ref var linksDistanceBlobArray = ref racingLine.GetLinkDistancesArray();
            ref var curvatureRadiusArray = ref racingLine.GetCurvatureRadiusArray();

            var curvatureRadiusRange = pathRequestParameters.curvatureRadiusPathNodeDistanceModifiers.curvatureRadiusRange;
            var distanceMultiplierRange = pathRequestParameters.curvatureRadiusPathNodeDistanceModifiers.distanceModifierRange;

            #region Compute starting values for loop full of manip
            // Continuation starts from the last recorded link and ratio, so the function can
            // extend either a fresh single-node path or one that was trimmed and extended before.
            var previousPathNodeData = racingLineNodeData[racingLineNodeData.Length - 1];
            var pathInfoStartLinkRatio = previousPathNodeData.longitudinalRegistration;
            var pathInfoStartLinkId = previousPathNodeData.linkId;

            bool hasFinished = false;

            var pathLength = 0.0f;
            // For an existing path, the starting length is estimated from the normalized distances
            // of the first and last nodes times the main route length.
            if (pathNodes.Length > 1)
            {
                var start = pathNodes[0].normalizedDistance;
                var end = pathNodes[pathNodes.Length - 1].normalizedDistance;
                // The wrap case handles a path that crosses the lap start. Example: start 0.9, end
                // 0.1 give 1 + 0.1 - 0.9 = 0.2 of the route.
                var multi = (end >= start ? (end - start) : (1 + end - start));

                pathLength = multi * racingLine.GetMainRouteLength();
            }
            // Distance already covered since the last placed node on links that have been
            // finished. It carries over between links so spacing stays even across link
            // boundaries.
            var currentPathLinkDistance = 0.0f;
            addedNodesCount = 0;

            var lastPathNode = pathNodes[pathNodes.Length - 1];
            // Ids continue from the current last node's id.
            var nextNodeId = lastPathNode.id.ComputeNextId();
            #endregion

            while (!hasFinished)
            {
                var linkIndex = racingLine.GetGateLinkIndex(pathInfoStartLinkId);

                var linkDistance = linksDistanceBlobArray[linkIndex];

                // Distance left on this link after the current ratio. Example: a 20 m link at
                // ratio 0.25 has 15 m left.
                var restLinkDistance = linkDistance * (1.0f - pathInfoStartLinkRatio);

                var link = linkBlobArray[linkIndex];

                #region Try get routeId (position-based)
                // A link with no route ends the walk without adding nodes for it.
                if (!racingLine.TryGetRouteIdFromLink(pathInfoStartLinkId, out var linkRouteId))
                {
                    hasFinished = true;
                    break;
                }
                RacingLineAnalysisHelpers.FillRouteData(in racingLine, linkRouteId, out var linkRouteIdData);
                #endregion

                int selectedLinkIndex = FindNextGateLinkFromPreferredRoutes(
                    racingLine,
                    preferredRoutes,
                    linkRouteId,
                    ref linkBlobArray,
                    link, 
                    linkIndex, 
                    linkRouteIdData);

                // When no next link can be found from the preferred routes or the current route,
                // the walk stops. Nodes for the current link are not placed.
                if (selectedLinkIndex == -1)
                {
                    hasFinished = true;
                    break;
                }

                #region Add pathNodes to Path
                var nextRacingLineGateLinkId = racingLine.GetGateLinkId(selectedLinkIndex);

                // The radius of the current link is used unsigned, so left and right curves are
                // treated the same.
                var curvatureRadius = math.abs(curvatureRadiusArray[linkIndex]);
                float pathNodeDistanceMultiplier = 1f;
                // Links with a radius above curvatureRadiusRange.y keep a multiplier of 1. Tighter
                // links get the multiplier from Utils.ClampedIntervalLerp over the two ranges.
                if (curvatureRadius <= curvatureRadiusRange.y)
                {
                    pathNodeDistanceMultiplier = Utils.ClampedIntervalLerp(curvatureRadius,
                        curvatureRadiusRange.x, curvatureRadiusRange.y,
                        distanceMultiplierRange.x, distanceMultiplierRange.y);
                }

                var shortestDistanceCurvature = 100f;
                // Links with a radius below 100 use the in-curves maximum spacing, and others use
                // the general maximum.
                var curvatureRadiusMaxDistanceBetweenNodes = curvatureRadius < shortestDistanceCurvature ? pathRequestParameters.maxDistanceBetweenNodesInCurves :
                    pathRequestParameters.maxDistanceBetweenNodes;

                // After scaling, spacing never drops below minDistanceBetweenNodes.
                curvatureRadiusMaxDistanceBetweenNodes = math.max(
                    curvatureRadiusMaxDistanceBetweenNodes * pathNodeDistanceMultiplier,
                    pathRequestParameters.minDistanceBetweenNodes);
                
                // While the path has at most nodeCountBehind nodes and a non-zero start offset,
                // the spacing comes from the negated offset instead of curvature.
                var distanceBetweenNodesThreshold = pathNodes.Length <= pathRequestParameters.nodeCountBehind && pathRequestParameters.pathStartDistanceOffset != 0.0f ?
                    -pathRequestParameters.pathStartDistanceOffset * pathNodeDistanceMultiplier : curvatureRadiusMaxDistanceBetweenNodes;
                // A node is placed each time the carried distance plus what remains on this link
                // reaches the spacing. Several nodes can land on one long link.
                while (currentPathLinkDistance + restLinkDistance >= distanceBetweenNodesThreshold)
                {
                    // Distance from the link's start where the new node lands. Example: 20 m link,
                    // ratio 0.25 (5 m in), nothing carried, spacing 8 give 8 - 0 + 5 = 13, so the
                    // registration is 0.65. The remaining 7 m is then less than 8, so 7 m is
                    // carried to the next link. On a 10 m next link, 8 - 7 + 0 = 1 gives
                    // registration 0.1.
                    var lastDistance = distanceBetweenNodesThreshold - currentPathLinkDistance + 
                        pathInfoStartLinkRatio * linkDistance;

                    // A carried distance larger than the spacing would give a negative value, so
                    // the node is placed at the link's start.
                    var longitudinalRegistration = lastDistance >= 0 ? lastDistance / linkDistance : 0.0f;

                    RacingLineGateLinkId registrationRacingLineGateLinkId = racingLine.GetGateLinkId(linkIndex);
                    PathNode pathPathNode = BuildPathNode(nextNodeId, in registrationRacingLineGateLinkId, in longitudinalRegistration,
                        in racingLine, in aiLaneComponentData, ref racingLineGateBlob, ref gateRightDirections,
                        ref gateUpDirections, ref linkBlobArray, ref gatesWaypointsArray, ref gatesNormalsArray, ref gatesNormalizedDistancesArray);
                    // The reference is taken and read before pathNodes.Add, because adding can
                    // reallocate the list's storage and make the reference point to freed memory.
                    ref var previousPathNode = ref pathNodes.ElementAt(pathNodes.Length - 1);

                    // When the racing line wraps past its start, 1 is added so normalized distance
                    // keeps increasing along the path.
                    if (pathPathNode.normalizedDistance < previousPathNode.normalizedDistance)
                    {
                        pathPathNode.normalizedDistance += 1.0f;
                    }
                    // Both distances use the spacing, which approximates the racing-line distance
                    // between nodes rather than measuring the straight distance between them.
                    pathPathNode.distanceToPreviousNode = distanceBetweenNodesThreshold;
                    pathPathNode.distanceToPathRoot = previousPathNode.distanceToPathRoot + distanceBetweenNodesThreshold;
                    // Adds only the part of the spacing that lies on this link. The carried part
                    // was counted when earlier links were finished.
                    pathLength += distanceBetweenNodesThreshold - currentPathLinkDistance;

                    pathNodes.Add(pathPathNode);

                    nextNodeId = nextNodeId.ComputeNextId();

                    racingLineNodeData.Add(new RacingLinePathNodeData
                    {
                        linkId = registrationRacingLineGateLinkId,
                        longitudinalRegistration = longitudinalRegistration,
                    });

                    // For nodes up to nodeCountBehind the spacing comes from the negated start
                    // offset. As with the first threshold, a zero offset falls back to normal
                    // spacing so the loop cannot run with a zero step.
                    distanceBetweenNodesThreshold = pathNodes.Length <= pathRequestParameters.nodeCountBehind && pathRequestParameters.pathStartDistanceOffset != 0.0f ?
                        -pathRequestParameters.pathStartDistanceOffset * pathNodeDistanceMultiplier : curvatureRadiusMaxDistanceBetweenNodes;

                    // The next node on the same link is measured from this node, so the ratio
                    // moves up and the carried distance resets.
                    pathInfoStartLinkRatio = longitudinalRegistration;
                    restLinkDistance = linkDistance * (1.0f - pathInfoStartLinkRatio);

                    currentPathLinkDistance = 0.0f;
                    ++addedNodesCount;
                }
                #endregion
                // Whatever is left after the last node on this link counts toward length and
                // carries into the next link, which starts at ratio 0.
                pathLength += restLinkDistance;
                currentPathLinkDistance += restLinkDistance;
                pathInfoStartLinkRatio = 0.0f;
                pathInfoStartLinkId = nextRacingLineGateLinkId;
                // Limits are checked only after a whole link is processed, so one long link can
                // push the node count past maxNodesCount.
                hasFinished = addedNodesCount >= pathRequestParameters.maxNodesCount || pathLength >= pathRequestParameters.pathMaxDistance;
            }
            // Every exit of the loop sets hasFinished first, so this returns true.
            return hasFinished;
        }
        /// <summary>
        /// Returns the index of the link to follow after startLinkIndex, or -1. Preferred routes
        /// are tried in array order until one succeeds. A route other than the current one can be
        /// entered only at its first link, or through the current route's forward connection when
        /// its last link is reached. If none works, the next link on the current route is used.
        /// </summary>
        private static int FindNextGateLinkFromPreferredRoutes(
            RacingLine racingLine,
            NativeArray<RacingLinePreferredRoute> preferredRoutes,
            RacingLineRouteId startRouteId,
            ref BlobArray<RacingLineGateLink> linksArray,
            RacingLineGateLink gateLink,
            int startLinkIndex,
            RouteData startRouteData)
        {
            int selectedLinkIndex = 0;
            bool checkedSuccessfully = false;
            var linkIndex = startLinkIndex;
            for (int routeIndex = 0; routeIndex < preferredRoutes.Length
                && !checkedSuccessfully; routeIndex++)
            {
                var preferredRouteId = preferredRoutes[routeIndex].RouteId;

                RacingLineAnalysisHelpers.FillRouteData(in racingLine, preferredRouteId, out RouteData routeData);
                // Select branching exit if alternative preferred routes
                if (preferredRouteId != startRouteId)
                {
                    #region preferredRoutes != currentRoute
                    // The first link of the preferred route. Its current gate is the gate where
                    // that route branches off.
                    RacingLineGateLink entryRouteLink = linksArray[routeData.routeFirstLinkIndex];

                    // The route is entered when the current link ends at that gate. linkIndex is
                    // moved to the route's first link and keeps that value for the routes tried
                    // after it.
                    if (gateLink.nextGate == entryRouteLink.currentGate)
                    {
                        linkIndex = routeData.routeFirstLinkIndex;
                        checkedSuccessfully = RacingLineAnalysisHelpers.TryGetNextLinkOnRoute(
                            racingLine,
                            preferredRouteId,
                            linkIndex,
                            out selectedLinkIndex);
                    }

                    // takes the exit if found
                    if (linkIndex == startRouteData.routeLastLinkIndex)
                    {
                        #region rarely seen => chosen branch
                        // This branch is reached when linkIndex is the current route's last link.
                        // The link leaving that gate is looked up in the forward connection, and
                        // the next link on the preferred route is searched from there.
                        RacingLineAnalysisHelpers.TryGetRacingLineRouteForwardConnection(
                            startRouteId, racingLine, out var forwardRacingLineRouteConnection);

                        var previousNextGate = linksArray[linkIndex].nextGate;
                        RacingLineAnalysisHelpers.TryGetLinkInRouteFromGateId(
                            forwardRacingLineRouteConnection,
                            previousNextGate,
                            racingLine, out var previousForwardLink);

                        var previousForwardLinkId = racingLine.GetGateLinkIndex(previousForwardLink);
                        if (RacingLineAnalysisHelpers.TryGetNextLinkOnRoute(
                            racingLine,
                            preferredRouteId,
                            previousForwardLinkId,
                            out selectedLinkIndex))
                        {// if previousNextGate is in the preferedRoute, selectedLink IS NOT a link in the exit
                            checkedSuccessfully = true;
                        }
                        #endregion
                    }
                    #endregion
                }
                else
                {
                    #region preferredRoute == currentRoute
                    // When the preferred route is the current one, the next link is taken from
                    // linkIndex on this route.
                    checkedSuccessfully = RacingLineAnalysisHelpers.TryGetNextLinkOnRoute(
                        racingLine,
                        startRouteId,
                        linkIndex,
                        out selectedLinkIndex);
                    _ = startRouteData.isRouteLooping;
                    #endregion
                }
            }
            // Fallback when no preferred route gave a link: the next link on the current route
            // from the original start link.
            if (!checkedSuccessfully)
            {
                checkedSuccessfully = RacingLineAnalysisHelpers.TryGetNextLinkOnRoute(
                    racingLine,
                    startRouteId,
                    startLinkIndex,
                    out selectedLinkIndex);
                _ = startRouteData.isRouteLooping;
            }

            // -1 tells AddNodesToPath to stop extending the path.
            if (!checkedSuccessfully)
            {
                return -1;
            }
            return selectedLinkIndex;
        }

        /// <summary>
        /// Splits the racing-limit width into laneCount equal lanes and moves the node to the
        /// middle of lane laneIndex along its right direction. Both limit pairs are then made
        /// relative to the moved position. A lane count of 0 is treated as 1.
        /// </summary>
        private static PathNode GeneratePathNodeWithParameters(
            in AiLaneComponentData aiLaneComponentData,
            in PathNodeId nextPathNodeId,
            float3 position,
            float3 normal,
            float3 up,
            float3 rightDirection,
            float2 lerpedRacingLimits,
            float2 lerpedTrackLimits,
            float normalizedDistance,
            byte nodeFlag)
        {
            // Width between the racing limits, assuming x is the left (non-positive) limit and y
            // the right one.
            var totalSpace = math.abs(lerpedRacingLimits.x) + lerpedRacingLimits.y;
            var laneCount = (float)math.max(aiLaneComponentData.laneCount, 1u);
            var laneSpace = totalSpace / laneCount;
            var laneMiddleSpace = laneSpace / 2.0f;
            // A single lane gets no offset, so the node stays on the racing line and its limits
            // are unchanged.
            var laneMultiplicator = laneCount == 1.0f ? 0.0f : 1.0f;
            // Example: limits (-6, 6) with 3 lanes give a lane width of 4 and a half-width of 2.
            // Lane 0 is offset to -4, lane 1 to 0 and lane 2 to 4.
            var offsetFromMiddle = lerpedRacingLimits.x + laneMiddleSpace + aiLaneComponentData.laneIndex * laneSpace;
            offsetFromMiddle *= laneMultiplicator;
            position = position + rightDirection * offsetFromMiddle;

            // Subtracting the offset re-expresses the limits from the moved position. Lane 0 in
            // the example gets racing limits (-2, 10).
            lerpedRacingLimits.x -= offsetFromMiddle;
            lerpedRacingLimits.y -= offsetFromMiddle;

            lerpedTrackLimits.x -= offsetFromMiddle;
            lerpedTrackLimits.y -= offsetFromMiddle;
            // Only the racing limits are scaled, by one lane's share of the width, so lane 0's
            // (-2, 10) becomes about (-0.67, 3.33). The track limits keep their full shifted
            // values.
            var multiplier = laneSpace / totalSpace;
            lerpedRacingLimits.x *= multiplier;
            lerpedRacingLimits.y *= multiplier; 
            return new PathNode(
                nextPathNodeId,
                position,
                rightDirection,
                normal,
                up,
                lerpedRacingLimits,
                lerpedTrackLimits,
                normalizedDistance,
                nodeFlag
                );
        }
        #endregion

        /// <summary>
        /// Builds a PathCurve from a racing-line zone. It uses the positions and normals of the
        /// zone's start and end gates, the curvature radii of the two given links, the zone's tags
        /// and the path registrations found for its gates.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static PathCurveData ComputePathCurveDataFromRacingLine(RacingLine racingLine, RacingLineZone zone, 
            RacingLineGateLinkId curveStartLinkId, RacingLineGateLinkId curveEndLinkId, PathCurveId pathCurveId,
            PathCurveRegistrationData pathCurveRegistrationData)
        {
            var curveStart = racingLine.GetGatePosition(zone.zoneStartGateId);
            var curveEnd = racingLine.GetGatePosition(zone.zoneEndGateId);

            var curveStartNormal = racingLine.GetGateNormal(zone.zoneStartGateId);
            var curveEndNormal = racingLine.GetGateNormal(zone.zoneEndGateId);

            // The radii are read through the link ids passed in by the caller, not through the
            // zone's gate ids.
            var curveStartCurvatureRadius = racingLine.GetCurvatureRadiusFromGateLinkIndex(
                racingLine.GetGateLinkIndex(curveStartLinkId));
            var curveEndCurvatureRadius = racingLine.GetCurvatureRadiusFromGateLinkIndex(
                racingLine.GetGateLinkIndex(curveEndLinkId));

            var positionsData = new PathCurvePositionsData(curveStart, curveEnd);
            var normalsData = new PathCurveNormalsData(curveStartNormal, curveEndNormal);
            var curvatureRadiusData = new PathCurveCurvatureRadiusData(curveStartCurvatureRadius, curveEndCurvatureRadius);
            var bakedData = new PathBakedData(pathCurveRegistrationData);
            var rawData = new PathCurveRawData(zone.zoneTag.Tags.Data, positionsData, normalsData, curvatureRadiusData);
            var curve = new PathCurve(rawData, bakedData, pathCurveId);

            return new PathCurveData(curve);
        }

        #endregion
    }
}

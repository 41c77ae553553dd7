/*
 * Helpers for AI path data held on entities: recording the path components an AI entity needs,
 * scheduling a Burst job that flags the paths of chosen AI behaviours as invalid, and sampling the
 * node buffer. Sampling goes from a registration's crossedNodeIndex to the following node by
 * ratioToNextNode. Positions follow a quadratic Bezier built from both nodes' normals, direction
 * vectors are slerped and limits are lerped. Registration tests place a registration inside node
 * or registration intervals, including intervals that wrap past the last id. The curvature helpers
 * combine sampling with path traversal to estimate a turn radius and sign.
 */
using System;
using System.Runtime.CompilerServices;
using Drasario.DOTS;
using Drasario.RacingLine.DOTS;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;

namespace Drasario.Ai.DOTS
{
    /// <summary>
    /// Sets PathStatus to Invalid on every entity whose AiBehaviourIdContainer id appears in
    /// aiBehaviourIds, and leaves all other entities untouched. Runs single-threaded over a chunk
    /// list gathered before scheduling.
    /// </summary>
    [BurstCompile]
    public struct InvalidateMultiplePathsJob : IJob
    {
        [ReadOnly]
        public NativeList<ArchetypeChunk> chunks;
        [ReadOnly]
        public ComponentTypeHandle<AiBehaviourIdContainer> aiBehaviourIdContainerTypeRO;
        /// <summary>
        /// Searched linearly for each entity, so cost grows with entity count times list length;
        /// the list must stay alive until the job finishes.
        /// </summary>
        [ReadOnly]
        public NativeList<AiBehaviourId> aiBehaviourIds;

        public ComponentTypeHandle<PathStatus> pathStatusTypeRW;
        
        public void Execute()
        {
            for (int c = chunks.Length, i = 0; i < c; i++)
            {
                ArchetypeChunk chunk = chunks[i];
                int chunkEntityCount = chunk.Count;
                // Both arrays are indexed by the same entity slot j within the chunk.
                NativeArray<PathStatus> pathStatusArray = chunk.GetNativeArray(ref pathStatusTypeRW);
                NativeArray<AiBehaviourIdContainer> aiBehaviourIdContainers = chunk.GetNativeArray(ref aiBehaviourIdContainerTypeRO);
                
                for (int j = 0; j < chunkEntityCount; j++)
                {
                    AiBehaviourIdContainer container = aiBehaviourIdContainers[j];
                    if (aiBehaviourIds.Contains(container.id))
                    {
                        // PathStatus is read as a struct copy, so the changed value has to be
                        // written back into the array or the invalidation is lost.
                        PathStatus pathStatus = pathStatusArray[j];
                        pathStatus.validityStatus = PathValidityStatus.Invalid;
                        pathStatusArray[j] = pathStatus;
                    }
                }
            }
        }
    }
    
    public static partial class PathHelpers
    {
        #region Init Components
        
        /// <summary>
        /// Only records commands; the components appear on the entity when the buffer is played
        /// back. An uncreated buffer is rejected with ArgumentNullException before anything is
        /// recorded.
        /// </summary>
        public static void AddPathComponentsToEntity(
            EntityCommandBuffer entityCommandBuffer,
            in Entity aiEntity,
            BlobAssetReference<DrivingSettingsBlob> drivingSettingsBlob)
        {
            if (!entityCommandBuffer.IsCreated)
            {
                throw new ArgumentNullException(nameof(entityCommandBuffer));
            }
            AddComponents(entityCommandBuffer, in aiEntity, drivingSettingsBlob);
        }
        
        /// <summary>
        /// Same as the overload without lanes, plus an AiLaneComponentData holding laneCount and
        /// laneIndex as given; nothing here checks laneIndex against laneCount.
        /// </summary>
        public static void AddPathComponentsToEntity(
            EntityCommandBuffer entityCommandBuffer,
            in Entity aiEntity,
            BlobAssetReference<DrivingSettingsBlob> drivingSettingsBlob,
            uint laneCount,
            uint laneIndex)
        {
            if (!entityCommandBuffer.IsCreated)
            {
                throw new ArgumentNullException(nameof(entityCommandBuffer));
            }
            AddComponents(entityCommandBuffer, in aiEntity, drivingSettingsBlob);
            entityCommandBuffer.AddComponent(aiEntity, new AiLaneComponentData()
            {
                laneCount = laneCount,
                laneIndex = laneIndex
            });
        }
        
        /// <summary>
        /// Shared by both public overloads. Adds the registration, status, curve, data point, node
        /// and racing line node buffers, a lateral deviation target starting at 0 and a change
        /// speed coefficient of 1.
        /// </summary>
        private static void AddComponents(EntityCommandBuffer entityCommandBuffer, in Entity entity,
            BlobAssetReference<DrivingSettingsBlob> drivingSettingsBlob)
        {
            // Add components for Helper PATH
            // ========================================================
            entityCommandBuffer.AddComponent<IndexedPathRegistration>(entity);
            entityCommandBuffer.AddComponent<PathStatus>(entity);
            entityCommandBuffer.AddBuffer<PathCurveData>(entity);
            entityCommandBuffer.AddBuffer<PathDataPointData>(entity);
            entityCommandBuffer.AddBuffer<PathNode>(entity);
            entityCommandBuffer.AddComponent(entity, new PathLateralDeviationTarget()
            {
                value = 0f,
                previousValue = 0f
            });
            entityCommandBuffer.AddComponent(entity, new MaxPathLateralDeviationChangeSpeedCoef()
            {
                value = 1f
            });
            
            entityCommandBuffer.AddBuffer<RacingLinePathNodeData>(entity);
            // =========================================================
            
            entityCommandBuffer.AddComponent<PathLateralDeviation>(entity);

            // Without a created blob the entity gets neither DrivingSettingsBlobContainer nor
            // MaxPathLateralDeviationChangeSpeed, so code reading them cannot assume every path
            // entity has them.
            if (drivingSettingsBlob.IsCreated)
            {
                entityCommandBuffer.AddComponent(entity, new DrivingSettingsBlobContainer()
                {
                    blobReference = drivingSettingsBlob
                });
                // Copies the blob's maxPathLateralDeviationChangeSpeed into a component of its own
                // on the entity.
                entityCommandBuffer.AddComponent(entity, new MaxPathLateralDeviationChangeSpeed()
                {
                    value = drivingSettingsBlob.Value.maxPathLateralDeviationChangeSpeed
                });
            }
        }

        #endregion


        #region Behaviours
        
        /// <summary>
        /// Queries entities having both AiBehaviourIdContainer and PathStatus and gathers their
        /// chunks asynchronously. It then schedules InvalidateMultiplePathsJob after both the
        /// caller's dependency and that gathering. The caller keeps ownership of aiBehaviourIds and
        /// must not free it before the returned handle completes.
        /// </summary>
        public static JobHandle SchedulePathInvalidationJob(
            World world,
            NativeList<AiBehaviourId> aiBehaviourIds,
            JobHandle dependency = default)
        {
            EntityManager entityManager = world.EntityManager;
            EntityQuery entityQuery =
                entityManager.CreateEntityQuery(ComponentType.ReadOnly<AiBehaviourIdContainer>(),
                    ComponentType.ReadWrite<PathStatus>());
            
            // The chunk list is filled by a job, so its handle has to be combined into the
            // dependency; otherwise the invalidation job could read an unfilled list.
            NativeList<ArchetypeChunk> chunks = entityQuery.ToArchetypeChunkListAsync(Allocator.TempJob, out JobHandle dependencyFromChunks);
            dependency = JobHandle.CombineDependencies(dependency, dependencyFromChunks);

            // Handles are taken at scheduling time, read-only for the id and writable for the
            // status, matching the access declared in the query.
            ComponentTypeHandle<AiBehaviourIdContainer> aiBehaviourIdContainerTypeRO = entityManager.GetComponentTypeHandle<AiBehaviourIdContainer>(true);
            ComponentTypeHandle<PathStatus> pathStatusTypeRW = entityManager.GetComponentTypeHandle<PathStatus>(false);
            
            dependency = new InvalidateMultiplePathsJob
            {
                chunks = chunks,
                aiBehaviourIdContainerTypeRO = aiBehaviourIdContainerTypeRO,
                pathStatusTypeRW = pathStatusTypeRW,
                aiBehaviourIds = aiBehaviourIds
            }.Schedule(dependency);

            // Disposal is scheduled after the job, because the job still reads this TempJob list.
            dependency = chunks.Dispose(dependency);
            
            // The query is released here, while the chunk list lives on until its scheduled
            // disposal.
            entityQuery.Dispose();

            return dependency;
        }

        #endregion

        
        #region Path Nodes & Lerped Path Nodes
        
        /// <summary>
        /// Reads the node at crossedNodeIndex and the next one unconditionally, so crossedNodeIndex
        /// must be below Length - 1 even when the ratio is 0. The single-value getters below stop
        /// at the first node in that case.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static PathNode GetLerpedPathNode(
            DynamicBuffer<PathNode> pathNodes,
            IndexedPathRegistrationData indexedPathRegistrationData)
        {
            PathNode fromPathNode = pathNodes[indexedPathRegistrationData.crossedNodeIndex];
            PathNode toPathNode = pathNodes[indexedPathRegistrationData.crossedNodeIndex + 1];
            return GetLerpedPathNode(fromPathNode, toPathNode, indexedPathRegistrationData.pathRegistrationData.ratioToNextNode);
        }
        
        /// <summary>
        /// Same sampling for nodes held in a NativeArray.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static PathNode GetLerpedPathNode(
            NativeArray<PathNode> pathNodes,
            IndexedPathRegistrationData indexedPathRegistrationData)
        {
            PathNode fromPathNode = pathNodes[indexedPathRegistrationData.crossedNodeIndex];
            PathNode toPathNode = pathNodes[indexedPathRegistrationData.crossedNodeIndex + 1];
            return GetLerpedPathNode(fromPathNode, toPathNode, indexedPathRegistrationData.pathRegistrationData.ratioToNextNode);
        }
        
        /// <summary>
        /// Builds every field from the two nodes with one shared coefficient: position through the
        /// Bezier helper, directions through slerp, limits and normalized distance through linear
        /// lerp.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static PathNode GetLerpedPathNode(PathNode fromPathNode, PathNode toPathNode, float lerpCoef)
        {
            // Flags are not blended but taken from the nearer node: 0.5 keeps the from flags, 0.51
            // takes the to flags. Normalized distance is linear, so halfway between 0.2 and 0.4
            // gives 0.3.
            return new PathNode(GetLerpedPosition(fromPathNode, toPathNode, lerpCoef),
                GetLerpedRightDirection(fromPathNode, toPathNode, lerpCoef),
                GetLerpedNormal(fromPathNode, toPathNode, lerpCoef),
                GetLerpedUpDirection(fromPathNode, toPathNode, lerpCoef),
                GetLerpedRacingLimit(fromPathNode, toPathNode, lerpCoef),
                GetLerpedTrackLimit(fromPathNode, toPathNode, lerpCoef),
                math.lerp(fromPathNode.normalizedDistance, toPathNode.normalizedDistance, lerpCoef),
                lerpCoef > .5f ? toPathNode.nodeFlags : fromPathNode.nodeFlags);
        }

        #endregion


        #region Lerped Path Nodes Values
        
        /// <summary>
        /// A ratio of exactly 0 returns the crossed node's position without reading the next node,
        /// so a registration on the last node with ratio 0 stays in bounds.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float3 GetLerpedPosition(
            DynamicBuffer<PathNode> pathNodes,
            IndexedPathRegistrationData indexedPathRegistrationData)
        {
            PathNode fromPathNode = pathNodes[indexedPathRegistrationData.crossedNodeIndex];
            if (indexedPathRegistrationData.pathRegistrationData.ratioToNextNode == 0f)
            {
                return fromPathNode.position;
            }
            PathNode toPathNode = pathNodes[indexedPathRegistrationData.crossedNodeIndex + 1];
            return GetLerpedPosition(fromPathNode, toPathNode, indexedPathRegistrationData.pathRegistrationData.ratioToNextNode);
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float3 GetLerpedPosition(
            NativeArray<PathNode> pathNodes,
            IndexedPathRegistrationData indexedPathRegistrationData)
        {
            PathNode fromPathNode = pathNodes[indexedPathRegistrationData.crossedNodeIndex];
            if (indexedPathRegistrationData.pathRegistrationData.ratioToNextNode == 0f)
            {
                return fromPathNode.position;
            }
            PathNode toPathNode = pathNodes[indexedPathRegistrationData.crossedNodeIndex + 1];
            return GetLerpedPosition(fromPathNode, toPathNode, indexedPathRegistrationData.pathRegistrationData.ratioToNextNode);
        }
        
        /// <summary>
        /// Passes both positions and both normals to the Bezier helper, so the sampled point
        /// depends on the node normals, not only on the segment between the positions.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float3 GetLerpedPosition(PathNode fromPathNode, PathNode toPathNode, float lerpCoef)
        {
            return RacingLineHelpers.GetSimpleQuadraticBezierPosition(fromPathNode.position, fromPathNode.normal,
                toPathNode.position, toPathNode.normal, lerpCoef);
        }

        /// <summary>
        /// Same ratio-0 shortcut as GetLerpedPosition, returning the crossed node's right
        /// direction.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float3 GetLerpedRightDirection(
            DynamicBuffer<PathNode> pathNodes,
            IndexedPathRegistrationData indexedPathRegistrationData)
        {
            PathNode fromPathNode = pathNodes[indexedPathRegistrationData.crossedNodeIndex];
            if (indexedPathRegistrationData.pathRegistrationData.ratioToNextNode == 0f)
            {
                return fromPathNode.rightDirection;
            }
            PathNode toPathNode = pathNodes[indexedPathRegistrationData.crossedNodeIndex + 1];
            return GetLerpedRightDirection(fromPathNode, toPathNode, indexedPathRegistrationData.pathRegistrationData.ratioToNextNode);
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float3 GetLerpedRightDirection(
            NativeArray<PathNode> pathNodes,
            IndexedPathRegistrationData indexedPathRegistrationData)
        {
            PathNode fromPathNode = pathNodes[indexedPathRegistrationData.crossedNodeIndex];
            if (indexedPathRegistrationData.pathRegistrationData.ratioToNextNode == 0f)
            {
                return fromPathNode.rightDirection;
            }
            PathNode toPathNode = pathNodes[indexedPathRegistrationData.crossedNodeIndex + 1];
            return GetLerpedRightDirection(fromPathNode, toPathNode, indexedPathRegistrationData.pathRegistrationData.ratioToNextNode);
        }
        
        /// <summary>
        /// Direction vectors go through MathUtils.Slerp, whereas the track and racing limits are
        /// blended with math.lerp.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float3 GetLerpedRightDirection(PathNode fromPathNode, PathNode toPathNode, float lerpCoef)
        {
            return MathUtils.Slerp(fromPathNode.rightDirection, toPathNode.rightDirection, lerpCoef);
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float3 GetLerpedNormal(
            DynamicBuffer<PathNode> pathNodes,
            IndexedPathRegistrationData indexedPathRegistrationData)
        {
            PathNode fromPathNode = pathNodes[indexedPathRegistrationData.crossedNodeIndex];
            if (indexedPathRegistrationData.pathRegistrationData.ratioToNextNode == 0f)
            {
                return fromPathNode.normal;
            }
            PathNode toPathNode = pathNodes[indexedPathRegistrationData.crossedNodeIndex + 1];
            return GetLerpedNormal(fromPathNode, toPathNode, indexedPathRegistrationData.pathRegistrationData.ratioToNextNode);
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float3 GetLerpedNormal(PathNode fromPathNode, PathNode toPathNode, float lerpCoef)
        {
            return MathUtils.Slerp(fromPathNode.normal, toPathNode.normal, lerpCoef);
        }

        /// <summary>
        /// Generic over any unmanaged INativeList&lt;PathNode&gt;, with the same ratio-0 shortcut
        /// as the other getters.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float3 GetLerpedUpDirection<T>(
            T pathNodes,
            IndexedPathRegistrationData indexedPathRegistrationData) where T : unmanaged, INativeList<PathNode>
        {
            PathNode fromPathNode = pathNodes[indexedPathRegistrationData.crossedNodeIndex];
            if (indexedPathRegistrationData.pathRegistrationData.ratioToNextNode == 0f)
            {
                return fromPathNode.up;
            }
            PathNode toPathNode = pathNodes[indexedPathRegistrationData.crossedNodeIndex + 1];
            return GetLerpedUpDirection(fromPathNode, toPathNode, indexedPathRegistrationData.pathRegistrationData.ratioToNextNode);
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float3 GetLerpedUpDirection(PathNode fromPathNode, PathNode toPathNode, float lerpCoef)
        {
            return MathUtils.Slerp(fromPathNode.up, toPathNode.up, lerpCoef);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float2 GetLerpedTrackLimit(
            DynamicBuffer<PathNode> pathNodes,
            IndexedPathRegistrationData indexedPathRegistrationData
            )
        {
            PathNode fromPathNode = pathNodes[indexedPathRegistrationData.crossedNodeIndex];
            if (indexedPathRegistrationData.pathRegistrationData.ratioToNextNode == 0f)
            {
                return fromPathNode.trackLimit;
            }
            PathNode toPathNode = pathNodes[indexedPathRegistrationData.crossedNodeIndex + 1];
            return GetLerpedTrackLimit(fromPathNode, toPathNode, indexedPathRegistrationData.pathRegistrationData.ratioToNextNode);
        }
        
        /// <summary>
        /// Component-wise linear blend: (-3, 3) to (-5, 5) at 0.5 gives (-4, 4).
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float2 GetLerpedTrackLimit(
            PathNode fromPathNode,
            PathNode toPathNode,
            float lerpCoef
            )
        {
            return math.lerp(fromPathNode.trackLimit, toPathNode.trackLimit,
                lerpCoef);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float2 GetLerpedRacingLimit(
            DynamicBuffer<PathNode> pathNodes,
            IndexedPathRegistrationData indexedPathRegistrationData)
        {
            PathNode fromPathNode = pathNodes[indexedPathRegistrationData.crossedNodeIndex];
            if (indexedPathRegistrationData.pathRegistrationData.ratioToNextNode == 0f)
            {
                return fromPathNode.racingLimit;
            }
            PathNode toPathNode = pathNodes[indexedPathRegistrationData.crossedNodeIndex + 1];
            return GetLerpedRacingLimit(fromPathNode, toPathNode, indexedPathRegistrationData.pathRegistrationData.ratioToNextNode);
        }
        
        /// <summary>
        /// Linear like the track limit; the ahead-curvature code below clamps with x as the lower
        /// and y as the upper bound.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float2 GetLerpedRacingLimit(
            PathNode fromPathNode,
            PathNode toPathNode,
            float lerpCoef
            )
        {
            return math.lerp(fromPathNode.racingLimit, toPathNode.racingLimit,
                lerpCoef);
        }

        #endregion
       
       
        #region Path Registration Helpers
        
        /// <summary>
        /// Tests whether a registration lies between two registrations, with both bounds inclusive.
        /// Node ids are compared first and ratios only on the same node. With from = node 5 ratio
        /// 0.5 and to = node 8 ratio 0.2, node 5 ratio 0.4 fails and node 8 ratio 0.2 passes.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool DoesPathRegistrationBelongsToPathRegistrationInterval(
            PathRegistrationData pathRegistrationData,
            PathRegistrationData fromRegistration,
            PathRegistrationData toRegistration)
        {
            // An end id below the start id means the interval wraps past the last id; the
            // registration is then tested against only one bound, picked by which part of the id
            // range it sits in.
            if (toRegistration.pathNodeId < fromRegistration.pathNodeId)
            {
                // Ids at or above 32767 are taken to lie on the start side and only need to be at
                // or after from; lower ids only need to be at or before to.
                if (pathRegistrationData.pathNodeId.value >= 32767)
                {
                    return pathRegistrationData.pathNodeId > fromRegistration.pathNodeId ||
                           pathRegistrationData.pathNodeId == fromRegistration.pathNodeId &&
                           pathRegistrationData.ratioToNextNode >= fromRegistration.ratioToNextNode;
                }

                return pathRegistrationData.pathNodeId < toRegistration.pathNodeId ||
                       pathRegistrationData.pathNodeId == toRegistration.pathNodeId &&
                       pathRegistrationData.ratioToNextNode <= toRegistration.ratioToNextNode;
            }

            // Non-wrapping case: the registration must satisfy both bounds.
            return (pathRegistrationData.pathNodeId > fromRegistration.pathNodeId ||
                    pathRegistrationData.pathNodeId == fromRegistration.pathNodeId &&
                    pathRegistrationData.ratioToNextNode >= fromRegistration.ratioToNextNode) &&
                   (pathRegistrationData.pathNodeId < toRegistration.pathNodeId ||
                    pathRegistrationData.pathNodeId == toRegistration.pathNodeId &&
                    pathRegistrationData.ratioToNextNode <= toRegistration.ratioToNextNode);
        }
        
        /// <summary>
        /// Node-only variant: ratios are ignored and both ends are inclusive, so from 3 to 7
        /// accepts nodes 3 through 7.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool DoesPathRegistrationBelongsToNodesInterval(
            PathRegistrationData pathRegistrationData,
            PathNodeId fromNodeId,
            PathNodeId toNodeId)
        {
            // Wrapped interval: accepts ids from fromNodeId up to LAST_ID, or from FIRST_ID up to
            // toNodeId.
            if (toNodeId < fromNodeId)
            {
                return pathRegistrationData.pathNodeId >= fromNodeId && pathRegistrationData.pathNodeId <= PathNodeId.LAST_ID ||
                       pathRegistrationData.pathNodeId >= PathNodeId.FIRST_ID && pathRegistrationData.pathNodeId <= toNodeId;
            }

            return pathRegistrationData.pathNodeId >= fromNodeId && pathRegistrationData.pathNodeId <= toNodeId;
        }
        
        /// <summary>
        /// Strict ordering through PathRegistrationData's comparison, so two equal registrations
        /// give false.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsPathRegistrationLocatedAfter(in PathRegistrationData registrationA,
            in PathRegistrationData registrationB)
        {
            return registrationA > registrationB;
        }
        
        /// <summary>
        /// Resolves the node id to its buffer position and stores it as a byte crossedNodeIndex.
        /// When the id is absent, -1 becomes 255 in an unchecked context, and positions above 255
        /// are truncated.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static IndexedPathRegistrationData ComputeIndexedPathRegistration<T>(
            PathRegistrationData pathRegistrationData,
            T pathNodes) where T : unmanaged, INativeList<PathNode>
        {
            int crossedPathNodeIndex = GetPathNodeIndex(pathRegistrationData.pathNodeId, pathNodes);
            return new IndexedPathRegistrationData(pathRegistrationData.pathNodeId, (byte) crossedPathNodeIndex,
                pathRegistrationData.ratioToNextNode);
        }

        #endregion


        #region Utilities

        /// <summary>
        /// Index of the node with this id in the buffer, or -1 when it is not there.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int GetPathNodeIndex<T>(PathNodeId pathNodeId, T pathNodes) where T : unmanaged, INativeList<PathNode>
        {
            int pathNodesLength = pathNodes.Length;
            // Linear scan returning the first match, so duplicate ids resolve to the lowest index.
            for (int i = 0; i < pathNodesLength; ++i)
            {
                if (pathNodes[i].id == pathNodeId)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Linear scan over the curve buffer returning the first entry whose curve id matches, or
        /// -1 when none does.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int GetPathCurveIndex(
            PathCurveId pathCurveId,
            DynamicBuffer<PathCurveData> pathCurveData
            )
        {
            int nbCurves = pathCurveData.Length;
            for (int i = 0; i < nbCurves; ++i)
            {
                if (pathCurveData[i].curve.curveId != pathCurveId)
                    continue;

                return i;
            }

            return -1;
        }
        
        /// <summary>
        /// Finds the first data point in buffer order whose curveId matches; on failure, index
        /// stays -1 and false is returned.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool TryGetFirstBrakingPointIndex(
            DynamicBuffer<PathDataPointData> brakingPointsData,
            PathCurveId pathCurveId,
            out int index)
        {
            index = -1;
            
            int nbDataPoint = brakingPointsData.Length;
            for (int i = 0; i < nbDataPoint; ++i)
            {
                PathDataPointData pathDataPointData = brakingPointsData[i];
                if (pathDataPointData.dataPoint.curveId != pathCurveId)
                    continue;
                index = i;
                return true;
            }

            return false;
        }
        
        #endregion
        
        
        #region Path Geometry
        
        /// <summary>
        /// Signed offset of referencePosition along the sampled right direction. With the path
        /// point at the origin, right (1, 0, 0) and reference (2, 0, 5), the result is 2. Points to
        /// the left come out negative, and forward or vertical offsets do not count.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float ComputeLateralDeviation(
            float3 referencePosition, 
            DynamicBuffer<PathNode> pathNodes,
            IndexedPathRegistrationData indexedPathRegistrationData)
        {
            float3 lerpedPosition = GetLerpedPosition(pathNodes, indexedPathRegistrationData);
            float3 lerpedRightDirection = GetLerpedRightDirection(pathNodes, indexedPathRegistrationData);
            float3 directionToProjectedPosition = referencePosition - lerpedPosition;
            return math.dot(lerpedRightDirection, directionToProjectedPosition);
        }
        
        /// <summary>
        /// Samples one node ahead, discards the angle and returns true in every case.
        /// </summary>
        [Obsolete("Use ComputeCurvatureFromPathNodes instead.")]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool TryComputeCurvatureFromPathNodes(
            IndexedPathRegistrationData registration,
            DynamicBuffer<PathNode> pathNodes,
            out float curvatureRadius,
            out float signCoef)
        {
            curvatureRadius = ComputeCurvatureFromPathNodes(registration, pathNodes, 1,
                out float _,
                out signCoef);
            return true;
        }
        
        /// <summary>
        /// Uses the crossed node itself and ignores ratioToNextNode. Its position and normal start
        /// the arc, the node nbNodes ahead ends it, and the crossed node's up axis sets the sign.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float ComputeCurvatureFromPathNodes(
            IndexedPathRegistrationData registration,
            DynamicBuffer<PathNode> pathNodes,
            int nbNodes,
            out float curvatureAngle,
            out float signCoef)
        {
            float3 registrationPosition = pathNodes[registration.crossedNodeIndex].position;
            float3 registrationNormal = pathNodes[registration.crossedNodeIndex].normal;

            // Clamped to the last node: crossed index 10, nbNodes 3 and 12 nodes give min(13, 11)
            // = 11.
            int nextPathNodeIndex = math.min(registration.crossedNodeIndex + nbNodes, pathNodes.Length -1);
            
            float3 nextPathNodePosition = pathNodes[nextPathNodeIndex].position;

            float3 axisForSignCoef = pathNodes[registration.crossedNodeIndex].up;

            float curvatureRadius = MathUtils.ComputeCurvatureRadius(
                registrationPosition, registrationNormal,
                nextPathNodePosition, axisForSignCoef, out signCoef, out curvatureAngle);

            return curvatureRadius;
        }

        /// <summary>
        /// Estimates the turn radius of the line followed at the target lateral deviation, centred
        /// ahead of the registration. It moves 15 ahead to a middle sample, then 20 back and 20
        /// forward from that sample. The three samples thus span from 5 behind to 35 ahead of the
        /// registration. The traversals run in order and stop at the first failure.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool TryComputeAheadCurvatureFromPathNodes(in IndexedPathRegistrationData registration,
            DynamicBuffer<PathNode> pathNodes,
            in SteeringTargetData steeringTargetData,
            out float curvatureRadius, out float signCoef)
        {
            float backtrackDistance = 20f;
            float distanceAhead = 15f;
            
            if (PathTraversalRequests.TryTraversePath(registration,
                    distanceAhead, pathNodes,
                    out IndexedPathRegistrationData backRegistration,
                    true)
                && PathTraversalRequests.TryTraversePath(backRegistration,
                    -backtrackDistance, pathNodes,
                    out IndexedPathRegistrationData backBackRegistration,
                    true)
                && PathTraversalRequests.TryTraversePath(backRegistration,
                    backtrackDistance, pathNodes,
                    out IndexedPathRegistrationData frontRegistration,
                    true))
            {
                PathNode backBackPathNode = PathHelpers.GetLerpedPathNode(pathNodes, backBackRegistration);
                PathNode backPathNode = PathHelpers.GetLerpedPathNode(pathNodes, backRegistration);
                PathNode frontPathNode = PathHelpers.GetLerpedPathNode(pathNodes, frontRegistration);

                // The target deviation is clamped into each sample's own racing limits, so a
                // narrow section pulls only its own waypoint inward.
                float clampedBackBackTargetLateralDeviation =
                    math.clamp(steeringTargetData.targetLateralDeviation,
                        backBackPathNode.racingLimit.x,
                        backBackPathNode.racingLimit.y);
                float clampedBackTargetLateralDeviation =
                    math.clamp(steeringTargetData.targetLateralDeviation,
                        backPathNode.racingLimit.x,
                        backPathNode.racingLimit.y);
                float clampedFrontTargetLateralDeviation =
                    math.clamp(steeringTargetData.targetLateralDeviation,
                        frontPathNode.racingLimit.x,
                        frontPathNode.racingLimit.y);

                // Each waypoint is the sampled path point shifted sideways along that sample's
                // right direction.
                float3 backBackWaypointPosition =
                    backBackPathNode.position + backBackPathNode.rightDirection *
                    clampedBackBackTargetLateralDeviation;
                float3 backWaypointPosition =
                    backPathNode.position + backPathNode.rightDirection * clampedBackTargetLateralDeviation;
                float3 frontWaypointPosition =
                    frontPathNode.position + frontPathNode.rightDirection *
                    clampedFrontTargetLateralDeviation;

                // The tangent at the middle waypoint is derived from the two neighbouring
                // waypoints, then normalized before it serves as the arc's start direction.
                float3 tangent = MathUtils.ComputeTangent(backWaypointPosition, 
                    backBackWaypointPosition, frontWaypointPosition);
                tangent = math.normalize(tangent);

                // The middle sample's up axis gives the sign of the turn.
                curvatureRadius = MathUtils.ComputeCurvatureRadius(backWaypointPosition, tangent,
                    frontWaypointPosition, backPathNode.up, out signCoef);
                
                return true;
            }

            // On failure both outputs are float.MaxValue, so a caller that ignores the return
            // value reads an extremely large radius.
            curvatureRadius = float.MaxValue;
            signCoef = float.MaxValue;
            return false;
        }

        #endregion
    }
}

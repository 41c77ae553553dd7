/*
 * Keeps a per-entity snapshot of racing line state in two alternating native hash maps, so the
 * latest update's data and the data from the update before it can both be read on the main thread.
 * Each OnUpdate moves to the next map, waits for the jobs that last used it, clears it and
 * schedules CacheRacingLineDataJob to fill it from every matching entity. Registered clients then
 * chain their own jobs on that map. The combined handle is stored per map, so readers complete it
 * before lookups and the next write to the same map waits for those clients.
 */
using System;
using System.Collections.Generic;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Profiling;
using Unity.Transforms;
using UnityEngine.Scripting;

namespace Drasario.RacingLine.DOTS
{
    [UpdateInGroup(typeof(RacingLineSystemGroup), OrderLast = true)]
    [UpdateAfter(typeof(CheckpointIntersectionsSystem))]
    public partial class RacingLineDataCacheSystem : SystemBase
    {
        /// <summary>
        /// Profiler markers in the Ai category, each named after one of the three read methods
        /// below.
        /// </summary>
        internal static readonly ProfilerMarker _tryGetOldestRacingLineUserDataPerfMarker = new( ProfilerCategory.Ai, "RacingLine.TryGetOldestFrameRacingLineUserData" );
        internal static readonly ProfilerMarker _tryGetRecentRacingLineUserDataPerfMarker = new( ProfilerCategory.Ai, "RacingLine.TryGetMostRecentFrameRacingLineUserData" );
        internal static readonly ProfilerMarker _tryGetRecentRacingLineUserDatasPerfMarker = new( ProfilerCategory.Ai, "RacingLine.TryGetMostRecentFrameRacingLineUserDatas" );
        
        /// <summary>
        /// One map is written by the current update while the other holds the previous update's
        /// data; indices wrap with modulo this count.
        /// </summary>
        private const int BUFFERS_COUNT = 2;
        
        /// <summary>
        /// Maps are allocated in OnUpdate with Allocator.Persistent and disposed in
        /// UpdateBufferSize or OnDestroy; only the array is created in OnCreate.
        /// </summary>
        private NativeParallelHashMap<Entity, RacingLineUserData>[] _racingLineUsersCachedDataBuffers;
        /// <summary>
        /// Holds the handle of the last fill job plus client jobs scheduled on the map at the same
        /// index; completing it makes that map ready to read or reuse.
        /// </summary>
        private JobHandle[] _dataBufferingJobHandles;
        
        /// <summary>
        /// Holds the index of the map written by the latest update. -1 means nothing has been
        /// written yet, and the first write turns it into (-1 + 1) % 2 = 0.
        /// </summary>
        private int _writtenBufferIndex = -1;
        /// <summary>
        /// Counts updates that wrote a map, which tells whether one or two frames of data exist;
        /// updates that find no entities are not counted.
        /// </summary>
        private int _bufferWritingCount;
        
        /// <summary>
        /// Created on first registration with room for eight; duplicates are ignored.
        /// </summary>
        private List<RacingLineDataCacheSystemClient> _clients;
        
        private EntityQuery _dataCacheQuery;

        
        /// <summary>
        /// Reads the map written one update before the latest, which needs at least two writes;
        /// otherwise it returns false with RacingLineUserData.NULL.
        /// </summary>
        public bool TryGetOldestFrameRacingLineUserData( Entity entity, out RacingLineUserData data )
        {
            if( _bufferWritingCount < 2 )
            {
                data = RacingLineUserData.NULL;
                return false;
            }
            
            // With latest index 0 this gives (0 - 1 + 2) % 2 = 1, and with 1 it gives 0; adding
            // BUFFERS_COUNT keeps the dividend non-negative.
            int bufferReadIndex = ( _writtenBufferIndex - 1 + BUFFERS_COUNT) % BUFFERS_COUNT;
            if( bufferReadIndex > -1 )
            {
                // Blocks until that map's fill job and any client jobs chained on it are done, so
                // the lookup doesn't overlap with them.
                _dataBufferingJobHandles[bufferReadIndex].Complete();
            }
            
            var hashMap = _racingLineUsersCachedDataBuffers[bufferReadIndex];

            // Returns false when the entity was not matched by the query during that update.
            return hashMap.TryGetValue( entity, out data );
        }
        
        /// <summary>
        /// Reads the map written by the latest update, which may still be filling; the Complete
        /// below makes this update's fill and client jobs finish on the calling thread.
        /// </summary>
        public bool TryGetMostRecentFrameRacingLineUserData( Entity entity, out RacingLineUserData data )
        {
            if( _bufferWritingCount < 1 )
            {
                data = RacingLineUserData.NULL;
                return false;
            }
            
            if( _writtenBufferIndex > -1 )
            {
                _dataBufferingJobHandles[_writtenBufferIndex].Complete();
            }
            
            var hashMap = _racingLineUsersCachedDataBuffers[_writtenBufferIndex];

            return hashMap.TryGetValue( entity, out data );
        }
        
        /// <summary>
        /// Hands out the latest map itself, not a copy of its entries. It is cleared and refilled
        /// two writing updates later, so callers should not keep it past that. Before any write it
        /// returns false with a default, uncreated map.
        /// </summary>
        public bool TryGetMostRecentFrameRacingLineUserDatas( out NativeParallelHashMap<Entity, RacingLineUserData> racingLineUserDatas )
        {
            if( _bufferWritingCount < 1 )
            {
                racingLineUserDatas = default;
                return false;
            }
            
            if( _writtenBufferIndex > -1 )
            {
                // Because of this completion the caller gets a fully written map and can read it
                // without adding a job dependency.
                _dataBufferingJobHandles[_writtenBufferIndex].Complete();
            }
            
            var hashMap = _racingLineUsersCachedDataBuffers[_writtenBufferIndex];

            racingLineUserDatas = hashMap;
            return true;
        }


        /// <summary>
        /// Every registered client gets OnDataCachingScheduled from each OnUpdate that writes a
        /// map, in registration order.
        /// </summary>
        public void RegisterToSystem( RacingLineDataCacheSystemClient client )
        {
            if( _clients == null )
            {
                _clients = new( 8 );
            }
            
            if( !_clients.Contains( client ) )
            {
                _clients.Add( client );
            }
        }

        /// <summary>
        /// Does nothing when nothing was ever registered or the client is not in the list.
        /// </summary>
        public void UnregisterToSystem( RacingLineDataCacheSystemClient client )
        {
            if( _clients == null )
            {
                return;
            }
            
            _clients.Remove( client );
        }

        /// <summary>
        /// After OnUpdate, Dependency covers the fill job and all client jobs, so other code can
        /// chain its work after them.
        /// </summary>
        public JobHandle GetOutputDependency()
        {
            return Dependency;
        }


        [Preserve]
        protected override void OnCreate()
        {
            base.OnCreate();
            _racingLineUsersCachedDataBuffers = new NativeParallelHashMap<Entity, RacingLineUserData>[BUFFERS_COUNT];
            _dataBufferingJobHandles = new JobHandle[BUFFERS_COUNT];
            // Only entities with all ten components are cached; these match the Execute parameters
            // of CacheRacingLineDataJob.
            _dataCacheQuery = GetEntityQuery(
                ComponentType.ReadOnly<LocalToWorld>(),
                ComponentType.ReadOnly<RacingLineContainer>(),
                ComponentType.ReadOnly<RacingLineRegistration>(),
                ComponentType.ReadOnly<RacingLineTraveledDistance>(),
                ComponentType.ReadOnly<RacingLineNormalizedTraveledDistance>(),
                ComponentType.ReadOnly<RacingLineLap>(),
                ComponentType.ReadOnly<RacingLineWrongWayStatus>(),
                ComponentType.ReadOnly<RacingLineLateralDeviation>(),
                ComponentType.ReadOnly<RacingLineRouteStatus>(),
                ComponentType.ReadOnly<CrossedCheckpoint>()
            );
        }

        [Preserve]
        protected override void OnDestroy()
        {
            // Every handle is completed before any map is disposed, because a running fill or
            // client job may still be using a map.
            if( _dataBufferingJobHandles != null )
            {
                for( int i = 0; i < BUFFERS_COUNT; i++ )
                {
                    _dataBufferingJobHandles[i].Complete();
                }
                
                _dataBufferingJobHandles = null;
            }
            
            if( _racingLineUsersCachedDataBuffers != null )
            {
                for( int i = 0; i < BUFFERS_COUNT; i++ )
                {
                    // A map at an index is never allocated if no update found entities while
                    // writing to it.
                    if( _racingLineUsersCachedDataBuffers[ i ].IsCreated )
                    {
                        _racingLineUsersCachedDataBuffers[ i ].Dispose();
                    }
                }
                
                _racingLineUsersCachedDataBuffers = null;
            }

            if( _clients != null )
            {
                _clients.Clear();
                _clients = null;
            }
            
            base.OnDestroy();
        }
        
        [Preserve]
        protected override void OnUpdate()
        {
            // With no matching entities the update returns before switching maps, so readers keep
            // seeing the last written data and the write count stays the same.
            int entityCount = _dataCacheQuery.CalculateEntityCount();
            if( entityCount == 0 )
            {
                return;
            }
            
            _writtenBufferIndex = (_writtenBufferIndex + 1) % BUFFERS_COUNT;
            if( _writtenBufferIndex > -1 )
            {
                // Waits for the fill and client jobs from two writing updates ago that used this
                // map, because it is about to be cleared.
                _dataBufferingJobHandles[_writtenBufferIndex].Complete();
            }
            
            _bufferWritingCount++;
            
            var hashMap = _racingLineUsersCachedDataBuffers[ _writtenBufferIndex ];
            // Maps only grow. One is reallocated when the entity count exceeds its capacity and
            // reused otherwise; for example, capacity 64 with 40 entities keeps the map.
            if( !hashMap.IsCreated || hashMap.Capacity < entityCount )
            {
                hashMap = UpdateBufferSize( entityCount, _writtenBufferIndex );
            }
            
            // Clear drops the old entries but keeps the capacity, so entities that left the query
            // do not linger.
            hashMap.Clear();
            // Schedule runs the job on a single worker thread, so writes into the map are not
            // concurrent.
            Dependency = new CacheRacingLineDataJob()
            {
                HashMapToFill = hashMap,
            }.Schedule( _dataCacheQuery, Dependency );
            
            if( _clients != null )
            {
                for( int i = 0, count = _clients.Count; i < count; i++ )
                {
                    // Each client receives the map and the handle so far and returns its own
                    // handle. Combining it into Dependency makes later clients, later systems and
                    // the next reuse of this map wait for it.
                    Dependency = JobHandle.CombineDependencies( Dependency, _clients[ i ].OnDataCachingScheduled( hashMap, World, Dependency ) );
                }
            }

            // Stored so that readers and the next write to this map can complete exactly this
            // map's work.
            _dataBufferingJobHandles[_writtenBufferIndex] = Dependency;
        }

        /// <summary>
        /// Disposes the old map and allocates one sized to the current entity count, then stores it
        /// in the array. The map's handle must already be completed, as OnUpdate does just before
        /// calling this.
        /// </summary>
        private NativeParallelHashMap<Entity, RacingLineUserData> UpdateBufferSize( int capacity, int bufferIndex )
        {
            var hashMap = _racingLineUsersCachedDataBuffers[ bufferIndex ];
            if( hashMap.IsCreated )
            {
                hashMap.Dispose();
            }
            
            hashMap = new NativeParallelHashMap<Entity, RacingLineUserData>( capacity, Allocator.Persistent );

            _racingLineUsersCachedDataBuffers[ bufferIndex ] = hashMap;

            return hashMap;
        }


        [BurstCompile]
        private partial struct CacheRacingLineDataJob : IJobEntity
        {
            /// <summary>
            /// Receives one entry per matched entity; the system clears it before scheduling.
            /// </summary>
            public NativeParallelHashMap<Entity, RacingLineUserData> HashMapToFill;
            
            [BurstCompile]
            public void Execute( in Entity entity,
                in LocalToWorld localToWorld,
                in RacingLineContainer racingLineContainer,
                in RacingLineRegistration racingLineRegistration,
                in RacingLineTraveledDistance racingLineTraveledDistance,
                in RacingLineNormalizedTraveledDistance racingLineNormalizedTraveledDistance,
                in RacingLineLap racingLineLap,
                in RacingLineWrongWayStatus racingLineWrongWayStatus,
                in RacingLineLateralDeviation racingLineLateralDeviation,
                in CrossedCheckpoint crossedCheckpoint,
                in RacingLineRouteStatus racingLineRouteStatus )
            {
                RacingLineUserData racingLineUserData;
                
                float3 position = localToWorld.Position;
                
                RacingLine racingLine = racingLineContainer.racingLine;
                
                // Copies component values into one record; the route status is stored whole while
                // the others are taken field by field.
                racingLineUserData = new RacingLineUserData(
                    position: position,
                    racingLineContainerId: racingLine.ContainerId,
                    racingLineRegistrationData: racingLineRegistration.value,
                    crossedDistance: racingLineTraveledDistance.value,
                    normalizedDistance: racingLineNormalizedTraveledDistance.normalizedDistance,
                    rankingNormalizedDistance: racingLineNormalizedTraveledDistance.rankingNormalizedDistance,
                    lapIndex: racingLineLap.CurrentLapIndex,
                    isOnWrongWay: racingLineWrongWayStatus.isOnWrongWay,
                    wasPreviouslyOnWrongWay: racingLineWrongWayStatus.wasPreviouslyOnWrongWay,
                    lateralDeviation: racingLineLateralDeviation.Value,
                    lastCheckpointId: crossedCheckpoint.LastCheckpointId,
                    targetCheckpointId: crossedCheckpoint.TargetCheckpointId,
                    routeStatus: racingLineRouteStatus );

                // TryAdd leaves an existing key untouched, so an entity keeps the first record
                // written for it in this update.
                HashMapToFill.TryAdd( entity, racingLineUserData );
            }
        }
        
        
        /// <summary>
        /// Immutable snapshot of one entity's racing line state, with value equality.
        /// </summary>
        public readonly struct RacingLineUserData
        {
            /// <summary>
            /// Sentinel that failed lookups return: ids are -1 or NULL_ID, and distances are
            /// float.MinValue, which is below any real distance.
            /// </summary>
            public static readonly RacingLineUserData NULL = new RacingLineUserData(
                float3.zero, -1, RacingLineRegistrationData.NULL, float.MinValue, float.MinValue, float.MinValue, -1, false, false, 0, CheckpointId.NULL_ID, CheckpointId.NULL_ID,
                RacingLineRouteStatus.NULL );
            
            public readonly float3 position;
            public readonly int racingLineContainerId;
            public readonly RacingLineRegistrationData racingLineRegistrationData;
            public readonly float crossedDistance;
            public readonly float normalizedDistance;
            public readonly float rankingNormalizedDistance;
            public readonly short lapIndex;
            public readonly bool isOnWrongWay;
            public readonly bool wasPreviouslyOnWrongWay;
            public readonly float lateralDeviation;
            public readonly CheckpointId lastCheckpointId;
            public readonly CheckpointId targetCheckpointId;
            public readonly RacingLineRouteStatus racingLineRouteStatus;

            public RacingLineUserData( float3 position, int racingLineContainerId, RacingLineRegistrationData racingLineRegistrationData, float crossedDistance, float normalizedDistance, float rankingNormalizedDistance,
                short lapIndex, bool isOnWrongWay, bool wasPreviouslyOnWrongWay, float lateralDeviation, CheckpointId lastCheckpointId,
                CheckpointId targetCheckpointId, RacingLineRouteStatus routeStatus
            )
            {
                this.position = position;
                this.racingLineContainerId = racingLineContainerId;
                this.racingLineRegistrationData = racingLineRegistrationData;
                this.crossedDistance = crossedDistance;
                this.normalizedDistance = normalizedDistance;
                this.rankingNormalizedDistance = rankingNormalizedDistance;
                this.lapIndex = lapIndex;
                this.isOnWrongWay = isOnWrongWay;
                this.wasPreviouslyOnWrongWay = wasPreviouslyOnWrongWay;
                this.lateralDeviation = lateralDeviation;
                this.lastCheckpointId = lastCheckpointId;
                this.targetCheckpointId = targetCheckpointId;
                this.racingLineRouteStatus = routeStatus;
            }

            /// <summary>
            /// Compares every field, but route status only through its three route members. Floats
            /// use ==, so NaN in any of them makes a record unequal to itself.
            /// </summary>
            public static bool operator ==( RacingLineUserData data1, RacingLineUserData data2 )
            {
                return
                    math.all( data1.position == data2.position ) &&
                    data1.racingLineContainerId == data2.racingLineContainerId &&
                    data1.racingLineRegistrationData == data2.racingLineRegistrationData &&
                    data1.crossedDistance == data2.crossedDistance &&
                    data1.normalizedDistance == data2.normalizedDistance &&
                    data1.rankingNormalizedDistance == data2.rankingNormalizedDistance &&
                    data1.lapIndex == data2.lapIndex &&
                    data1.isOnWrongWay == data2.isOnWrongWay &&
                    data1.wasPreviouslyOnWrongWay == data2.wasPreviouslyOnWrongWay &&
                    data1.lateralDeviation == data2.lateralDeviation &&
                    data1.lastCheckpointId == data2.lastCheckpointId &&
                    data1.targetCheckpointId == data2.targetCheckpointId &&
                    data1.racingLineRouteStatus.CurrentRouteId == data2.racingLineRouteStatus.CurrentRouteId &&
                    data1.racingLineRouteStatus.PreviousRouteId == data2.racingLineRouteStatus.PreviousRouteId &&
                    data1.racingLineRouteStatus.ForceRouteChange == data2.racingLineRouteStatus.ForceRouteChange;
            }

            public static bool operator !=( RacingLineUserData data1, RacingLineUserData data2 ) => !(data1 == data2);

            public override bool Equals( object obj )
            {
                if( obj is not RacingLineUserData other )
                {
                    return false;
                }

                return this == other;
            }

            /// <summary>
            /// Combines only position, container id, registration, crossed and normalized distance,
            /// lap, both wrong-way flags and lateral deviation. Records that differ only in ranking
            /// distance, checkpoints or route status get the same hash.
            /// </summary>
            public override int GetHashCode()
            {
                unchecked
                {
                    // unchecked lets the multiply-add wrap on overflow instead of throwing in a
                    // checked context.
                    int hashCode = 442673997;
                    hashCode = (hashCode * -1521134295) + position.GetHashCode();
                    hashCode = (hashCode * -1521134295) + racingLineContainerId.GetHashCode();
                    hashCode = (hashCode * -1521134295) + racingLineRegistrationData.GetHashCode();
                    hashCode = (hashCode * -1521134295) + crossedDistance.GetHashCode();
                    hashCode = (hashCode * -1521134295) + normalizedDistance.GetHashCode();
                    hashCode = (hashCode * -1521134295) + lapIndex.GetHashCode();
                    hashCode = (hashCode * -1521134295) + isOnWrongWay.GetHashCode();
                    hashCode = (hashCode * -1521134295) + wasPreviouslyOnWrongWay.GetHashCode();
                    hashCode = (hashCode * -1521134295) + lateralDeviation.GetHashCode();
                    return hashCode;
                }
            }
        }
    }
}

/*
 * Keeps traffic actors in race order along the racing line. FetchTrafficActorsDistanceAndSortJob
 * fills each entry of the shared native array with a lap-adjusted distance read from a racing-line
 * data buffer, then sorts the array farthest first. UpdateRanking completes that job handle, maps
 * each sorted entity back to its actor through the entity map and rebuilds the active list. It
 * raises RankingChanged only when the count or the order differs from the previous update. The
 * world and cache-system handle used by TryGetTrafficRacingLineData are fetched lazily, once the
 * first added actor has traffic dynamics.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Game;
using Drasario.DOTS;
using Drasario.GCU3.Ai.DOTS;
using Drasario.GCU3.Actor;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.RoadGraph;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using UnityEngine;
using Logger = Drasario.Common.Logger;
using IComparer = System.Collections.Generic.IComparer<Drasario.GCU3.RaceMode.Traffic.TrafficRanking.TrafficActorDistanceData>;

namespace Drasario.GCU3.RaceMode.Traffic
{
    using RacingLine = Drasario.RacingLine;
    /// <summary>
    /// Orders traffic actors by distance along the racing line, with the farthest first.
    /// </summary>
    public sealed class TrafficRanking : IDeletable
    {
        /// <summary>
        /// This is the same list instance that UpdateRanking clears and refills, so a caller
        /// holding it sees it change after each update. After Delete the property returns null.
        /// </summary>
        public List<TrafficActor> ActiveTrafficActors => _activeTrafficActors;
        /// <summary>
        /// Returns the native array as it stands after the last sort, so index 0 holds the farthest
        /// actor.
        /// </summary>
        public NativeArray<TrafficActorDistanceData> TrafficActorsDistanceData => _trafficActorsDistanceData;
        
        /// <summary>
        /// The add removes the handler first, so subscribing the same handler twice still calls it
        /// only once.
        /// </summary>
        public event Action RankingChanged
        {
            add
            {
                _rankingChangedEvent -= value;
                _rankingChangedEvent += value;
            }

            remove
            {
                _rankingChangedEvent -= value;
            }
        }
        
        private List<TrafficActor> _activeTrafficActors = new List<TrafficActor>();
        private List<TrafficActor> _trafficActors = new List<TrafficActor>();
        /// <summary>
        /// Every entity in the distance array must have a key here, because the dictionary indexer
        /// throws when a key is missing.
        /// </summary>
        private Dictionary<Entity, TrafficActor> _entityToTrafficActor;
        private SystemHandle _trafficRacingLineDataCacheSystemHandle;
       
        private NativeArray<TrafficActorDistanceData> _trafficActorsDistanceData;
        /// <summary>
        /// This is set to true once by TryInitializeData, and nothing here resets it, not even
        /// Delete.
        /// </summary>
        private bool _wasDataInitialized = false;
        /// <summary>
        /// Complete on a default handle returns at once, so the Complete calls here also work
        /// before any job has been stored.
        /// </summary>
        private JobHandle _trafficActorDistanceFetchingHandle;
        private DescendingTrafficActorDistanceComparer _descendingFloatSortingComparer;
        private WorldUnmanaged _worldUnmanaged;
        
        /// <summary>
        /// This is the backing delegate for RankingChanged. UpdateRanking checks it for null before
        /// invoking it.
        /// </summary>
        private Action _rankingChangedEvent;

        /// <summary>
        /// Pairs an entity with its lap-adjusted distance. Because the struct is readonly, the job
        /// writes a new instance to change an entry.
        /// </summary>
        public readonly struct TrafficActorDistanceData
        {
            public readonly Entity entity;
            public readonly float normalizedDistance;

            public TrafficActorDistanceData(Entity entity, float normalizedDistance)
            {
                this.entity = entity;
                this.normalizedDistance = normalizedDistance;
            }
        }

        public struct DescendingTrafficActorDistanceComparer : IComparer<TrafficActorDistanceData>
        {
            public int Compare(TrafficActorDistanceData lhs, TrafficActorDistanceData rhs)
            {
                // Negated comparison gives descending order: distance 2.3 sorts before 1.7.
                return -lhs.normalizedDistance.CompareTo(rhs.normalizedDistance);
            }
        }
        
        /// <summary>
        /// After Delete, _trafficActors is null, so later UpdateRanking calls return at once.
        /// </summary>
        public void Delete()
        {
            if (_activeTrafficActors != null)
            {
                _activeTrafficActors.Clear();
                _activeTrafficActors = null;
            }

            if (_entityToTrafficActor != null)
            {
                _entityToTrafficActor.Clear();
                _entityToTrafficActor = null;
            }
            
            // The fetching job is completed before the array it writes is disposed below.
            _trafficActorDistanceFetchingHandle.Complete();
            // Only the stored handle is reset; nothing here destroys the system itself.
            _ = _trafficRacingLineDataCacheSystemHandle;
            _trafficRacingLineDataCacheSystemHandle = default;

            // The IsCreated check skips disposal when the array was never allocated.
            if (_trafficActorsDistanceData.IsCreated)
            {
                _trafficActorsDistanceData.Dispose();
            }
            
            if (_trafficActors != null)
            {
                _trafficActors.Clear();
                _trafficActors = null;
            }
        }
        
        public void InitTrafficActor(TrafficActor trafficActor)
        {
            // Data setup uses the first actor added; it is retried on every add until that actor
            // has traffic dynamics.
            _trafficActors.Add(trafficActor);
            TryInitializeData();
        }

        public void RemoveTrafficActor(TrafficActor trafficActor)
        {
            _trafficActors.Remove(trafficActor);
        }
        
        /// <summary>
        /// Linear search over the distance data; returns null when no entry maps to the given
        /// actor.
        /// </summary>
        public TrafficActorDistanceData? GetTrafficActorDistanceDataFromTrafficActor(TrafficActor trafficActor)
        {
            // The returned value is a copy of the struct, and the search is linear in the number
            // of ranked entities.
            var length = _trafficActorsDistanceData.Length;
            for (int i = 0; i < length; i++)
            {
                var data = _trafficActorsDistanceData[i];
                if (_entityToTrafficActor[data.entity] == trafficActor)
                {
                    return data;
                }
            }
            
            return null;
        }
        
        public void UpdateRanking()
        {
            // While the game is paused, the ranking and the pending job are left untouched.
            if (_trafficActors == null || Drasario.Core.Game.IGameManager.Instance.IsPaused())
            {
                return;
            }

            bool hasPositionChanged = false;
            // Completes the pending job so the distance data is not read while the job may still
            // write it.
            _trafficActorDistanceFetchingHandle.Complete();
            
            var count = _trafficActorsDistanceData.Length;
            
            // A change is detected on a count mismatch or on the first index whose actor differs.
            // For example, if the previous list was [A, B] and the new order is [B, A], index 0
            // already differs and the event fires.
            hasPositionChanged = _activeTrafficActors.Count != count;
            for (int i = 0; i < count && !hasPositionChanged; ++i)
            {
                hasPositionChanged = _activeTrafficActors[i] != _entityToTrafficActor[_trafficActorsDistanceData[i].entity];
            }
            
            _activeTrafficActors.Clear();
            for (int i = 0; i < count; ++i)
            {
                var result = _entityToTrafficActor[_trafficActorsDistanceData[i].entity];
                // A null actor is skipped and logged, which leaves the list shorter than the
                // array. The next update then sees a count mismatch.
                if (result != null)
                {
                    _activeTrafficActors.Add(result);
                }
                else
                {
                    Logger.LogError(typeof(TrafficRanking).Name, "racer does not have actor");
                }
            }
            
            if (hasPositionChanged && _rankingChangedEvent != null)
            {
                _rankingChangedEvent();
            }
        }
        
        /// <summary>
        /// Relies on the world and handle set by TryInitializeData. Until that has succeeded, both
        /// still hold default values.
        /// </summary>
        public bool TryGetTrafficRacingLineData(Entity trafficDynamicEntity, out TrafficRacingLineUserData data)
        {
            ref TrafficRacingLineCacheSystem system = ref _worldUnmanaged.GetUnsafeSystemRef<TrafficRacingLineCacheSystem>(_trafficRacingLineDataCacheSystemHandle);
            return system.TryReadTrafficRacingLineDataCache(trafficDynamicEntity, out data);
        }
        
        [BurstCompile]
        public struct FetchTrafficActorsDistanceAndSortJob : IJob
        {
            /// <summary>
            /// This buffer is only read, which lets the job run while other jobs also read the same
            /// map.
            /// </summary>
            [ReadOnly] public NativeParallelHashMap<Entity, RacingLine.DOTS.RacingLineDataCacheSystem.RacingLineUserData> dataBuffer;
            public NativeArray<TrafficActorDistanceData> trafficActorsDistanceData;
            public DescendingTrafficActorDistanceComparer comparer;

            public void Execute()
            {
                var length = trafficActorsDistanceData.Length;
                Entity entity;
                
                for (int i = 0; i < length; i++)
                {
                    entity = trafficActorsDistanceData[i].entity;
                    // An entity missing from the buffer keeps its previous distance but still
                    // takes part in the sort below.
                    if (dataBuffer.TryGetValue(entity, out var racingLineUserData))
                    {
                        // Adding the lap index makes laps count first: lap 2 at 0.1 gives 2.1,
                        // ahead of lap 1 at 0.9, which gives 1.9.
                        trafficActorsDistanceData[i] = new TrafficActorDistanceData(entity, racingLineUserData.rankingNormalizedDistance + racingLineUserData.lapIndex);
                    }
                }
                
                // The sort happens in place on the shared array, which is why readers complete the
                // handle first.
                trafficActorsDistanceData.Sort(comparer);
            }
        }
        
        /// <summary>
        /// Fetches the main world and the cache system handle once; stays false until the first
        /// actor's traffic dynamics exist.
        /// </summary>
        private bool TryInitializeData()
        {
            if (!_wasDataInitialized)
            {
                // Only the first actor is checked; InitTrafficActor adds an actor before calling
                // this, so index 0 exists.
                if (_trafficActors[0].TrafficDynamicsModule?.TrafficDynamics != null)
                {
                    _worldUnmanaged = CommonDOTSManager.Instance.GetMainWorld().Unmanaged;
                    _trafficRacingLineDataCacheSystemHandle = _worldUnmanaged.GetExistingUnmanagedSystem<TrafficRacingLineCacheSystem>();
                    _wasDataInitialized = true;
                }
            }

            return _wasDataInitialized;
        }
    }
}

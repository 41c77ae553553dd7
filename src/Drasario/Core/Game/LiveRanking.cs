/*
 * Ranks racers by their progress along the racing line, using data from a job-based cache system.
 * The first time a racer with dynamics is added, this object registers as a client of the
 * RacingLineDataCacheSystem in that racer's dynamics world. On each caching pass the system calls
 * OnDataCachingScheduled, which rebuilds the entity-to-racer map and the persistent distance array
 * when needed. It then schedules a Burst job that copies each racer's lap-plus-fraction progress
 * and sorts the array, furthest first. UpdateRanking completes that job, walks the sorted array to
 * assign ranks, and raises RankingChanged when any rank moved.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Racing.Racer;
using Drasario.RacingLine.DOTS;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using UnityEngine;
using Drasario.Racing.Actor.VehicleActor;

namespace Drasario.Core.Game
{
    public class LiveRanking: IDeletable, RacingLineDataCacheSystemClient
    {
        private const float ABSURD_DATA_DETECTION_THRESHOLD = 0.90f;

        /// <summary>
        /// One racer's progress as copied from the cache; normalizedDistance holds lap index plus
        /// lap fraction and is the only sort key.
        /// </summary>
        public readonly struct RacerDistanceData
        {
            public readonly Entity entity;
            public readonly float normalizedDistance;
            public readonly float crossedDistance;
            public readonly RacingLineGateLinkId linkId;
            public readonly float longitudinalRegistration;

            public RacerDistanceData(Entity entity, float normalizedDistance, float crossedDistance, RacingLineGateLinkId linkId, float longitudinalRegistration)
            {
                this.entity = entity;
                this.normalizedDistance = normalizedDistance;
                this.crossedDistance = crossedDistance;
                this.linkId = linkId;
                this.longitudinalRegistration = longitudinalRegistration;
            }
        }

        private IRacer _player;
        /// <summary>
        /// Racers that are valid and not finished, in sorted progress order; cleared and refilled
        /// by every UpdateRanking call.
        /// </summary>
        private List<IRacer> _activeRacers = new List<IRacer>();
        /// <summary>
        /// Every racer added through InitRacer, in insertion order; its Count decides the size of
        /// the distance array on the next caching pass.
        /// </summary>
        private List<IRacer> _racers = new List<IRacer>();
        private int _playerRank;
        /// <summary>
        /// Player's position inside _activeRacers. This can differ from _playerRank because
        /// finished racers take rank slots but are not in that list.
        /// </summary>
        private int _playerActiveIndex;

        /// <summary>
        /// Maps each racing-line analysis entity to its racer; null until the first caching pass,
        /// and reset whenever the distance array is reallocated.
        /// </summary>
        private Dictionary<Entity, IRacer> _entityToRacer;
        private RacingLineDataCacheSystem _racingLineDataCacheSystem;
        /// <summary>
        /// Persistent native array written and sorted by the fetch job; main-thread code reads it
        /// after completing _racersDistanceFetchingHandle.
        /// </summary>
        private NativeArray<RacerDistanceData> _racersRacerDistanceData;

        /// <summary>
        /// Set once registration with the cache system succeeds, so later InitRacer calls do not
        /// register again.
        /// </summary>
        private bool _wasDataInitialized;

        public int PlayerRank => _playerRank;
        public int PlayerActiveIndex => _playerActiveIndex;
        public List<IRacer> ActiveRacers => _activeRacers;
        public NativeArray<RacerDistanceData> RacersRacerDistanceData => _racersRacerDistanceData;

        /// <summary>
        /// Handle of the last scheduled fetch-and-sort job; it is completed before any main-thread
        /// read, reallocation or disposal of the distance array.
        /// </summary>
        private JobHandle _racersDistanceFetchingHandle;

        private DescendingRacerDistanceComparer _descendingFloatSortingComparer;

        private Action _rankingChangedEvent;

        /// <summary>
        /// Adding first removes the same delegate, so a handler subscribed twice is still invoked
        /// only once per change.
        /// </summary>
        public event Action RankingChanged
        {
            add
            {
                _rankingChangedEvent -= value;
                _rankingChangedEvent += value;
            }
            remove => _rankingChangedEvent -= value;
        }

        /// <summary>
        /// Records the racer, marks it as the player when it is the hero, writes the same value
        /// into both of its ranking fields, then attempts cache-system registration.
        /// </summary>
        public void InitRacer(IRacer racer)
        {
            _racers.Add(racer);

            if (racer.Data.RacerCreationData.IsHero)
            {
                _player = racer;
                _playerRank = 0;
                _playerActiveIndex = 0;
            }
            int tmpIndex = _racers.Count + 1;
            racer.VehicleActor.RaceModule.InitialRaceRanking = tmpIndex;
            racer.VehicleActor.RaceModule.RaceRanking = tmpIndex;

            // Registration needs dynamics on the first racer in _racers; while they are missing,
            // each later InitRacer call checks that racer again.
            TryInitializeData();
        }

        /// <summary>
        /// The distance array is resized to the new count on the next caching pass. The entity map
        /// is rebuilt along with it.
        /// </summary>
        public void RemoveRacer(IRacer racer)
        {
            _racers.Remove(racer);
        }

        /// <summary>
        /// After this runs, _racers is null, which makes both UpdateRanking and
        /// OnDataCachingScheduled return early.
        /// </summary>
        public void Delete()
        {
            if (_activeRacers != null)
            {
                _activeRacers.Clear();
                _activeRacers = null;
            }

            if (_entityToRacer != null)
            {
                _entityToRacer.Clear();
                _entityToRacer = null;
            }

            // The job still writes into _racersRacerDistanceData, so it must finish before the
            // array is disposed below.
            _racersDistanceFetchingHandle.Complete();

            if (_racingLineDataCacheSystem != null)
            {
                _racingLineDataCacheSystem.UnregisterToSystem(this);
                _racingLineDataCacheSystem = null;
            }

            if (_racersRacerDistanceData.IsCreated)
            {
                _racersRacerDistanceData.Dispose();
            }

            if (_racers != null)
            {
                _racers.Clear();
                _racers = null;
            }

            _player = null;
        }

        public bool IsPlayerWinning()
        {
            return _playerRank == 1;
        }

        /// <summary>
        /// The dictionary indexer throws for an unknown entity, and the map exists only after the
        /// first caching pass.
        /// </summary>
        public IRacer GetRacerFormRacerDistanceData(RacerDistanceData racerDistance)
        {
            return _entityToRacer[racerDistance.entity];
        }

        /// <summary>
        /// Linear scan over the sorted array, comparing through the entity map; returns null when
        /// no entry maps to the racer.
        /// </summary>
        public RacerDistanceData? GetRacerDistanceDataFromRacer(IRacer racer)
        {
            var racersRacerDistanceDataLength = _racersRacerDistanceData.Length;
            for (int racerIndex = 0; racerIndex < racersRacerDistanceDataLength; racerIndex++)
            {
                var racerDistanceData = _racersRacerDistanceData[racerIndex];
                if (_entityToRacer[racerDistanceData.entity] == racer)
                {
                    return racerDistanceData;
                }
            }

            return null;
        }

        public void UpdateRanking()
        {
            // Skipped while the game is paused or after Delete has nulled _racers.
            if (_racers == null || BaseSceneSingleton<IGameManager, SingletonNotAutoCreatable>.Instance.IsPaused())
            {
                return;
            }
            var rankingChanged = false;

            // The job sorts the array in place, so it has to finish before the loop below reads
            // entries in rank order.
            _racersDistanceFetchingHandle.Complete();
            int racersLength = _racersRacerDistanceData.Length;

            _activeRacers.Clear();
            // Counts racers that take a rank slot ahead of the current one, meaning finished
            // racers and valid active racers. Deactivated unfinished racers take no slot and get
            // no new rank.
            int nbFinishedRacer = 0;

            for (int i = 0; i < racersLength; i++)
            {
                var racer = _entityToRacer[_racersRacerDistanceData[i].entity];
                var vehicleActor = racer.VehicleActor;
                // Casting to UnityEngine.Object uses Unity's overloaded null check, which also
                // treats a destroyed actor as null.
                if((UnityEngine.Object)vehicleActor != null)
                {
                    var vehicleActorIsValid = !vehicleActor.ForceInactive && !vehicleActor.IsDeactivated();
                    //only compute ranking if vehiclActor not finished
                    if (vehicleActorIsValid && !vehicleActor.RaceModule.IsRaceFinished)
                    {
                        _activeRacers.Add(racer);
                        // Example with sorted order [A finished, B active, C deactivated, D
                        // active]: A takes slot 1, B gets rank 2, C takes no slot, and D gets rank
                        // 3.
                        int nextRanking = nbFinishedRacer + 1;
                        int previousRaceRanking = vehicleActor.RaceModule.RaceRanking;
                        vehicleActor.RaceModule.RaceRanking = nextRanking;

                        if (previousRaceRanking != nextRanking)
                        {
                            rankingChanged = true;
                        }
                        // _playerRank and _playerActiveIndex keep their last values once the
                        // player finishes or becomes inactive.
                        if (racer == _player)
                        {
                            _playerRank = nextRanking;
                            _playerActiveIndex = _activeRacers.Count - 1;
                        }
                    }

                    //increment nb racer finished
                    if (vehicleActorIsValid || vehicleActor.RaceModule.IsRaceFinished)
                    {
                        nbFinishedRacer++;
                    }
                }
                else
                {
                    Drasario.Common.Logger.LogError(GetType().Name, "racer does not have actor");
                }
            }

            // Fires at most once per call, after every rank has been written, and only when at
            // least one active racer's rank moved.
            if (rankingChanged && _rankingChangedEvent != null)
            {
                _rankingChangedEvent();
            }
        }

        /// <summary>
        /// Called by the cache system on each caching pass with the next cached data and the handle
        /// to depend on. The job handle is returned so the caller can chain on it.
        /// </summary>
        public JobHandle OnDataCachingScheduled(NativeParallelHashMap<Entity, RacingLineDataCacheSystem.RacingLineUserData> nextCachedData, World world, JobHandle handle)
        {
            // Finishes the previous fetch before touching the array. Resetting the handle means a
            // paused early return leaves nothing pending for UpdateRanking to complete.
            _racersDistanceFetchingHandle.Complete();
            _racersDistanceFetchingHandle = default;

            if (_racers == null || BaseSceneSingleton<IGameManager, SingletonNotAutoCreatable>.Instance.IsPaused())
            {
                // While paused, no job is scheduled and the incoming handle passes through
                // unchanged, so the array keeps its last sorted order.
                return handle;
            }

            // Create entity to avatar racer distance or create racers distances
            var racersLength = _racers.Count;
            var racerDistanceFetchingNeeded = false;
            // A changed racer count, as after InitRacer or RemoveRacer, reallocates the array and
            // forces the map to be rebuilt, so the two stay consistent with _racers.
            if (!_racersRacerDistanceData.IsCreated || _racersRacerDistanceData.Length != racersLength)
            {
                if (_racersRacerDistanceData.IsCreated)
                {
                    _racersRacerDistanceData.Dispose();
                }
                _entityToRacer = null;
                _racersRacerDistanceData = new NativeArray<RacerDistanceData>(racersLength, Allocator.Persistent);
                racerDistanceFetchingNeeded = true;
            }

            if (_entityToRacer == null)
            {
                _entityToRacer = new Dictionary<Entity, IRacer>(racersLength);
                racerDistanceFetchingNeeded = true;
            }

            if (racerDistanceFetchingNeeded)
            {
                for (int racerIndex = 0; racerIndex < racersLength; racerIndex++)
                {
                    var racer = _racers[racerIndex];
                    Entity racerIdEntity = Drasario.Vehicle.Dynamics.GetRacingLineAnalysisEntity(racer.VehicleActor.DynamicsModule.Dynamics);

                    // Dictionary.Add throws if two racers resolve to the same analysis entity.
                    _entityToRacer.Add(racerIdEntity, racer);
                    // Placeholder entries use float.MinValue distance, so in the descending sort a
                    // racer with no cached data yet falls to the end.
                    _racersRacerDistanceData[racerIndex] = new RacerDistanceData(racerIdEntity, float.MinValue, float.MinValue, RacingLineGateLinkId.NULL, float.MaxValue);
                }
            }

            // Racers distance fetching Job
            var fetchDistanceJob = new FetchRacersDistanceAndSortJob
            {
                dataBuffer = nextCachedData,
                racersDistanceData = _racersRacerDistanceData,
                comparer = _descendingFloatSortingComparer,
            };
            // Depending on the incoming handle makes the job run only after the work the cache
            // system chained before it.
            _racersDistanceFetchingHandle = fetchDistanceJob.Schedule(handle);
            return _racersDistanceFetchingHandle;
        }

        private bool TryInitializeData()
        {
            if (!_wasDataInitialized)
            {
                // Only the first racer is consulted; the world of its dynamics decides which cache
                // system this object registers with.
                var dynamics = _racers[0].VehicleActor?.DynamicsModule?.Dynamics;
                if (dynamics != null)
                {
                    var dynamicsWorld = Drasario.Vehicle.Dynamics.GetDynamicsWorld(dynamics);
                    _racingLineDataCacheSystem = dynamicsWorld.GetExistingSystemManaged<RacingLineDataCacheSystem>();
                    _racingLineDataCacheSystem.RegisterToSystem(this);
                    _wasDataInitialized = true;
                }
            }
            return _wasDataInitialized;
        }

        #region Calculus jobs
        public struct DescendingRacerDistanceComparer : IComparer<RacerDistanceData>
        {
            public int Compare(RacerDistanceData lhs, RacerDistanceData rhs)
            {
                // Negating CompareTo puts larger progress first; for example, 2.3 sorts before
                // 1.9.
                return -lhs.normalizedDistance.CompareTo(rhs.normalizedDistance);
            }
        }

        [BurstCompile]
        public struct FetchRacersDistanceAndSortJob : IJob
        {
            [ReadOnly]
            public NativeParallelHashMap<Entity, RacingLineDataCacheSystem.RacingLineUserData> dataBuffer;
            public NativeArray<RacerDistanceData> racersDistanceData;
            public DescendingRacerDistanceComparer comparer;

            /// <summary>
            /// Entities absent from the cache keep their previous entry, so a racer with no data
            /// this pass retains its last distance and position in the sort.
            /// </summary>
            public void Execute()
            {
                var racersLength = racersDistanceData.Length;
                for (int racerIndex = 0; racerIndex < racersLength; racerIndex++)
                {
                    var racerEntity = racersDistanceData[racerIndex].entity;
                    if (dataBuffer.TryGetValue(racerEntity, out var resultData))
                    {
                        // Adding lapIndex makes progress comparable across laps: lap 2 at 0.3
                        // gives 2.3, which ranks ahead of lap 1 at 0.9 giving 1.9.
                        racersDistanceData[racerIndex] = new RacerDistanceData(
                            racerEntity,
                            resultData.rankingNormalizedDistance + resultData.lapIndex,
                            resultData.crossedDistance,
                            resultData.racingLineRegistrationData.linkId,
                            resultData.racingLineRegistrationData.longitudinalRegistration
                            );
                    }
                }

                racersDistanceData.Sort(comparer);
            }
        }

        #endregion
    }
}

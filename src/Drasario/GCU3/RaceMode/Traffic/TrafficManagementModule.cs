/*
 * Spawns and recycles highway traffic cars around the racers. The road is split into lanes, each
 * run by a TrafficLaneManagement, and the lanes draw cars at random from a shared pool. Before the
 * start, vehicle creation is queued asynchronously, and TryAddTrafficActor deactivates each
 * incoming car and pools it. Once the AI manager finishes initializing, OnRaceInitialized reads
 * the rankings and racers, builds the racing line, numbers the lanes left, main, then right, and
 * creates the lane managers. Each unpaused frame after that, Update refreshes the back and front
 * racer positions, turns them into spawn limits on the main route, pushes those limits to the
 * lanes and lets the lanes spawn. It then checks whether the racers are too far apart for long
 * enough, and if so sets the winners where the mode needs it and asks the race to end.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Drasario.Common;
using Drasario.Core;
using Drasario.DOTS;
using Drasario.Ai;
using Drasario.Ai.DOTS;
using Drasario.GCU3.Race;
using Drasario.Racing.Game;
using Drasario.RacingLine.DOTS;
using Drasario.Core.Game;
using Drasario.GCU3.Game;
using Drasario.Racing.Racer;
using Drasario.Vehicle.DOTS;
using Drasario.GCU3.RacingLine;
using Drasario.GCU3.Traffic;
using Drasario.GCU3.Catalogs;
using Drasario.Racing.Actor.VehicleActor;
using Unity.Entities;
using Drasario.GCU3.Actor;

namespace Drasario.GCU3.RaceMode.Traffic
{
    using Racing = Drasario.Racing;
    using RacingLine = Drasario.RacingLine;
    public sealed class TrafficManagementModule : IGameModeModule
    {
        public override bool HasUpdate => true;

        /// <summary>
        /// Every traffic car added through TryAddTrafficActor, whether it is spawned or waiting in
        /// the pool; AddTrafficActor never adds to this list.
        /// </summary>
        public List<TrafficActor> TrafficActors => _trafficActors;

        public TrafficSettings TrafficSettings => _trafficSettings;

        /// <summary>
        /// Set in InitializeFields from the racers management module, so it is null until the AI
        /// initialization callback has run and again after Delete.
        /// </summary>
        public List<IRacer> Racers => _racers;

        /// <summary>
        /// When the allowed distance between the last and first racers is reached.
        /// </summary>
        public event Action OnMaxDistanceBetweenRacersReached
        {
            // Removing before adding keeps a handler from being stored twice, so subscribing the
            // same delegate repeatedly still gets it invoked once per raise.
            add
            {
                _onMaxDistanceBetweenRacersReached -= value;
                _onMaxDistanceBetweenRacersReached += value;
            }
            remove => _onMaxDistanceBetweenRacersReached -= value;
        }

        /// <summary>
        /// When the last racer has been able to bridge the gap between the first racer <para />
        /// and is no longer behind the max distance.
        /// </summary>
        public event Action OnMaxDistanceBetweenRacersCanceled
        {
            // Same remove-then-add guard as the reached event.
            add
            {
                _onMaxDistanceBetweenRacersCanceled -= value;
                _onMaxDistanceBetweenRacersCanceled += value;
            }
            remove => _onMaxDistanceBetweenRacersCanceled -= value;
        }

        private Action _onMaxDistanceBetweenRacersReached;
        private Action _onMaxDistanceBetweenRacersCanceled;

        /// <summary>
        /// One manager per lane, added in left, main, right order at creation but reshuffled every
        /// frame by UpdateLaneManagers, so nothing may rely on the list's order after the first
        /// update.
        /// </summary>
        private List<TrafficLaneManagement> _laneManagers = new List<TrafficLaneManagement>();

        private TrafficSettings _trafficSettings;
        private TrafficActor _trafficActorPrefab;

        private LiveRanking _liveRanking;

        private TrafficRanking _trafficRanking;

        private List<IRacer> _racers;

        // Simplifies playerRegistrationData by Adding Projections on main
        private RacingLineRegistrationData _currentMinRegistrationOnMain = RacingLineRegistrationData.NULL;
        private RacingLineRegistrationData _currentMaxRegistrationOnMain = RacingLineRegistrationData.NULL;

        private bool _isInitialized = false;

        /// <summary>
        /// Normalized racing-line distances of the back and front racers at the previous limit
        /// update; UpdateLaneManagerSpawnLimits subtracts them from the current values to get each
        /// racer's direction of movement.
        /// </summary>
        private float _lastBackPlayerNormalizedDistance = 0f;
        private float _lastFrontPlayerNormalizedDistance = 0f;

        // We don't update the spawn limit when we restart :
        // simulating the players to the initial racing line positions will cause a difference in their registration data,
        // and thus, a requested limit difference from the previous frame.
        private bool _isRaceRestarting = false;

        private UniqueId _bodyPaintZoneUniqueId = UniqueId.Invalid;

        /// <summary>
        /// Against AI both hold the hero; otherwise back holds the last-position racer and front
        /// the first-position racer. Both are rebuilt every frame by UpdatePlayerRegistrations.
        /// </summary>
        private RacerRegistrationData _currentBackPlayerRegistrationData;
        private RacerRegistrationData _currentFrontPlayerRegistrationData;

        /// <summary>
        /// _trafficActors keeps every car ever added, while _availableActorsPool holds only cars
        /// not currently handed to a lane; TryPickTrafficActorToSpawn takes cars out of the pool
        /// and AddTrafficActor puts them back.
        /// </summary>
        private List<TrafficActor> _trafficActors = new List<TrafficActor>();
        private List<TrafficActor> _availableActorsPool = new List<TrafficActor>();

        private IGCU3RaceMode _racemode;
        /// <summary>
        /// Seconds the max-distance condition has held; it only grows while _isTimerStarted is true
        /// and returns to 0 when the gap closes or the race end is triggered.
        /// </summary>
        private float _timerBeforeEndOnMaxDistance;
        private bool _checkForDistanceBetweenPlayers = true;
        private bool _isTimerStarted;

        private RacingLine.DOTS.RacingLine _racingLine;
        private RacingLineRouteId _mainRouteId;

        /// <summary>
        /// Spawn limits computed once from the first racer at initialization;
        /// ReInitializeLaneManagers reuses them on restart instead of recomputing them from current
        /// positions.
        /// </summary>
        private RacingLineRegistrationData _minInitialRegistrationData;
        private RacingLineRegistrationData _maxInitialRegistrationData;

        private bool _isPaused = false;


        /// <summary>
        /// Restart and start events are hooked only when the game mode is an IGCU3RaceMode;
        /// otherwise _racemode stays null, restarts are not handled, and
        /// UpdateDistanceBetweenPlayers returns early every frame.
        /// </summary>
        public TrafficManagementModule(IGameMode gameMode, TrafficSettings trafficSettings, TrafficActor trafficActorPrefab, UniqueId bodyPaintZoneUniqueId)
          : base(gameMode)
        {
            if (gameMode != null)
            {
                var gcu3RaceMode = gameMode as IGCU3RaceMode;
                if (gcu3RaceMode != null)
                {
                    _racemode = gcu3RaceMode;
                    _racemode.RestartRace += OnRestartRace;
                    _racemode.RaceStarted += OnRaceStarted;
                }
            }

            _trafficSettings = trafficSettings;
            _trafficActorPrefab = trafficActorPrefab;
            _bodyPaintZoneUniqueId = bodyPaintZoneUniqueId;
        }

        public override void Delete()
        {
            _trafficSettings = null;
            _trafficActorPrefab = null;
            _liveRanking = null;
            _trafficRanking = null;
            _racers?.Clear();
            _racers = null;
            _laneManagers?.Clear();
            _laneManagers = null;
            // Dispose only drops each struct's racer reference; these are fields, so the call acts
            // on the stored values.
            _currentBackPlayerRegistrationData.Dispose();
            _currentFrontPlayerRegistrationData.Dispose();
            _racemode = null;
            _trafficActors?.Clear();
            _trafficActors = null;
            _availableActorsPool?.Clear();
            _availableActorsPool = null;
            base.Delete();
        }

        public override void OnGameModePreStart(ref QueuedAsyncOperations gameModeRequiredOperations)
        {
            base.OnGameModePreStart(ref gameModeRequiredOperations);
            // Queues creation of the traffic vehicles into the game mode's required operations
            // during pre-start.
            CreateTrafficActors(gameModeRequiredOperations);
        }

        public override void OnGameModeStart()
        {
            base.OnGameModeStart();
            // Lane setup is deferred to OnRaceInitialized, which unsubscribes itself on its first
            // call; until it runs, _isInitialized stays false and Update does nothing beyond the
            // base call.
            IAiManager.Instance.InitializationCompleted += OnRaceInitialized;

            GCU3RaceModeHelpers.AddRacingLineVisibilityPreventer(this);
        }

        public override void OnGameModeStop()
        {
            // Every lane clears its traffic before the race mode events are unhooked.
            ClearTraffic();

            if (_racemode != null)
            {
                _racemode.RestartRace -= OnRestartRace;
                _racemode.RaceStarted -= OnRaceStarted;
            }

            GCU3RaceModeHelpers.RemoveRacingLineVisibilityPreventer(this);

            base.OnGameModeStop();
        }

        public override void Update(float deltaTime)
        {
            base.Update(deltaTime);

            // While paused nothing advances, including the max-distance timer, which only grows
            // inside UpdateDistanceBetweenPlayers.
            if (_isPaused)
            {
                return;
            }

            if (_isInitialized)
            {
                // The order matters: main limits read the registrations refreshed just before,
                // lane limits read those main limits, lanes then spawn within them, and the
                // distance check uses the same fresh registrations.
                UpdatePlayerRegistrations();
                UpdateMainSpawnLimits();
                UpdateLaneManagerSpawnLimits();
                UpdateLaneManagers();
                UpdateDistanceBetweenPlayers();
            }
        }

        public override void OnGameModePaused()
        {
            base.OnGameModePaused();

            _isPaused = true;
        }

        public override void OnGameModeResumed()
        {
            _isPaused = false;
            base.OnGameModeResumed();
        }

        public void AddTrafficActor(TrafficActor trafficActor)
        {
            // A car already in the pool is ignored, so it cannot sit there twice and be handed to
            // two lanes; unlike TryAddTrafficActor, this leaves _trafficActors unchanged.
            if (_availableActorsPool.Contains(trafficActor))
            {
                return;
            }

            _availableActorsPool.Add(trafficActor);
        }

        /// <summary>
        /// Clears the caller's list, then adds the lane index of every lane manager that accepts
        /// this route and registration as a valid spawn limit, sorted ascending; an empty result
        /// means no lane matched.
        /// </summary>
        public void ComputeLaneIndexesFromRouteId(ref List<int> laneIndexes, RacingLineRouteId routeId, RacingLineRegistrationData registrationData)
        {
            laneIndexes.Clear();

            foreach (var laneManager in _laneManagers)
            {
                if (laneManager.IsSpawnLimitValidForLaneManager(routeId, registrationData, out var laneIndex))
                {
                    laneIndexes.Add(laneIndex);
                }
            }

            laneIndexes.Sort();
        }

        /// <summary>
        /// Splits the non-main routes into left and right sides, builds per-lane spawn segments for
        /// each side, and works out how many lanes the main route has at the start; returns false
        /// only when no race mode setup is found.
        /// </summary>
        bool TryGetSegmentsForLaneManagers(out int mainRouteInitialLaneCount,
            out Dictionary<int, List<SpawnNormalizedDistanceSegment>> leftSegmentsPerLaneIndex, out Dictionary<int, List<RacingLineRouteId>> leftRoutesPerLaneIndex,
            out Dictionary<int, List<SpawnNormalizedDistanceSegment>> rightSegmentsPerLaneIndex, out Dictionary<int, List<RacingLineRouteId>> rightRoutesPerLaneIndex)
        {
            // Outputs are assigned before any early return, so the failure path still hands back a
            // lane count of 1 and empty dictionaries.
            mainRouteInitialLaneCount = 1;
            leftSegmentsPerLaneIndex = new Dictionary<int, List<SpawnNormalizedDistanceSegment>>();
            rightSegmentsPerLaneIndex = new Dictionary<int, List<SpawnNormalizedDistanceSegment>>();
            leftRoutesPerLaneIndex = new Dictionary<int, List<RacingLineRouteId>>();
            rightRoutesPerLaneIndex = new Dictionary<int, List<RacingLineRouteId>>();

            if (!GCU3RaceModeHelpers.TryGetCurrentRaceModeSetup(out var raceModeSetup))
            {
                IDrasarioLogger.LogError<GCU3Tags.RaceModes.Highway>("No RaceModeSetup found. Could not setup up traffic.");
                return false;
            }

            var leftRouteIds = new List<RacingLineRouteId>();
            var rightRouteIds = new List<RacingLineRouteId>();
            int routesCount = _racingLine.RoutesCount;
            for (int index = 0; index < routesCount; index++)
            {
                RacingLineRouteId routeId = _racingLine.GetRouteIdFromIndex(index);
                // The main route is treated separately as the centre lanes, so only side routes
                // are classified; a route that is neither left nor right is dropped.
                if (routeId == _mainRouteId)
                    continue;
                
                if (TrafficCarModuleHelpers.IsRouteOnLeft(_racingLine, routeId))
                        leftRouteIds.Add(routeId);
                    else if (TrafficCarModuleHelpers.IsRouteOnRight(_racingLine, routeId))
                        rightRouteIds.Add(routeId);
            }

            List<int> indexesLeft = new List<int>();
            if (leftRouteIds.Count > 0)
            {
                RacingLineRouteId firstOutermostRouteId = 
                    TrafficCarModuleHelpers.GetFirstOutermostRouteEntrance(_racingLine, leftRouteIds, out int firstOutermostWaypointIndex, out int firstOutermostLaneCount);

                // The side's lane count comes from its outermost entrance: a lane count of 4 at
                // waypoint index 1 gives 3 lanes, indexed 0, 1 and 2.
                int laneCountOnLeft = firstOutermostLaneCount - firstOutermostWaypointIndex;

                for (var id = 0; id < laneCountOnLeft; id++)
                {
                    indexesLeft.Add(id);
                }

                leftSegmentsPerLaneIndex = TrafficCarModuleHelpers.GetSpawnSegmentsPerLaneIndex(_racingLine, leftRouteIds, firstOutermostRouteId, false, indexesLeft, out leftRoutesPerLaneIndex);
            }

            List<int> indexesRight = new List<int>();
            if (rightRouteIds.Count > 0)
            {
                RacingLineRouteId firstOutermostRouteId =
                    TrafficCarModuleHelpers.GetFirstOutermostRouteEntrance(_racingLine, rightRouteIds, out int firstOutermostWaypointIndex, out int firstOutermostLaneCount);

                int laneCountOnRight = firstOutermostLaneCount - firstOutermostWaypointIndex;

                for (var id = 0; id < laneCountOnRight; id++)
                {
                    indexesRight.Add(id);
                }
                rightSegmentsPerLaneIndex = TrafficCarModuleHelpers.GetSpawnSegmentsPerLaneIndex(_racingLine, rightRouteIds, firstOutermostRouteId, true, indexesRight, out rightRoutesPerLaneIndex);
            }

            // The lane count read from waypoint 0's gate flags is reduced by the side segments
            // crossing the racing line start: 5 gate lanes with 1 such segment on each side leaves
            // 3 main lanes.
            int extraLaneCountLeft = TrafficCarModuleHelpers.GetSegmentsCrossingRacingLineStart(leftSegmentsPerLaneIndex);
            int extraLaneCountRight = TrafficCarModuleHelpers.GetSegmentsCrossingRacingLineStart(rightSegmentsPerLaneIndex);

            int mainRouteLaneCount = (int)GCU3RacingLineHelpers.GetLaneCountFromGateWaypoint(_racingLine.GetWaypointFromIndex(0).flags);
            mainRouteInitialLaneCount = mainRouteLaneCount - extraLaneCountLeft - extraLaneCountRight;

            // Right lanes are renumbered to follow the left and main lanes: with left indexes 0
            // and 1 and 3 main lanes, right lane 0 becomes 5 and lane 1 becomes 6; with no left
            // lanes, numbering starts at the main lane count.
            int initialLaneIndex = indexesLeft.Count > 0 ? indexesLeft[indexesLeft.Count - 1] + 1 + mainRouteInitialLaneCount : mainRouteInitialLaneCount;
            var rightSegments = new Dictionary<int, List<SpawnNormalizedDistanceSegment>>();
            var rightRoutes = new Dictionary<int, List<RacingLineRouteId>>();             
            // Each entry is moved into new dictionaries keyed by its shifted index; the lookups
            // require GetSpawnSegmentsPerLaneIndex to have returned an entry for every index in
            // indexesRight.
            for (var i = 0; i < indexesRight.Count; i++)
            {
                int laneIndex = indexesRight[i];
                var segments = rightSegmentsPerLaneIndex[laneIndex];
                var routes = rightRoutesPerLaneIndex[laneIndex];
                
                rightSegmentsPerLaneIndex.Remove(laneIndex);
                rightRoutesPerLaneIndex.Remove(laneIndex);

                int newLaneIndex = initialLaneIndex + i;
                rightSegments.Add(newLaneIndex, segments);
                rightRoutes.Add(newLaneIndex, routes);
            }

            rightSegmentsPerLaneIndex.Clear();
            rightSegmentsPerLaneIndex = rightSegments;

            rightRoutesPerLaneIndex.Clear();
            rightRoutesPerLaneIndex = rightRoutes;

            return true;
        }

        void UpdatePlayerRegistrations()
        {
            // Against AI, only the hero's position drives both limits; otherwise the limits follow
            // the two ends of the live ranking.
            if (IsAgainstAI(out Racing.Racer.Racer playerRacer))
            {
                var data = new RacerRegistrationData(playerRacer, TrafficCarModuleHelpers.GetPlayerRacingLineRegistrationData(_liveRanking, playerRacer));
                _currentBackPlayerRegistrationData = _currentFrontPlayerRegistrationData = data;
            }
            else
            {
                var backPlayerRacer = TrafficCarModuleHelpers.GetFirstPositionRacer(_liveRanking);
                var frontPlayerRacer = TrafficCarModuleHelpers.GetLastPositionRacer(_liveRanking);
                
                // Back data is built from the last-position racer and front data from the
                // first-position racer, so back is the trailing car and front the leader, whatever
                // the locals are called.
                _currentBackPlayerRegistrationData = new RacerRegistrationData(frontPlayerRacer, TrafficCarModuleHelpers.GetPlayerRacingLineRegistrationData(_liveRanking, frontPlayerRacer));
                _currentFrontPlayerRegistrationData = new RacerRegistrationData(backPlayerRacer, TrafficCarModuleHelpers.GetPlayerRacingLineRegistrationData(_liveRanking, backPlayerRacer));
            }
        }

        void UpdateMainSpawnLimits()
        {
            // Both racers are projected onto the main route first, so the traversal distances are
            // measured along one route whichever side route each racer is on.
            RacingLineRegistrationData backPlayerRegistrationOnMain =
                TrafficCarModuleHelpers.GetRacingLineRegistrationProjectedOntoMain(_racingLine, _currentBackPlayerRegistrationData.RegistrationData);

            RacingLineRegistrationData frontPlayerRegistrationOnMain =
                TrafficCarModuleHelpers.GetRacingLineRegistrationProjectedOntoMain(_racingLine, _currentFrontPlayerRegistrationData.RegistrationData);

            // The min limit lies MinDistance behind the back racer and the max limit MaxDistance
            // ahead of the front racer, both walked along the main route; MinDistance 100 and
            // MaxDistance 400 bound spawning from 100 units behind the trailing car to 400 ahead
            // of the leader.
            var minLimitTraversalRequest = new TraversalRequestInput(backPlayerRegistrationOnMain, -_trafficSettings.MinDistance, _mainRouteId);
            var maxLimitTraversalRequest = new TraversalRequestInput(frontPlayerRegistrationOnMain, _trafficSettings.MaxDistance, _mainRouteId);

            TraversalRequestOuput minReqOutput = new TraversalRequestOuput();
            TraversalRequestOuput maxReqOutput = new TraversalRequestOuput();

            // A failed traversal keeps the previous limit, which is
            // RacingLineRegistrationData.NULL until the first success.
            if (RacingLineTraversalRequests.TraverseRacingLine(_racingLine, minLimitTraversalRequest, out minReqOutput))
            {
                RacingLineRegistrationData projectedRegistrationData = 
                    TrafficCarModuleHelpers.GetRacingLineRegistrationProjectedOntoMain(_racingLine, minReqOutput.racingLineRegistrationData);
                _currentMinRegistrationOnMain = projectedRegistrationData;
            }

            if (RacingLineTraversalRequests.TraverseRacingLine(_racingLine, maxLimitTraversalRequest, out maxReqOutput))
            {
                RacingLineRegistrationData projectedRegistrationData = 
                    TrafficCarModuleHelpers.GetRacingLineRegistrationProjectedOntoMain(_racingLine, maxReqOutput.racingLineRegistrationData);
                _currentMaxRegistrationOnMain = projectedRegistrationData;
            }
        }

        void UpdateLaneManagerSpawnLimits()
        {
            // While restarting, the stored distances are not refreshed either, so the first update
            // after OnRaceStarted measures movement against the values from before the restart.
            if (!_isRaceRestarting)
            {
                float currentBackPlayerNormalizedDistance =
                RacingLineHelpers.GetNormalizedDistance(_currentBackPlayerRegistrationData.RegistrationData, _racingLine);
                // Direction comes from the change since the last update: back at 0.40 before and
                // 0.41 now gives a delta of 0.01, and its route-relative value on the main route
                // decides the direction, with zero counting as forward.
                float backPlayerDeltaNormalized = currentBackPlayerNormalizedDistance - _lastBackPlayerNormalizedDistance;
                _lastBackPlayerNormalizedDistance = currentBackPlayerNormalizedDistance;

                float currentFrontPlayerNormalizedDistance =
                    RacingLineHelpers.GetNormalizedDistance(_currentFrontPlayerRegistrationData.RegistrationData, _racingLine);
                float frontPlayerDeltaNormalized = currentFrontPlayerNormalizedDistance - _lastFrontPlayerNormalizedDistance;
                _lastFrontPlayerNormalizedDistance = currentFrontPlayerNormalizedDistance;

                bool isMovingForwardMainRoute = TrafficCarModuleHelpers.GetRouteRelativeDistance(backPlayerDeltaNormalized, _racingLine, _mainRouteId) >= 0;
                bool isFrontMovingForwardMainRoute = TrafficCarModuleHelpers.GetRouteRelativeDistance(frontPlayerDeltaNormalized, _racingLine, _mainRouteId) >= 0;

                // The min limit follows the back racer's direction and the max limit the front
                // racer's; both calls get the current main-route limits.
                foreach (var laneManager in _laneManagers)
                {
                    laneManager.UpdateMinLimit(isMovingForwardMainRoute, _currentMinRegistrationOnMain, _currentMaxRegistrationOnMain);

                    laneManager.UpdateMaxLimit(isFrontMovingForwardMainRoute, _currentMinRegistrationOnMain, _currentMaxRegistrationOnMain);
                }
            }
        }

        void UpdateLaneManagers()
        {
            // Shuffling every frame varies which lane gets first pick from the shared pool, so the
            // same lane is not always served first when cars run short.
            Drasario.Core.Maths.RandomTools.Shuffle(ref _laneManagers);

            foreach (var laneManager in _laneManagers)
            {
                // A lane only takes a new car when it has none waiting; if the pool is empty, the
                // lane still updates without one.
                if (!laneManager.HasActorToSpawn())
                {
                    if (TryPickTrafficActorToSpawn(out TrafficActor trafficActor))
                    {
                        laneManager.SetTrafficActorToSpawn(trafficActor);
                    }
                }

                laneManager.Update();
            }
        }

        bool TryPickTrafficActorToSpawn(out TrafficActor trafficActor)
        {
            trafficActor = null;
            int availableActorsCount = _availableActorsPool.Count;
            if (_availableActorsPool != null && availableActorsCount > 0)
            {
                // With int bounds, Random.Range excludes the upper value, so any pooled car can be
                // picked and the index stays in range.
                int index = UnityEngine.Random.Range(0, availableActorsCount);
                trafficActor = _availableActorsPool[index];
                // The paint is changed each time a car leaves the pool, so a reused car can look
                // different on each spawn.
                RandomizeMainPaint(trafficActor);
                _availableActorsPool.Remove(trafficActor);
            }
            else
            {
                return false;
            }

            return true;
        }

        private void RandomizeMainPaint(TrafficActor actor)
        {
            // The paint is left alone when no body paint zone is configured, the car has no
            // customization module, or the zone offers fewer than two palettes, since a single
            // palette leaves nothing to choose.
            if (_bodyPaintZoneUniqueId == UniqueId.Invalid)
            {
                return;
            }

            if (!actor.TryGetFirstModule<VehicleActorCustomizationModule>(out VehicleActorCustomizationModule customizationModule))
            {
                return;
            }

            var palettes = actor.VehicleModel.VehicleDescription.PaintsByMainZone[_bodyPaintZoneUniqueId];

            if (palettes is null || palettes.Count < 2)
            {
                return;
            }

            var paintPalette = palettes[UnityEngine.Random.Range(0, palettes.Count)];
            customizationModule.SwitchPaint(paintPalette, applyToSave: false);
        }

        /// <summary>
        /// Pulls the rankings and racers from sibling modules and builds the racing line; a missing
        /// module leaves its field null, and a missing data container leaves _racingLine unset.
        /// </summary>
        void InitializeFields()
        {
            if (GameMode.TryGetFirstModuleOfType(out RaceModeRankingModule raceModeRankingModule))
            {
                if (raceModeRankingModule == null)
                {
                    IDrasarioLogger.LogWarning<GCU3Tags.RaceModes.Highway>("No ranking module. Should not happen.");
                }

                _liveRanking = raceModeRankingModule.Ranking;
            }

            if (GameMode.TryGetFirstModuleOfType(out RaceModeTrafficRankingModule raceModeTrafficRankingModule))
            {
                if (raceModeTrafficRankingModule == null)
                {
                    IDrasarioLogger.LogWarning<GCU3Tags.RaceModes.Highway>("No traffic ranking module. Should not happen.");
                }

                _trafficRanking = raceModeTrafficRankingModule.Ranking;
            }

            if (GameMode.TryGetFirstModuleOfType(out RacersManagementModule racerManagementModule))
            {
                _racers = racerManagementModule.GetRacersCopy();
                AddImpactCoefficientToRacers();
            }

            if (!GCU3RaceModeHelpers.TryGetCurrentRacingLineDataContainer(out var racingLineDataContainer))
            {
                IDrasarioLogger.LogError<GCU3Tags.RaceModes.Highway>("Racing Line Data container not found : sould never happen !");
                return;
            }

            _racingLine = new RacingLine.DOTS.RacingLine(racingLineDataContainer);
        }

        /// <summary>
        /// Adds a WallImpactComponentData with Value 0 to each racer's vehicle entity in the main
        /// DOTS world.
        /// </summary>
        private void AddImpactCoefficientToRacers()
        {
            var commonWorld = CommonDOTSManager.Instance.GetMainWorld();
            var em = commonWorld.EntityManager;
            int racerCount = _racers.Count;
            for (int i = 0; i < racerCount; i++)
            {
                var vehicleEntity = _racers[i].VehicleActor.DynamicsModule.Dynamics.EntityECS;
                em.AddComponentData(vehicleEntity, new WallImpactComponentData { Value = 0 });
            }
        }

        void InitializeLaneManagers(int mainRouteInitialLaneCount,
            Dictionary<int, List<SpawnNormalizedDistanceSegment>> leftSegmentsPerLaneIndex, Dictionary<int, List<RacingLineRouteId>> leftRoutesPerLaneIndex,
            Dictionary<int, List<SpawnNormalizedDistanceSegment>> rightSegmentsPerLaneIndex, Dictionary<int, List<RacingLineRouteId>> rightRoutesPerLaneIndex)
        {
            // The first racer's position seeds the initial limits, so _racers must be non-empty
            // here; the traversal results are not checked, and a failed walk leaves the default
            // output.
            RacingLineRegistrationData playerRegistration = TrafficCarModuleHelpers.GetPlayerRacingLineRegistrationData(_liveRanking, _racers[0]);

            var minLimitReqInput = new TraversalRequestInput(playerRegistration, -_trafficSettings.MinDistance, _mainRouteId);
            var maxLimitReqInput = new TraversalRequestInput(playerRegistration, _trafficSettings.MaxDistance, _mainRouteId);

            TraversalRequestOuput minLimitOutPut = default;
                           RacingLineTraversalRequests.TraverseRacingLine(_racingLine, minLimitReqInput, out minLimitOutPut);
            TraversalRequestOuput maxLimitOutPut = default;
            RacingLineTraversalRequests.TraverseRacingLine(_racingLine, maxLimitReqInput, out maxLimitOutPut);

            _minInitialRegistrationData = minLimitOutPut.racingLineRegistrationData;
            _maxInitialRegistrationData = maxLimitOutPut.racingLineRegistrationData;

            // initialIndex counts the left lanes, so the main lanes are numbered right after them:
            // 2 left lanes and 3 main lanes give main indexes 2, 3 and 4, matching right lanes
            // that start at 5.
            int initialIndex = 0;
            foreach (var pair in leftSegmentsPerLaneIndex)
            {
                var laneManagement = new TrafficLaneManagement(this, _racingLine, pair.Key, _trafficSettings, _racers[0], _liveRanking, _trafficRanking);

                laneManagement.InitializeLaneManager(
                _minInitialRegistrationData, _maxInitialRegistrationData, pair.Value, leftRoutesPerLaneIndex[pair.Key]);
                _laneManagers.Add(laneManagement);
                initialIndex++;
            }

            // Main lanes get empty segment and route lists.
            for (int i = initialIndex; i < initialIndex + mainRouteInitialLaneCount; i++)
            {
                var laneManagement = new TrafficLaneManagement(this, _racingLine, i, _trafficSettings, _racers[0], _liveRanking, _trafficRanking);

                var segments = new List<SpawnNormalizedDistanceSegment>();
                var routeIds = new List<RacingLineRouteId>();

                laneManagement.InitializeLaneManager(_minInitialRegistrationData, _maxInitialRegistrationData, segments, routeIds);

                _laneManagers.Add(laneManagement);
            }

            foreach (var pair in rightSegmentsPerLaneIndex)
            {
                var laneManagement = new TrafficLaneManagement(this, _racingLine, pair.Key, _trafficSettings, _racers[0], _liveRanking, _trafficRanking);
                 
                laneManagement.InitializeLaneManager(
                    _minInitialRegistrationData, _maxInitialRegistrationData, pair.Value, rightRoutesPerLaneIndex[pair.Key]);
                _laneManagers.Add(laneManagement);
            }

            // Lane indexes are set in a second pass, once every lane manager is in the list that
            // ComputeLaneIndexesFromRouteId walks.
            foreach (var laneManager in _laneManagers)
            {
                laneManager.InitializeLaneIndexes();
            }
        }

        /// <summary>
        /// Resets every lane to the limits stored at initialization, not to the racers' current
        /// positions.
        /// </summary>
        void ReInitializeLaneManagers()
        {
            foreach (var laneManager in _laneManagers)
            {
                laneManager.ReInitializeLaneManager(_minInitialRegistrationData, _maxInitialRegistrationData);
                laneManager.InitializeLaneIndexes();
            }
        }

        /// <summary>
        /// Runs once after AI initialization: it removes its own subscription, builds the fields,
        /// segments and lane managers, and only then sets _isInitialized, so Update works only on
        /// complete state.
        /// </summary>
        void OnRaceInitialized(Unity.Jobs.JobHandle jobHandle)
        {
            IAiManager.Instance.InitializationCompleted -= OnRaceInitialized;
            InitializeFields();

            TryGetSegmentsForLaneManagers(
                out int mainRouteInitialLaneCount,
                out Dictionary<int, List<SpawnNormalizedDistanceSegment>> leftSegmentsPerLaneIndex,
                out Dictionary<int, List<RacingLineRouteId>> leftRoutesPerLaneIndex,
                out Dictionary<int, List<SpawnNormalizedDistanceSegment>> rightSegmentsPerLaneIndex,
                out Dictionary<int, List<RacingLineRouteId>> rightRoutesPerLaneIndex);

            InitializeLaneManagers(
                mainRouteInitialLaneCount,
                leftSegmentsPerLaneIndex,
                leftRoutesPerLaneIndex,
                rightSegmentsPerLaneIndex,
                rightRoutesPerLaneIndex);

            _isInitialized = true;
        }

        void OnRestartRace()
        {
            // The flag is raised before the lanes are reset and stays up until RaceStarted,
            // freezing lane limit updates in between.
            _isRaceRestarting = true;
            ReInitializeLaneManagers();
        }

        void OnRaceStarted()
        {
            _isRaceRestarting = false;
        }

        void ClearTraffic()
        {
            foreach (var laneManager in _laneManagers)
            {
                laneManager.ClearTraffic();
            }
        }

        /// <summary>
        /// Returns true when any racer is not the hero, and outputs the hero, or the last hero in
        /// list order if there are several; with only hero racers it returns false.
        /// </summary>
        bool IsAgainstAI(out Racing.Racer.Racer playerRacer)
        {
            playerRacer = null;
            bool isAgainstAI = false;

            foreach (Racing.Racer.Racer racer in _racers)
            {
                if (racer.Data.RacerCreationData.IsHero)
                {
                    playerRacer = racer;
                }
                else
                {
                    isAgainstAI = true;
                }
            }

            return isAgainstAI;
        }

        void CreateTrafficActors(QueuedAsyncOperations gameModeRequiredOperations)
        {
            if (GameMode.TryGetFirstModuleOfType(out RaceModeTrafficVehicleCreationModule module))
            {
                var trafficActorsRequiredOperations = new ParallelAsyncOperations();
                // Requests MaxCarCount cars; the creation group is wrapped in a parallel group
                // that is added to the game mode's required operations.
                var trafficActorsCreationGroup = module.ScheduleTrafficVehiclesCreation(_trafficActorPrefab, _trafficSettings, _trafficSettings.MaxCarCount);

                trafficActorsRequiredOperations.AddOperation(trafficActorsCreationGroup);
                gameModeRequiredOperations.AddOperation(trafficActorsRequiredOperations);
            }
            else
            {
                Drasario.Common.Logger.LogError(GetType().Name, "The Race Mode should have a IRaceModeVehiclesCreationModule");
            }
        }

        /// <summary>
        /// Deactivates the car, then records it both in the pool and in the full list; it always
        /// returns true and does not check for duplicates.
        /// </summary>
        public bool TryAddTrafficActor(TrafficActor trafficActor)
        {
            trafficActor.Deactivate();
            _availableActorsPool.Add(trafficActor);
            _trafficActors.Add(trafficActor);

            return true;
        }

        void UpdateDistanceBetweenPlayers()
        {
            // Needs a GCU3 race mode and at least two racers, since the check compares the back
            // and front racers.
            if (_racemode == null || _racers.Count < 2)
            {
                return;
            }

            bool hasToTrigerEndOfTheRace = false;
            // Compares the distance from the back registration to the front one with
            // MaxDistanceBetweenRacers; reaching the limit exactly already counts.
            bool reachedMaxDistanceBetweenPlayers = TrafficCarModuleHelpers.GetDistanceRarcers(_currentBackPlayerRegistrationData.RegistrationData, _currentFrontPlayerRegistrationData.RegistrationData, _racingLine) >= _trafficSettings.MaxDistanceBetweenRacers;

            if (reachedMaxDistanceBetweenPlayers)
            {
                // In a duel where the hero leads and the opponent trails, the gap never starts the
                // end timer: the timer is reset and the canceled event is raised on every frame
                // this holds.
                if (_racemode is DuelRaceMode && _currentFrontPlayerRegistrationData.Racer.Data.RacerCreationData.IsHero && !_currentBackPlayerRegistrationData.Racer.Data.RacerCreationData.IsHero)
                {
                    _isTimerStarted = false;
                    _timerBeforeEndOnMaxDistance = 0;
                    _onMaxDistanceBetweenRacersCanceled?.Invoke();
                    return;
                }

                // The reached event fires once when the timer starts, not on every frame spent
                // beyond the limit.
                if (!_isTimerStarted)
                {
                    _onMaxDistanceBetweenRacersReached?.Invoke();
                    _isTimerStarted = true;
                }
            }
            else
            {
                if (_isTimerStarted)
                {
                    _isTimerStarted = false;
                    _timerBeforeEndOnMaxDistance = 0;
                    _onMaxDistanceBetweenRacersCanceled?.Invoke();
                }
            }

            // The limit is checked before the increment, so the end triggers one frame after the
            // timer reaches SecondsTimerBeforeEnd: with 3 seconds and a steady 0.5-second
            // Time.deltaTime, the timer reaches 3.0 on the sixth frame and the seventh triggers.
            // _isTimerStarted stays true afterwards, so counting restarts from 0.
            if (_isTimerStarted)
            {
                if (_timerBeforeEndOnMaxDistance >= _trafficSettings.SecondsTimerBeforeEnd)
                {
                    hasToTrigerEndOfTheRace = true;
                    _timerBeforeEndOnMaxDistance = 0f;
                }
                else
                {
                    _timerBeforeEndOnMaxDistance += Time.deltaTime;
                }
            }

            // Winners are set before the race end transition is requested.
            if (hasToTrigerEndOfTheRace)
            {
                ComputeRacersWin();
                _racemode.TryTransitionToRaceEndState();
            }
        }

        /// <summary>
        /// Acts only when the leader's data is SplitscreenPlayerRacerData. In a duel the leader is
        /// marked as winner and the last racer as loser; in a gentle run the module is told the
        /// split players are too far apart; other modes are left unchanged.
        /// </summary>
        private void ComputeRacersWin()
        {
            Racing.Racer.Racer firstPosRacer = TrafficCarModuleHelpers.GetFirstPositionRacer(_liveRanking) as Racing.Racer.Racer;
            Racing.Racer.Racer lastPosRacer = TrafficCarModuleHelpers.GetLastPositionRacer(_liveRanking) as Racing.Racer.Racer;

            if (!(firstPosRacer.Data is SplitscreenPlayerRacerData))
            {
                return;
            }

            // Case for Duel
            if (_racemode is DuelRaceMode duelRaceMode)
            {
                if (!duelRaceMode.TryGetFirstModuleOfType(out DuelRaceModeModule module))
                {
                    IDrasarioLogger.LogError<GCU3Tags.RaceModes.Duel>("There is no DuelRaceModeModule !");
                    return;
                }

                module.GetDuelRacerFromID(firstPosRacer.Id).HasWin = true; // control has win
                module.GetDuelRacerFromID(lastPosRacer.Id).HasWin = false; // opponent hasn't win
            }
            // Case for Gentlerun
            else if (_racemode is GentleRunRaceMode gentleRunRaceMode)
            {
                if (!gentleRunRaceMode.TryGetFirstModuleOfType(out GentleRunRaceModeModule module))
                {
                    IDrasarioLogger.LogError<GCU3Tags.RaceModes.GentleRun>("There is no GentleRunRaceModeModule !");
                    return;
                }

                module.OnDistanceBetweenSplitPlayersTooHigh();
            }
        }

        /// <summary>
        /// Pairs a racer with its racing line registration, so the distance check can read both the
        /// positions and which racer holds each.
        /// </summary>
        private struct RacerRegistrationData : IDisposable
        {
            private IRacer _racer;
            private RacingLineRegistrationData _registrationData;

            public IRacer Racer => _racer;
            public RacingLineRegistrationData RegistrationData => _registrationData;

            public RacerRegistrationData(IRacer racer, RacingLineRegistrationData registrationData)
            {
                _racer = racer;
                _registrationData = registrationData;
            }

            /// <summary>
            /// Only drops the racer reference; the registration value is left as it is.
            /// </summary>
            public void Dispose()
            {
                _racer = null;
            }
        }
    }
}

/*
 * Spawns and despawns traffic cars for one lane along a racing line, keeping a window between a
 * minimum (rear) and maximum (front) spawn limit measured as normalized distance on the main
 * route. The owner calls InitializeLaneManager or ReInitializeLaneManager to set valid segments,
 * routes and limits, calls UpdateMinLimit and UpdateMaxLimit as the player moves, and calls Update
 * every frame. Update first prefills the lane pattern by pattern, then despawns cars outside the
 * window and spawns the pending actor at whichever limit has room. A spawn teleports the car
 * through its TeleportDynamicsActorModule, and further spawns wait until the TeleportationEnded
 * callback or a frame counter releases that lock. Despawned actors are handed back to the
 * TrafficManagementModule.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.DOTS;
using Drasario.GCU3.Actor;
using Drasario.GCU3.RacingLine;
using Drasario.GCU3.Traffic;
using Drasario.RacingLine.DOTS;
using Drasario.Racing.Racer;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using static Drasario.GCU3.Traffic.TrafficCarModuleHelpers;

namespace Drasario.GCU3.RaceMode.Traffic
{
    /// <summary>
    /// One instance per lane index; it owns its active actors and spawn limits, while the pool of
    /// actors and lane-index computation live in the shared TrafficManagementModule.
    /// </summary>
    public class TrafficLaneManagement
    {
        // Sanity checks to prevent teleport bug
        // Traffic is waiting to teleport for a too long time
        private const int TELEPORT_SANITY_CHECK_THRESHOLD = 60;
        // Too many frames the actor is not on the main route on grandprix.
        private const int DESPAWN_ACTOR_SANITY_CHECK_TIME_THRESHOLD = 60;

        /// <summary>
        /// Distance along the racing line by which a spawn point is moved inside the window:
        /// backwards from the max limit and forwards from the min limit, so a new car starts just
        /// inside the edge rather than on it.
        /// </summary>
        private const float DEFAULT_OFFSET_SPAWN = 2f;
        public int LaneIndex => _laneIndex;
        /// <summary>
        /// Returns the live list, which is the same list instance the caller passed to
        /// InitializeLaneManager.
        /// </summary>
        public List<RacingLineRouteId> ValidRoutes => _validRoutes;

        /// <summary>
        /// Scratch list of lane indexes, refilled on each use, so its contents are only meaningful
        /// right after the call that filled it.
        /// </summary>
        private List<int> _tempLaneIndexes = new List<int>();
        /// <summary>
        /// Filled by IsLinkBetweenRoutes with the routes meeting at a link; several methods reuse
        /// it, so each read must follow its own fill.
        /// </summary>
        private List<RacingLineRouteId> _tempRacingLineRoutes = new List<RacingLineRouteId>();
        /// <summary>
        /// Scratch list passed to the projection helper when a main-route registration is moved
        /// onto another route.
        /// </summary>
        private List<RacingLineRouteId> _tempMainRacingLineRoutes = new List<RacingLineRouteId>();

        /// <summary>
        /// Rear edge of the spawn window: registration, route, normalized distance on main, and the
        /// lane indexes available there.
        /// </summary>
        private SpawnLimitData _minLaneSpawnLimitData;
        /// <summary>
        /// Front edge of the spawn window, with the same contents as the rear edge.
        /// </summary>
        private SpawnLimitData _maxLaneSpawnLimitData;
        /// <summary>
        /// Normalized-distance segments where limits may sit; left empty, IsSpawnLimitValid accepts
        /// every position.
        /// </summary>
        private List<SpawnNormalizedDistanceSegment> _validSegments = new List<SpawnNormalizedDistanceSegment>();
        /// <summary>
        /// Routes other than main that this lane may spawn on; main itself is handled through
        /// _mainRouteId.
        /// </summary>
        private List<RacingLineRouteId> _validRoutes = new List<RacingLineRouteId>();

        private int _laneIndex = -1;
        /// <summary>
        /// Cars currently owned by this lane; InitializeTrafficCar adds them and DespawnCar removes
        /// them.
        /// </summary>
        private List<TrafficActor> _activeActors = new List<TrafficActor>();

        // This mapping is used to add number to the mapping if the entity is not on main route.
        // If entity is not on the main route after 60 frames, despawn it.
        private Dictionary<Entity, float> _entityDespawnValueMapping = new Dictionary<Entity, float>();

        private Drasario.RacingLine.DOTS.RacingLine _racingLine;
        private RacingLineRouteId _mainRouteId;
        private World _world;
        private bool _isInitialized;
        /// <summary>
        /// Running sum of pattern lengths placed during the prefill; InitializeTrafficCars grows it
        /// and ClearTraffic resets it to zero.
        /// </summary>
        private float _initialTotalPatternLength;

        /// <summary>
        /// Main registrations from the previous limit update; NULL means there was no previous
        /// frame, which makes the start-line crossing test see -1.
        /// </summary>
        private RacingLineRegistrationData _previousMinRegistrationDataOnMain = RacingLineRegistrationData.NULL;
        private RacingLineRegistrationData _previousMaxRegistrationDataOnMain = RacingLineRegistrationData.NULL;

        private TrafficManagementModule _trafficManagementModule;
        private TrafficSettings _trafficSettings;
        private TrafficLaneData _trafficLaneData;

        /// <summary>
        /// Lock that blocks new spawns while a teleport is in progress; it is set before the
        /// teleport starts and cleared by OnTeleportEnded.
        /// </summary>
        private bool _isTeleportRunning;
        /// <summary>
        /// Actor and module of the most recent teleport; OnTeleportEnded and the sanity check use
        /// it to match the callback and to unsubscribe.
        /// </summary>
        private KeyValuePair<TrafficActor, TeleportDynamicsActorModule> _trafficActorTeleporting;
        /// <summary>
        /// Counts calls to IsTeleportRunning while the lock is held; it is compared with
        /// TELEPORT_SANITY_CHECK_THRESHOLD.
        /// </summary>
        private int _currentTeleportSanityCheckValue;

        /// <summary>
        /// Stores collaborators and caches the main route id and the main DOTS world; spawn limits
        /// and valid routes are not set here, so InitializeLaneManager must run before limits are
        /// used.
        /// </summary>
        public TrafficLaneManagement(TrafficManagementModule trafficManagementModule,
                                     Drasario.RacingLine.DOTS.RacingLine racingLine,
                                     int laneIndex,
                                     TrafficSettings trafficSettings,
                                     IRacer mainRacer,
                                     LiveRanking liveRanking,
                                     TrafficRanking trafficRanking)
        {
            _trafficManagementModule = trafficManagementModule;
            _trafficLaneData = new TrafficLaneData(mainRacer, liveRanking, trafficRanking);
            _racingLine = racingLine;
            _mainRouteId = _racingLine.GetMainRouteId();
            _laneIndex = laneIndex;
            _trafficSettings = trafficSettings;
            _world = CommonDOTSManager.Instance.GetMainWorld();
        }

        /// <summary>
        /// Until the prefill is done, each call places at most one car; afterwards despawn runs
        /// before spawn, so the first and last cars are chosen only from cars that survived this
        /// frame.
        /// </summary>
        public void Update()
        {
            if (_isInitialized)
            {
                ManageTrafficCarDespawn();
                ManageTrafficCarSpawn();
            }
            else
            {
                InitializeTrafficCars();
            }
        }

        public bool HasActorToSpawn()
        {
            return _trafficLaneData.ActorToSpawn != null;
        }

        /// <summary>
        /// The actor stays pending until SpawnCar succeeds and clears it; calling this while an
        /// actor is pending replaces that actor.
        /// </summary>
        public void SetTrafficActorToSpawn(TrafficActor trafficActor)
        {
            _trafficLaneData.ActorToSpawn = trafficActor;
        }

        /// <summary>
        /// laneIndex is always this lane's index, whatever the result; the registration is rejected
        /// off main and the valid routes, or at a main link that leads into a valid route, and is
        /// otherwise checked against the valid segments.
        /// </summary>
        public bool IsSpawnLimitValidForLaneManager(RacingLineRouteId routeId, RacingLineRegistrationData registrationData, out int laneIndex)
        {
            laneIndex = _laneIndex;

            if (routeId != _mainRouteId && !_validRoutes.Contains(routeId))
            {
                return false;
            }

            // Only the first route listed at the link is tested; if it is one of this lane's valid
            // routes, the main-route point is refused because UpdateMin/MaxLimit would project it
            // onto that route.
            if (routeId == _mainRouteId && GCU3RacingLineHelpers.IsLinkBetweenRoutes(_racingLine, registrationData.linkId, ref _tempRacingLineRoutes))
            {
                if (_validRoutes.Contains(_tempRacingLineRoutes[0]))
                {
                    return false;
                }
            }

            return IsSpawnLimitValid(registrationData);
        }

        /// <summary>
        /// Moves the front limit to the new main registration when IsSpawnLimitUpdatable allows it
        /// and the point lies in a valid segment. At a link into valid routes the point is
        /// projected onto each valid route found, and the last one wins; otherwise it stays on
        /// main. The previous value stored at the end is the projected registration when a
        /// projection happened.
        /// </summary>
        public void UpdateMaxLimit(bool isPlayerGoingForward, RacingLineRegistrationData minMainRegistrationData, RacingLineRegistrationData maxMainRegistrationData)
        {
            // True when there was no previous frame or the previous front point was inside a valid
            // segment.
            bool isPreviousMaxRegistrationDataValid = _previousMaxRegistrationDataOnMain == RacingLineRegistrationData.NULL
                                         || IsSpawnLimitValid(_previousMaxRegistrationDataOnMain);

            // -1 tells the start-line crossing test that no previous position exists.
            float normalizedDistanceOnMainPrevious = _previousMaxRegistrationDataOnMain == RacingLineRegistrationData.NULL
                                                   ? -1f : RacingLineHelpers.GetNormalizedDistance(_previousMaxRegistrationDataOnMain, _racingLine);

            float currentMaxNormalizedDistance = RacingLineHelpers.GetNormalizedDistance(_maxLaneSpawnLimitData.RegistrationData, _racingLine);

            float minNormalizedDistanceOnMain = RacingLineHelpers.GetNormalizedDistance(minMainRegistrationData, _racingLine);
            float maxNormalizedDistanceOnMain = RacingLineHelpers.GetNormalizedDistance(maxMainRegistrationData, _racingLine);
            // The window wraps the start line when min is ahead of max, for example min 0.95 and
            // max 0.05.
            bool isLapped = minNormalizedDistanceOnMain > maxNormalizedDistanceOnMain;

            if (IsSpawnLimitUpdatable(isPlayerGoingForward, currentMaxNormalizedDistance, maxNormalizedDistanceOnMain, normalizedDistanceOnMainPrevious, isLapped)
                && IsSpawnLimitValid(maxMainRegistrationData))
            {
                if (GCU3RacingLineHelpers.IsLinkBetweenRoutes(_racingLine, maxMainRegistrationData.linkId, ref _tempRacingLineRoutes))
                {
                    bool foundValidRouteSpawnLimit = false;

                    // Several valid routes at one link each overwrite the limit in turn, so the
                    // last valid route in the list decides.
                    foreach (RacingLineRouteId routeId in _tempRacingLineRoutes)
                    {
                        if (_validRoutes.Contains(routeId))
                        {
                            foundValidRouteSpawnLimit = true;
                            
                            // Project the current main route registration onto the valid route to make the traffic spawn on the other route.
                            maxMainRegistrationData = GetMainRacingLineRegistrationProjectedOntoRoute(_racingLine, routeId, maxMainRegistrationData, ref _tempMainRacingLineRoutes);
                            _trafficManagementModule.ComputeLaneIndexesFromRouteId(ref _maxLaneSpawnLimitData.LaneIndexes, routeId, maxMainRegistrationData);
                            // The stored normalized distance is the main-route value even when the
                            // registration was projected, so window comparisons stay on the main
                            // route's scale.
                            _maxLaneSpawnLimitData.UpdateRegistration(maxMainRegistrationData, routeId, maxNormalizedDistanceOnMain);

                            // Moving forward with an empty lane after the previous front point
                            // fell outside the valid segments, the rear limit is moved onto the
                            // front limit too, collapsing the window so it restarts from here.
                            if (isPlayerGoingForward && !isPreviousMaxRegistrationDataValid && _activeActors.Count == 0)
                            {
                                _trafficManagementModule.ComputeLaneIndexesFromRouteId(ref _minLaneSpawnLimitData.LaneIndexes, routeId, maxMainRegistrationData);
                                _minLaneSpawnLimitData.UpdateRegistration(maxMainRegistrationData, routeId, maxNormalizedDistanceOnMain);
                            }
                        }
                    }

                    // No valid route at this link, so the limit stays on the main route.
                    if (!foundValidRouteSpawnLimit)
                    {
                        _trafficManagementModule.ComputeLaneIndexesFromRouteId(ref _maxLaneSpawnLimitData.LaneIndexes, _mainRouteId, maxMainRegistrationData);
                        _maxLaneSpawnLimitData.UpdateRegistration(maxMainRegistrationData, _mainRouteId, maxNormalizedDistanceOnMain);
                    }
                }
                else
                {
                    _trafficManagementModule.ComputeLaneIndexesFromRouteId(ref _maxLaneSpawnLimitData.LaneIndexes, _mainRouteId, maxMainRegistrationData);
                    _maxLaneSpawnLimitData.UpdateRegistration(maxMainRegistrationData, _mainRouteId, maxNormalizedDistanceOnMain);
                }
            }

            _previousMaxRegistrationDataOnMain = maxMainRegistrationData;
        }

        /// <summary>
        /// Mirror of UpdateMaxLimit for the rear edge: the same updatability and segment tests, the
        /// same projection onto valid routes at links, and the last valid route wins.
        /// </summary>
        public void UpdateMinLimit(bool isPlayerGoingForward, RacingLineRegistrationData minMainRegistrationData, RacingLineRegistrationData maxMainRegistrationData)
        {
            bool isPreviousMinRegistrationDataValid = _previousMinRegistrationDataOnMain == RacingLineRegistrationData.NULL
                                         || IsSpawnLimitValid(_previousMinRegistrationDataOnMain);

            float normalizedDistanceOnMainPrevious = _previousMinRegistrationDataOnMain == RacingLineRegistrationData.NULL
                                                   ? -1f : RacingLineHelpers.GetNormalizedDistance(_previousMinRegistrationDataOnMain, _racingLine);

            float currentMinNormalizedDistance = RacingLineHelpers.GetNormalizedDistance(_minLaneSpawnLimitData.RegistrationData, _racingLine);

            float minNormalizedDistanceOnMain = RacingLineHelpers.GetNormalizedDistance(minMainRegistrationData, _racingLine);
            float maxNormalizedDistanceOnMain = RacingLineHelpers.GetNormalizedDistance(maxMainRegistrationData, _racingLine);
            bool isLapped = minNormalizedDistanceOnMain > maxNormalizedDistanceOnMain;

            if (IsSpawnLimitUpdatable(isPlayerGoingForward, currentMinNormalizedDistance, minNormalizedDistanceOnMain, normalizedDistanceOnMainPrevious, isLapped)
                 && IsSpawnLimitValid(minMainRegistrationData))
            {
                if (GCU3RacingLineHelpers.IsLinkBetweenRoutes(_racingLine, minMainRegistrationData.linkId, ref _tempRacingLineRoutes))
                {
                    bool foundValidRouteSpawnLimit = false;

                    foreach (RacingLineRouteId routeId in _tempRacingLineRoutes)
                    {
                        if (_validRoutes.Contains(routeId))
                        {
                            foundValidRouteSpawnLimit = true;
                            // Project the current main route registration onto the valid route to make the traffic spawn on the other route.
                            minMainRegistrationData = GetMainRacingLineRegistrationProjectedOntoRoute(_racingLine, routeId, minMainRegistrationData, ref _tempMainRacingLineRoutes);
                            _trafficManagementModule.ComputeLaneIndexesFromRouteId(ref _minLaneSpawnLimitData.LaneIndexes, routeId, minMainRegistrationData);
                            _minLaneSpawnLimitData.UpdateRegistration(minMainRegistrationData, routeId, minNormalizedDistanceOnMain);

                            // Moving backwards with an empty lane after the previous rear point
                            // fell outside the valid segments, the front limit is moved onto the
                            // rear limit, collapsing the window.
                            if (!isPlayerGoingForward && !isPreviousMinRegistrationDataValid && _activeActors.Count == 0)
                            {
                                _trafficManagementModule.ComputeLaneIndexesFromRouteId(ref _maxLaneSpawnLimitData.LaneIndexes, routeId, minMainRegistrationData);
                                _maxLaneSpawnLimitData.UpdateRegistration(minMainRegistrationData, routeId, minNormalizedDistanceOnMain);
                            }
                        }
                    }

                    if (!foundValidRouteSpawnLimit)
                    {
                        _trafficManagementModule.ComputeLaneIndexesFromRouteId(ref _minLaneSpawnLimitData.LaneIndexes, _mainRouteId, minMainRegistrationData);
                        _minLaneSpawnLimitData.UpdateRegistration(minMainRegistrationData, _mainRouteId, minNormalizedDistanceOnMain);
                    }
                }
                else
                {
                    _trafficManagementModule.ComputeLaneIndexesFromRouteId(ref _minLaneSpawnLimitData.LaneIndexes, _mainRouteId, minMainRegistrationData);
                    _minLaneSpawnLimitData.UpdateRegistration(minMainRegistrationData, _mainRouteId, minNormalizedDistanceOnMain);
                }
            }

            // Stores the possibly projected rear registration for the next crossing test.
            _previousMinRegistrationDataOnMain = minMainRegistrationData;
        }

        /// <summary>
        /// Builds both limits from scratch without the updatability test. Lane indexes are computed
        /// for the main route even when the registration ends up projected onto a valid route;
        /// InitializeLaneIndexes recomputes them from the stored route.
        /// </summary>
        public void InitializeSpawnLimits(RacingLineRegistrationData minMainRegistrationData, RacingLineRegistrationData maxMainRegistrationData)
        {
            float minNormalizedDistanceOnMain = RacingLineHelpers.GetNormalizedDistance(minMainRegistrationData, _racingLine);
            // A new list per limit, so the rear and front limits never share one list instance.
            List<int> minLaneIndexes = new List<int>();
            _trafficManagementModule.ComputeLaneIndexesFromRouteId(ref minLaneIndexes, _mainRouteId, minMainRegistrationData);

            if (GCU3RacingLineHelpers.IsLinkBetweenRoutes(_racingLine, minMainRegistrationData.linkId, ref _tempRacingLineRoutes))
            {
                bool foundValidRouteSpawnLimit = false;
                // As in the update methods, the last valid route found at the link decides where
                // the limit is placed.
                foreach (RacingLineRouteId routeId in _tempRacingLineRoutes)
                {
                    if (_validRoutes.Contains(routeId))
                    {
                        foundValidRouteSpawnLimit = true;
                        // Project the current main route registration onto the valid route to make the traffic spawn on the other route.
                        RacingLineRegistrationData newMinMainRegistrationData = GetMainRacingLineRegistrationProjectedOntoRoute(_racingLine, routeId, minMainRegistrationData, ref _tempMainRacingLineRoutes);
                        _minLaneSpawnLimitData = new SpawnLimitData(newMinMainRegistrationData, routeId, minNormalizedDistanceOnMain, minLaneIndexes);
                    }
                }

                if (!foundValidRouteSpawnLimit)
                {
                    _minLaneSpawnLimitData = new SpawnLimitData(minMainRegistrationData, _mainRouteId, minNormalizedDistanceOnMain, minLaneIndexes);
                }
            }
            else
            {
                _minLaneSpawnLimitData = new SpawnLimitData(minMainRegistrationData, _mainRouteId, minNormalizedDistanceOnMain, minLaneIndexes);
            }

            float maxNormalizedDistanceOnMain = RacingLineHelpers.GetNormalizedDistance(maxMainRegistrationData, _racingLine);
            List<int> maxLaneIndexes = new List<int>();
            _trafficManagementModule.ComputeLaneIndexesFromRouteId(ref maxLaneIndexes, _mainRouteId, maxMainRegistrationData);

            if (GCU3RacingLineHelpers.IsLinkBetweenRoutes(_racingLine, maxMainRegistrationData.linkId, ref _tempRacingLineRoutes))
            {
                bool foundValidRouteSpawnLimit = false;

                foreach (RacingLineRouteId routeId in _tempRacingLineRoutes)
                {
                    if (_validRoutes.Contains(routeId))
                    {
                        foundValidRouteSpawnLimit = true;
                        // Project the current main route registration onto the valid route to make the traffic spawn on the other route.
                        RacingLineRegistrationData newMaxMainRegistrationData = GetMainRacingLineRegistrationProjectedOntoRoute(_racingLine, routeId, maxMainRegistrationData, ref _tempMainRacingLineRoutes);
                        _maxLaneSpawnLimitData = new SpawnLimitData(newMaxMainRegistrationData, routeId, maxNormalizedDistanceOnMain, maxLaneIndexes);
                    }
                }

                if (!foundValidRouteSpawnLimit)
                {
                    _maxLaneSpawnLimitData = new SpawnLimitData(maxMainRegistrationData, _mainRouteId, maxNormalizedDistanceOnMain, maxLaneIndexes);
                }
            }
            else
            {
                _maxLaneSpawnLimitData = new SpawnLimitData(maxMainRegistrationData, _mainRouteId, maxNormalizedDistanceOnMain, maxLaneIndexes);
            }
        }

        /// <summary>
        /// Valid segments and routes must be stored first, because InitializeSpawnLimits checks
        /// routes against them; both lists are kept by reference.
        /// </summary>
        public void InitializeLaneManager(RacingLineRegistrationData minRegistrationData,
                                          RacingLineRegistrationData maxRegistrationData,
                                          List<SpawnNormalizedDistanceSegment> validSegments,
                                          List<RacingLineRouteId> routeIds)
        {
            _validSegments = validSegments;
            _validRoutes = routeIds;
            InitializeSpawnLimits(minRegistrationData, maxRegistrationData);
        }

        /// <summary>
        /// Rebuilds the limits, then clears traffic, which resets _isInitialized so the next Update
        /// runs the prefill again.
        /// </summary>
        public void ReInitializeLaneManager(RacingLineRegistrationData minRegistrationData, RacingLineRegistrationData maxRegistrationData)
        {
            InitializeSpawnLimits(minRegistrationData, maxRegistrationData);
            ClearTraffic();
        }

        /// <summary>
        /// Recomputes lane indexes from each limit's stored route and registration, replacing each
        /// list with a new instance.
        /// </summary>
        public void InitializeLaneIndexes()
        {
            // Update lane indexes for both limits.
            List<int> minLaneIndexes = new List<int>();
            _trafficManagementModule.ComputeLaneIndexesFromRouteId(ref minLaneIndexes,
                                                                   _minLaneSpawnLimitData.RouteId,
                                                                   _minLaneSpawnLimitData.RegistrationData);
            _minLaneSpawnLimitData.LaneIndexes = minLaneIndexes;

            List<int> maxLaneIndexes = new List<int>();
            _trafficManagementModule.ComputeLaneIndexesFromRouteId(ref maxLaneIndexes,
                                                                   _maxLaneSpawnLimitData.RouteId,
                                                                   _maxLaneSpawnLimitData.RegistrationData);
            _maxLaneSpawnLimitData.LaneIndexes = maxLaneIndexes;
        }

        public void ClearTraffic()
        {
            // Walks backwards because DespawnCar removes entries from _activeActors.
            for (int i = _activeActors.Count - 1; i >= 0; i--)
            {
                DespawnCar(_activeActors[i]);
            }

            // Resetting the previous registrations makes the next limit update act as a first
            // frame; the pending actor and pattern are left as they were.
            _previousMinRegistrationDataOnMain = RacingLineRegistrationData.NULL;
            _previousMaxRegistrationDataOnMain = RacingLineRegistrationData.NULL;
            _isInitialized = false;
            _initialTotalPatternLength = 0f;
        }

        /// <summary>
        /// The pattern is chosen before the teleport check, so it is ready as soon as the lock
        /// clears; the spawn side and position come from CanSpawnTrafficCar.
        /// </summary>
        private void ManageTrafficCarSpawn(bool forceInitialize = false)
        {
            // If there is no actor to spawn, there is nothing to do.
            if (_trafficLaneData.ActorToSpawn == null)
            {
                return;
            }

            // Find the first and last cars of the lane relative to the spawn limits.
            ComputeFirstAndLastCarPositionsInTraffic();

            SelectPatternToSpawn();

            // Only one teleport is tracked at a time, so spawning waits for it to finish; the
            // check also advances the sanity counter.
            if (IsTeleportRunning())
            {
                return;
            }

            if (CanSpawnTrafficCar(out RacingLineRegistrationData normalizedDistance,
                                   out bool isInFront,
                                   _trafficLaneData.ActorToSpawn,
                                   _trafficLaneData.PatternToSpawn,
                                   _trafficLaneData.FirstActor,
                                   _trafficLaneData.LastActor,
                                   forceInitialize))
            {
                SpawnCar(_trafficLaneData.ActorToSpawn, isInFront, normalizedDistance, _trafficLaneData.PatternToSpawn);
            }
        }

        private void ManageTrafficCarDespawn()
        {
            // Walks backwards because DespawnCar removes the current element.
            for (int i = _activeActors.Count - 1; i >= 0; i--)
            {
                TrafficActor trafficActor = _activeActors[i];
                if (CanDespawnTrafficCar(trafficActor))
                {
                    DespawnCar(trafficActor);
                }
            }
        }

        /// <summary>
        /// Does nothing and keeps the actor pending when the chosen limit has no lane indexes. On
        /// success it positions the car, clears the pending pattern and actor so the next spawn
        /// picks afresh, then activates the car.
        /// </summary>
        private void SpawnCar(TrafficActor trafficActor, bool isInFront, RacingLineRegistrationData registrationData, TrafficCarPattern pattern, bool spawnAtLimits = true)
        {
            if (isInFront && _maxLaneSpawnLimitData.LaneIndexes == null
             || !isInFront && _minLaneSpawnLimitData.LaneIndexes == null)
            {
                return;
            }
            
            // Initialize traffic car.
            InitializeTrafficCar(trafficActor, isInFront, registrationData, spawnAtLimits, pattern.PatternLength);

            // Resetting
            _trafficLaneData.PatternToSpawn = null;
            _trafficLaneData.ActorToSpawn = null;

            // Activating
            trafficActor.Activate();
        }

        /// <summary>
        /// Remove returns false for actors this lane does not hold, so a second call for the same
        /// actor does nothing.
        /// </summary>
        private void DespawnCar(TrafficActor trafficActor)
        {
            if (!_activeActors.Remove(trafficActor))
            {
                return;
            }

            // Clearing the expected first or last actor reopens the matching spawn side in
            // CanSpawnTrafficCar.
            if (_trafficLaneData.ShoudlBeFirstActor == trafficActor)
            {
                _trafficLaneData.ShoudlBeFirstActor = null;
            }

            if (_trafficLaneData.ShouldBeLastActor == trafficActor)
            {
                _trafficLaneData.ShouldBeLastActor = null;
            }


            // Releases the teleport lock if this actor was the one being teleported.
            OnTeleportEnded(trafficActor.EntityECS);


            // The actor goes back to the shared module before it is deactivated.
            _trafficManagementModule.AddTrafficActor(trafficActor);
            trafficActor.Deactivate();
        }

        private void InitializeTrafficCar(TrafficActor trafficActor,
                                          bool isInFront,
                                          RacingLineRegistrationData registrationData,
                                          bool spawnAtLimits = true,
                                          float patternLength = 0f)
        {
            // The lane index is set before teleporting, and the actor is listed only after its
            // teleport has been started.
            SetLaneIndex(trafficActor);
            SetTrafficActorPositionAndVelocity(trafficActor, isInFront, registrationData, spawnAtLimits);

            _activeActors.Add(trafficActor);
        }

        private void SetLaneIndex(TrafficActor trafficActor)
        {
            trafficActor.LaneIndex = _laneIndex;
        }

        /// <summary>
        /// Picks the lane slot and count, places the car at that slot's center aligned with the
        /// line, and gives it the lane speed. At a limit it uses that limit's cached indexes;
        /// otherwise it computes them for the route of the registration's link.
        /// </summary>
        private void SetTrafficActorPositionAndVelocity(TrafficActor trafficActor,
                                                        bool isInFront,
                                                        RacingLineRegistrationData racingLineRegistrationData,
                                                        bool spawnAtLimits = true)
        {
            if (!trafficActor.TryGetFirstModule(out TeleportDynamicsActorModule teleportDynamicsActorModule))
            {
                IDrasarioLogger.LogError<GCU3Tags.RaceModes.Highway>(
                    "No TeleportDynamicsActorModule found. Could not teleport traffic actor.");
            }

            int laneCount;
            int laneIndex;

            // Determine the lane index and count for spawning. If an existing registration is used, use that instead.
            if (!spawnAtLimits)
            {
                RacingLineRouteId racingLineRouteId = default;
                _racingLine.TryGetRouteIdFromLink(racingLineRegistrationData.linkId, out racingLineRouteId);
                _trafficManagementModule.ComputeLaneIndexesFromRouteId(ref _tempLaneIndexes, racingLineRouteId, racingLineRegistrationData);

                laneCount = _tempLaneIndexes.Count;
                // Slot is the position of this lane among the indexes: indexes [2,3,4] with lane 3
                // gives slot 1 of 3; lane 5 is absent, so IndexOf returns -1, which is raised to
                // slot 0.
                laneIndex = math.max(0, _tempLaneIndexes.IndexOf(_laneIndex));
            }
            else
            {
                laneCount = isInFront ? _maxLaneSpawnLimitData.LaneCount : _minLaneSpawnLimitData.LaneCount;
                laneIndex = isInFront ? _maxLaneSpawnLimitData.LaneIndexes.IndexOf(_laneIndex) : _minLaneSpawnLimitData.LaneIndexes.IndexOf(_laneIndex);
            }

            float3 position3 = GCU3RacingLineHelpers.GetRacingLineLaneCenterPosition(_racingLine, racingLineRegistrationData, laneIndex, laneCount);
            if (math.isnan(position3.x) || math.isnan(position3.y) || math.isnan(position3.z))
            {
                IDrasarioLogger.LogError<GCU3Tags>("position is nan");
            }
            float3 normal = RacingLineHelpers.GetNormal(_racingLine, racingLineRegistrationData);
            float3 up = RacingLineHelpers.GetUp(_racingLine, racingLineRegistrationData);
            // The car faces along the racing-line normal, with the line's up vector as its roof
            // direction.
            Quaternion rotation = Quaternion.LookRotation(normal, up);

            List<TrafficCarLane> lanes = _trafficSettings.Lanes;
            // Settings are indexed by the clamped lane: lane 4 with three lanes configured uses
            // lanes[2].
            int clampedLaneIndex = math.clamp(_laneIndex, 0, lanes.Count - 1);
            // LaneSpeed is in km/h and is converted to m/s along the forward direction, so 90 km/h
            // gives 25 m/s.
            Vector3 velocity = normal * (lanes[clampedLaneIndex].LaneSpeed * Constants.KmphToMps);

            // Subscribing and setting the lock before the teleport call keeps an immediate
            // completion callback from being missed; OnTeleportEnded unsubscribes.
            teleportDynamicsActorModule.TeleportationEnded += OnTeleportEnded;
            _isTeleportRunning = true;
            _trafficActorTeleporting = new KeyValuePair<TrafficActor, TeleportDynamicsActorModule>(trafficActor,
                                                                                                    teleportDynamicsActorModule);
            teleportDynamicsActorModule.TeleportDynamicsAt(position3, rotation, velocity, Vector3.zero);
            // The AI lane component receives the same slot, count and speed used for the teleport.
            UpdateTrafficAiLaneComponent(trafficActor.TrafficDynamicsModule.TrafficDynamics.EntityECS, _world, laneIndex, laneCount, lanes[clampedLaneIndex].LaneSpeed);
        }

        /// <summary>
        /// Decides whether and where the pending actor can spawn. The needed gap is the pattern
        /// length plus a car length, turned into a progression gap by traversing the main route
        /// ahead of the player. The front side is tried first, measured from the car nearest the
        /// max limit; the rear side second, from the car nearest the min limit.
        /// </summary>
        private bool CanSpawnTrafficCar(out RacingLineRegistrationData registrationData,
                                        out bool isInFront,
                                        TrafficActor trafficActor,
                                        TrafficCarPattern pattern,
                                        TrafficActor firstCar,
                                        TrafficActor lastCar,
                                        bool forceInitialize = false)
        {
            registrationData = RacingLineRegistrationData.NULL;
            if (pattern == null)
            {
                isInFront = true;
                return false;
            }

            RacingLineRegistrationData mainRegistrationData = GetPlayerRacingLineRegistrationData(_trafficLaneData.LiveRanking, _trafficLaneData.MainRacer);
            float mainNormalizedDistance = RacingLineHelpers.GetNormalizedDistance(mainRegistrationData, _racingLine);

            // The candidate's own length is used only when the lane is empty; otherwise the longer
            // of the first and last cars is used, for example 4 and 12 give 12.
            float trafficCarTypeLength = GetTrafficCarTypeDefaultLength(_trafficSettings, trafficActor.TrafficCarType);

            if (firstCar != null)
            {
                trafficCarTypeLength = GetTrafficCarTypeDefaultLength(_trafficSettings, firstCar.TrafficCarType);
            }

            if (lastCar != null)
            {
                trafficCarTypeLength = math.max(GetTrafficCarTypeDefaultLength(_trafficSettings, lastCar.TrafficCarType), trafficCarTypeLength);
            }

            float patternSpawnDistance = pattern.PatternLength + trafficCarTypeLength;

            // Used when the traversal fails or reports no success.
            float mainSpawnNormalizedDistance = 1f;

            // Traverse the racing line to get the normalized distance on main route to compare the progression
            TraversalRequestInput traversalRequestInput = new TraversalRequestInput(mainRegistrationData,
                                                                                    patternSpawnDistance,
                                                                                    _mainRouteId);
            TraversalRequestOuput traversalRequestOutput = default;
            if (RacingLineTraversalRequests.TraverseRacingLine(_racingLine, traversalRequestInput, out traversalRequestOutput)
                && traversalRequestOutput.isSuccess)
            {
                mainSpawnNormalizedDistance = RacingLineHelpers.GetNormalizedDistance(traversalRequestOutput.racingLineRegistrationData, _racingLine);
            }

            mainSpawnNormalizedDistance = GetMinimalDistanceBetweenProgression(mainNormalizedDistance, mainSpawnNormalizedDistance, true);

            // With no cars the front measure falls back to the max limit, or to min + 0.001 when
            // the max limit is NULL; the rear measure below mirrors this.
            float maxActorNormalizedDistance = lastCar != null ? GetTrafficActorNormalizedDistance(_trafficLaneData.TrafficRanking, lastCar, _racingLine)
                                                               : _maxLaneSpawnLimitData != SpawnLimitData.NULL ? _maxLaneSpawnLimitData.NormalizedDistanceOnMain :
                                                                 _minLaneSpawnLimitData.NormalizedDistanceOnMain + 0.001f;
            float minActorNormalizedDistance = firstCar != null ? GetTrafficActorNormalizedDistance(_trafficLaneData.TrafficRanking, firstCar, _racingLine)
                                                                : _minLaneSpawnLimitData != SpawnLimitData.NULL ? _minLaneSpawnLimitData.NormalizedDistanceOnMain :
                                                                                                                  _maxLaneSpawnLimitData.NormalizedDistanceOnMain - 0.001f;
            
            // Room in front: the progression from the car nearest the max limit up to that limit
            // must be at least the needed gap.
            if (GetMinimalDistanceBetweenProgression(minActorNormalizedDistance, _maxLaneSpawnLimitData.NormalizedDistanceOnMain, false) >= mainSpawnNormalizedDistance)
            {
                isInFront = true;
                // A negative distance walks backwards from the max limit, putting the spawn point
                // inside the window.
                TraversalRequestInput input = new TraversalRequestInput(_maxLaneSpawnLimitData.RegistrationData, -DEFAULT_OFFSET_SPAWN, _maxLaneSpawnLimitData.RouteId);
                TraversalRequestOuput output = default;
                if (RacingLineTraversalRequests.TraverseRacingLine(_racingLine, input, out output))
                {
                    if (output.isSuccess)
                    {
                        registrationData = output.racingLineRegistrationData;
                    }

                    // registrationData remains NULL when the traversal did not succeed. The spawn
                    // also needs a valid segment, an active traffic link, no running teleport, and
                    // the first car to match the actor last spawned in front, or none to be
                    // pending.
                    if (IsSpawnLimitValid(registrationData) && IsLinkOnActiveTrafficZone(_racingLine, registrationData.linkId) && !_isTeleportRunning && IsFirstTrafficActorValid(firstCar))
                    {
                        // The next front spawn waits until this actor is the one found nearest the
                        // max limit, or until it is despawned.
                        _trafficLaneData.ShoudlBeFirstActor = trafficActor;
                        return true;
                    }
                }
            }
            
            // Room behind: the progression from the car nearest the min limit to that limit must
            // be at least the needed gap.
            if (GetMinimalDistanceBetweenProgression(maxActorNormalizedDistance, _minLaneSpawnLimitData.NormalizedDistanceOnMain, false) >= mainSpawnNormalizedDistance)
            {
                isInFront = false;
                // A positive distance walks forward from the min limit into the window.
                TraversalRequestInput input = new TraversalRequestInput(_minLaneSpawnLimitData.RegistrationData, DEFAULT_OFFSET_SPAWN, _minLaneSpawnLimitData.RouteId);
                TraversalRequestOuput output = default;
                if (RacingLineTraversalRequests.TraverseRacingLine(_racingLine, input, out output))
                {
                    if (output.isSuccess)
                    {
                        registrationData = output.racingLineRegistrationData;
                    }

                    if (IsSpawnLimitValid(registrationData) && IsLinkOnActiveTrafficZone(_racingLine, registrationData.linkId) && !_isTeleportRunning && IsLastTrafficActorValid(lastCar))
                    {
                        // Holds further rear spawns until this actor is found nearest the min
                        // limit.
                        _trafficLaneData.ShouldBeLastActor = trafficActor;
                        return true;
                    }
                }
            }

            // Neither side has room or passes its checks; isInFront is only a default here.
            isInFront = true;
            return false;
        }
        
        /// <summary>
        /// Checks run in order: too long in the air despawns; on an active zone but off main keeps;
        /// off both despawns and releases the teleport lock; the tracked teleporting actor is kept;
        /// limits on different routes keep every car; then the window test decides.
        /// </summary>
        private bool CanDespawnTrafficCar(TrafficActor trafficActor)
        {
            // If the car stays too long in the air, we should try to despawn the vehicle.
            if (trafficActor.TrafficDynamicsModule.TrafficDynamics.IsTooLongInTheAir())
            {
                return true;
            }

            RacingLineRegistrationData actorRegistrationData = GetTrafficActorRegistrationData(_trafficLaneData.TrafficRanking, trafficActor, _racingLine);
            bool isOnActiveRoute = IsLinkOnActiveTrafficZone(_racingLine, actorRegistrationData.linkId);

            // Not on valid routes, but in a loop we could have for some reason diverting vehicle on a link that is on main, so we dont want to despawn them.
            if (isOnActiveRoute && !GCU3RacingLineHelpers.IsLinkOnRoute(_racingLine, _mainRouteId, actorRegistrationData.linkId))
            {
                return false;
            }

            // Despawn car if not on any routes.
            if (!isOnActiveRoute && !GCU3RacingLineHelpers.IsLinkOnRoute(_racingLine, _mainRouteId, actorRegistrationData.linkId))
            {
                OnTeleportEnded(trafficActor.EntityECS);
                return true;
            }

            if (IsTeleportRunningOnEntity(trafficActor.EntityECS))
            {
                return false;
            }

            float trafficCarNormalizedDistance = GetTrafficActorNormalizedDistance(_trafficLaneData.TrafficRanking, trafficActor, _racingLine);

            // If the racing line is different, the traffic car is still somewhere on one of the routes. 
            if (_minLaneSpawnLimitData.RouteId != _maxLaneSpawnLimitData.RouteId)
            {
                return false;
            }

            // Despawn when behind entity limit
            if (_minLaneSpawnLimitData.NormalizedDistanceOnMain > _maxLaneSpawnLimitData.NormalizedDistanceOnMain)
            {
                // Wrapped window, for example min 0.95 and max 0.05: a car at 0.5 lies strictly
                // between max and min and is despawned, while cars at 0.98 or 0.02 stay.
                if (trafficCarNormalizedDistance < _minLaneSpawnLimitData.NormalizedDistanceOnMain && trafficCarNormalizedDistance > _maxLaneSpawnLimitData.NormalizedDistanceOnMain)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }

            // Plain window, for example min 0.2 and max 0.4: cars at 0.1 or 0.45 are despawned,
            // while 0.2 and 0.4 themselves stay.
            if (trafficCarNormalizedDistance < _minLaneSpawnLimitData.NormalizedDistanceOnMain ||
                trafficCarNormalizedDistance > _maxLaneSpawnLimitData.NormalizedDistanceOnMain)
            {
                return true;
            }

            return false;
        }
        
        /// <summary>
        /// FirstActor is the car with the smallest progression gap to the max limit, LastActor the
        /// one nearest the min limit; with &lt;= a later car in the list wins ties. An empty lane
        /// leaves both null and both distances at float.MaxValue.
        /// </summary>
        private void ComputeFirstAndLastCarPositionsInTraffic()
        {
            _trafficLaneData.FirstActor = null;
            _trafficLaneData.LastActor = null;
            _trafficLaneData.MinActorDistance = float.MaxValue;
            _trafficLaneData.MaxActorDistance = float.MaxValue;

            int currentActiveActorsCount = _activeActors.Count;
            for (int i = 0; i < currentActiveActorsCount; i++)
            {
                TrafficActor trafficActor = _activeActors[i];

                float trafficCarNormalizedDistance = GetTrafficActorNormalizedDistance(_trafficLaneData.TrafficRanking, trafficActor, _racingLine);

                float minDistanceToLimit = GetMinimalDistanceBetweenProgression(trafficCarNormalizedDistance, _minLaneSpawnLimitData.NormalizedDistanceOnMain, false);
                float maxDistanceToLimit = GetMinimalDistanceBetweenProgression(trafficCarNormalizedDistance, _maxLaneSpawnLimitData.NormalizedDistanceOnMain, false);

                if (minDistanceToLimit <= _trafficLaneData.MinActorDistance)
                {
                    _trafficLaneData.MinActorDistance = minDistanceToLimit;
                    _trafficLaneData.LastActor = trafficActor;
                }

                if (maxDistanceToLimit <= _trafficLaneData.MaxActorDistance)
                {
                    _trafficLaneData.MaxActorDistance = maxDistanceToLimit;
                    _trafficLaneData.FirstActor = trafficActor;
                }
            }
        }

        /// <summary>
        /// Keeps the current pattern until SpawnCar clears it; otherwise takes the pattern of the
        /// clamped lane's settings and rebuilds its length. With missing settings it warns and
        /// leaves the pattern null, which makes CanSpawnTrafficCar return false.
        /// </summary>
        private void SelectPatternToSpawn()
        {
            if (_trafficLaneData.PatternToSpawn != null)
            {
                return;
            }

            if (_trafficSettings == null || _trafficSettings.Lanes == null)
            {
                IDrasarioLogger.LogWarning<GCU3Tags.RaceModes.Highway>("Failed to spawn traffic cars, check TrafficCarPatternSettings SO if data is correct.");
                return;
            }

            int laneIndex = math.clamp(_laneIndex, 0, _trafficSettings.Lanes.Count - 1);


            _trafficLaneData.PatternToSpawn = _trafficSettings.Lanes[laneIndex].Pattern;
            // Build the pattern length.
            _trafficLaneData.PatternToSpawn.CreatePatternLength();
        }

        private bool IsTeleportRunningOnEntity(Entity entity)
        {
            // Compares against the last tracked teleport actor, which stays stored after its
            // teleport ends.
            return _trafficActorTeleporting.Key.EntityECS == entity;
        }

        private bool IsLastTrafficActorValid(TrafficActor trafficActor)
        {
            // True when no rear spawn is awaiting confirmation or when the given car is that
            // spawn.
            return trafficActor == _trafficLaneData.ShouldBeLastActor || _trafficLaneData.ShouldBeLastActor == null;
        }

        private bool IsFirstTrafficActorValid(TrafficActor trafficActor)
        {
            // True when no front spawn is awaiting confirmation or when the given car is that
            // spawn.
            return trafficActor == _trafficLaneData.ShoudlBeFirstActor || _trafficLaneData.ShoudlBeFirstActor == null;
        }

        private void OnTeleportEnded(Entity entity)
        {
            // Callbacks for other entities are ignored; only the tracked actor's entity
            // unsubscribes the handler and clears the lock.
            if (_trafficActorTeleporting.Key != null && entity == _trafficActorTeleporting.Key.EntityECS)
            {
                _trafficActorTeleporting.Value.TeleportationEnded -= OnTeleportEnded;
                _isTeleportRunning = false;
            }
        }

        /// <summary>
        /// Prefill: each call adds one pattern length to the running total and, while the total is
        /// below MinDistance + MaxDistance, places the pending actor that far ahead of the min
        /// limit. Settings of 100 and 300 with 150-long patterns give totals 150 and 300 (spawn),
        /// then 450 (no spawn, done). A call with no pending actor ends the prefill at once.
        /// </summary>
        private void InitializeTrafficCars()
        {
            if (_trafficLaneData.ActorToSpawn == null)
            {
                _isInitialized = true;
                return;
            }

            float minDistanceToSpawn = _trafficSettings.MinDistance + _trafficSettings.MaxDistance;

            SelectPatternToSpawn();

            float totalPatternLength = _initialTotalPatternLength + _trafficLaneData.PatternToSpawn.PatternLength;
            if (totalPatternLength < minDistanceToSpawn)
            {
                // The rear limit is refreshed with the current limits as if the player moved
                // forward, before placing from it.
                UpdateMinLimit(true, _minLaneSpawnLimitData.RegistrationData, _maxLaneSpawnLimitData.RegistrationData);

                // Temporary native array, disposed below: the valid routes come first, and the
                // main route is the last entry as a fallback.
                NativeArray<RacingLinePreferredRoute> preferredRoutes = new NativeArray<RacingLinePreferredRoute>(_validRoutes.Count + 1, Allocator.Temp);
                for (int i = 0; i < _validRoutes.Count; i++)
                {
                    preferredRoutes[i] = new RacingLinePreferredRoute() { RouteId = _validRoutes[i] };
                }
                preferredRoutes[preferredRoutes.Length - 1] = new RacingLinePreferredRoute() { RouteId = _mainRouteId };

                TraversalRequestInput input = new TraversalRequestInput(_minLaneSpawnLimitData.RegistrationData, totalPatternLength, preferredRoutes);
                TraversalRequestOuput output = default;
                if (RacingLineTraversalRequests.TraverseRacingLine(_racingLine, input, out output)
                    && IsSpawnLimitValid(output.racingLineRegistrationData))
                {
                    // spawnAtLimits is false, so lane indexes come from the route of the reached
                    // link rather than from a limit.
                    SpawnCar(_trafficLaneData.ActorToSpawn, true, output.racingLineRegistrationData, _trafficLaneData.PatternToSpawn, false);
                }

                preferredRoutes.Dispose();
            }


            // The total grows even when the traversal or segment check failed and no car was
            // placed.
            _initialTotalPatternLength = totalPatternLength;
            _isInitialized = _initialTotalPatternLength >= minDistanceToSpawn;
        }

        private bool IsSpawnLimitValid(RacingLineRegistrationData registrationData)
        {
            // With no segments configured, every position is accepted.
            if (_validSegments.Count == 0)
            {
                return true;
            }

            float normalizedDistance = RacingLineHelpers.GetNormalizedDistance(registrationData, _racingLine);
            return IsNormalizedDistanceWithinSegment(normalizedDistance, _validSegments);

        }

        /// <summary>
        /// Moving forward with no start-line crossing, the limit updates when it is at or behind
        /// the new position, for example 0.30 to 0.32. After crossing, it updates when the new
        /// position is at or before it, for example 0.98 to 0.01. Moving backwards mirrors both
        /// cases. When the window is lapped, the result is true.
        /// </summary>
        private bool IsSpawnLimitUpdatable(bool isPlayerGoingForward,
                                           float currentNormalizedDistance,
                                           float mainNormalizedDistance,
                                           float previousMainNormalizedDistance,
                                           bool isLapped)
        {
            bool hasMainNormalizedDistanceCrossedRacingLineStart = HasMainNormalizedDistanceCrossedRacingLineStart(isPlayerGoingForward, mainNormalizedDistance, previousMainNormalizedDistance);

            bool isPlayerGoingForwardAndSpawnLimitIsBehind = currentNormalizedDistance <= mainNormalizedDistance;
            bool isPlayerGoingForwardAndSpawnLimitIsAhead = mainNormalizedDistance <= currentNormalizedDistance;

            bool canUpdateSpawnLimit = !hasMainNormalizedDistanceCrossedRacingLineStart && isPlayerGoingForward && isPlayerGoingForwardAndSpawnLimitIsBehind
                                    || hasMainNormalizedDistanceCrossedRacingLineStart && isPlayerGoingForward && isPlayerGoingForwardAndSpawnLimitIsAhead
                                    || !hasMainNormalizedDistanceCrossedRacingLineStart && !isPlayerGoingForward && isPlayerGoingForwardAndSpawnLimitIsAhead
                                    || hasMainNormalizedDistanceCrossedRacingLineStart && !isPlayerGoingForward && isPlayerGoingForwardAndSpawnLimitIsBehind;

            if (canUpdateSpawnLimit)
            {
                return true;
            }

            // If there was a lap on the white line, the current normalized distance should be updated is the player is going forward.
            if (isLapped)
            {
                return !canUpdateSpawnLimit;
            }

            return false;
        }

        private bool IsTeleportRunning()
        {
            // The counter advances only while locked and only on calls made with a pending actor,
            // since ManageTrafficCarSpawn returns earlier otherwise.
            if (_isTeleportRunning)
            {
                _currentTeleportSanityCheckValue++;
            }
            else
            {
                _currentTeleportSanityCheckValue = 0;
            }

            // After 60 locked calls the tracked actor's lock is released and the actor is
            // despawned; returning true skips spawning on this call.
            if (_currentTeleportSanityCheckValue >= TELEPORT_SANITY_CHECK_THRESHOLD)
            {
                OnTeleportEnded(_trafficActorTeleporting.Key.EntityECS);
                DespawnCar(_trafficActorTeleporting.Key);
                _currentTeleportSanityCheckValue = 0;
                return true;
            }

            return _isTeleportRunning;
        }

        /// <summary>
        /// Counts consecutive calls on which the entity is off a valid route. The first such call
        /// stores 1, and the call whose count exceeds 60, the 61st, removes the entry and returns
        /// false. Returning to a valid route clears the count.
        /// </summary>
        private bool IsEntityValid(TrafficActor trafficActor)
        {
            if (!IsTrafficActorOnValidRoute(trafficActor.TrafficDynamicsModule.TrafficDynamics.EntityECS, _trafficLaneData.TrafficRanking))
            {
                if (!_entityDespawnValueMapping.ContainsKey(trafficActor.EntityECS))
                {
                    _entityDespawnValueMapping.Add(trafficActor.EntityECS, 1);
                }
                else
                {
                    _entityDespawnValueMapping[trafficActor.EntityECS] += 1;
                    if (_entityDespawnValueMapping[trafficActor.EntityECS] > DESPAWN_ACTOR_SANITY_CHECK_TIME_THRESHOLD)
                    {
                        _entityDespawnValueMapping.Remove(trafficActor.EntityECS);
                        return false;
                    }
                    return true;
                }
            }
            else if (_entityDespawnValueMapping.ContainsKey(trafficActor.EntityECS))
            {
                _entityDespawnValueMapping.Remove(trafficActor.EntityECS);
            }

            return true;
        }
    }
}

/*
 * Base for placers that position racers' vehicles at race start. After Initialize links a race
 * mode, racers are ranked into an array sized to that mode's racer count. Ranks are set one by one
 * through SetRacerInitialRank, or all at once by ComputeRacersInitialRank, which gives each racer
 * its index in the racers management module. Subclasses read racers by rank while running the
 * PlaceVehicles coroutine and compute spawn locations. Delete clears the ranking array and the
 * race mode link.
 */
using System;
using System.Collections;
using Drasario.Common;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Racer;
using UnityEngine;
using Logger = Drasario.Common.Logger;

namespace Drasario.Racing.Game.VehiclesPlacement
{
    public abstract class IRaceVehiclesPlacer : IDeletable
    {
        RaceMode _raceMode = null;
        protected RaceMode RaceMode => _raceMode;

        /// <summary>
        /// Slot i holds the racer starting at rank i; slots that are never set stay null.
        /// </summary>
        IRacer[] _racersInitialRankings = null;
        protected int RankedRacersCount {
            get{
                if(_racersInitialRankings == null) return 0;
                else return _racersInitialRankings.Length;
            }
        }

        public delegate void VehiclesPlacedEventHandler(IRaceVehiclesPlacer sender, bool isPlacementSuccessful);

        public abstract IEnumerator PlaceVehicles(VehiclesPlacedEventHandler vehiclesPlacedCallback);

        public virtual void Delete()
        {
            _raceMode = null;
            if(_racersInitialRankings != null)
            {
                Array.Clear(_racersInitialRankings, 0, _racersInitialRankings.Length);
                _racersInitialRankings = null;
            }
        }

        public void Initialize(RaceMode raceMode)
        {
            _raceMode = raceMode;
        }

        public void SetRacerInitialRank(IRacer racer, int initialRank)
        {
            // Initialize must have been called first, since _raceMode is read here without a null
            // check.
            IRacersManagementModule racersManagementModule = _raceMode.RacersManagementModule;

            if (racersManagementModule != null)
            {
                int racersCount = racersManagementModule.RacersCount;
                // The array is reallocated whenever the racer count differs from its length, which
                // drops all earlier ranks; going from 4 racers to 5, for example, gives a fresh
                // array of 5 empty slots.
                if (_racersInitialRankings == null || racersCount != _racersInitialRankings.Length)
                {
                    _racersInitialRankings = new IRacer[racersCount];
                }
            }
            else
            {
                Logger.LogError(GetType().Name, "A IRacersManagementModule is required");
            }

            if(initialRank < 0)
            {
                Logger.LogError(GetType().Name, "Try to add racer initial rank but get rank " + initialRank + ", Abort!");
                return;
            }

            // Valid ranks run from 0 to length - 1; with 4 racers, rank 4 is rejected here.
            if(initialRank > _racersInitialRankings.Length - 1)
            {
                Logger.LogError(GetType().Name, "The rank is too high " + initialRank + ", the max rank is " + (_racersInitialRankings.Length - 1));
                return;
            }
            // Putting a different racer on a taken rank replaces it after a warning, while setting
            // the same racer again is silent.
            if(_racersInitialRankings[initialRank] != null && _racersInitialRankings[initialRank] != racer)
            {
                Logger.LogWarning(GetType().Name, "Be careful ! You are overriding a racer at rank : " + initialRank);
            }
            
            _racersInitialRankings[initialRank] = racer;
        }

        public virtual void ComputeRacersInitialRank()
        {
            IRacersManagementModule racersManagementModule = _raceMode.RacersManagementModule;

            if (racersManagementModule != null)
            {
                int racersCount = racersManagementModule.RacersCount;
                // Ranks follow the module's racer order, so the racer at index 0 gets rank 0.
                for( int i = 0 ; i < racersCount ; ++i )
                {
                    SetRacerInitialRank(racersManagementModule.GetRacerAtIndex(i), i);
                }
            }
            else
            {
                Logger.LogError(GetType().Name, "A IRacersManagementModule is required");
            }
            
        }

        /// <summary>
        /// Returns null when no rank was ever set. racerRank is not range-checked here, so callers
        /// keep it below RankedRacersCount.
        /// </summary>
        protected IRacer GetRankedRacerByRank(int racerRank)
        {
            if(_racersInitialRankings == null)
            {
                Logger.LogError(GetType().Name, "There should be a IRaceCheckpointsManagementModule attached to the Race Mode");
                return null;
            }
            return _racersInitialRankings[racerRank];
        }

        public abstract bool TryGetRaceStartSpawnLocation(RacerPlacementData racerPlacementData, out Vector3 spawnPosition, out Vector3 spawnEulerAngles);
    }
}

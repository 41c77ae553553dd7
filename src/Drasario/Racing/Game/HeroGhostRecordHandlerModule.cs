/*
 * Records the hero's runs and, when the constructor flag asks for it, replays the hero's fastest
 * completed run as a ghost racer. At pre-start it finds the racers, ghost-record and, optionally,
 * add-ghost modules. It subscribes to race restart and finish and to racer generation and removal,
 * then requests a ghost built from the hero's vehicle save data. Generated hero and ghost racers
 * get record handlers, and the ghost starts deactivated. Each finish without giving up keeps the
 * hero's record bytes if they beat the best time so far and makes the ghost replay them, while
 * each restart restarts both handlers.
 */
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.Racing.Game;
using Drasario.Racing.Racer;
using Drasario.Racing.Vehicle.Save;
using UnityEngine;

namespace Drasario.Racing.Game
{
    public class HeroGhostRecordHandlerModule : IRaceModeModule
    {

        // Hero Vars
        private IRacer _hero;
        
        // Ghost Hero Vars
        private IRacer _heroGhost;
        private RacersManagementModule _racersManagementModule; // Module to fetch the hero vehicle actor
        private GhostRecordHandlerModule _ghostRecordHandlerModule; // Module that managing ghost record
        private AddGhostModule _addGhostModule; // Module to add ghosts in the game
        /// <summary>
        /// Set once by the constructor; when false, ghost racers are ignored and only the hero is
        /// recorded.
        /// </summary>
        private bool _addHeroGhost;
        
        /// <summary>
        /// Stays null until the first non-abandoned finish, so restarts do not replay the ghost
        /// before a record exists.
        /// </summary>
        private byte[] _heroGhostRecordData; // Record data saved of the best hero ghost (if one exist)
        
        /// <summary>
        /// Starts at float.MaxValue so the first finite record time always wins the comparison in
        /// OnRaceFinished.
        /// </summary>
        private float _bestRecordSavedTime = float.MaxValue;

        public HeroGhostRecordHandlerModule(IGameMode gameMode, bool addHeroGhost) : base(gameMode)
        {
            _addHeroGhost = addHeroGhost;
        } 
        
        
        public override void Delete()
        {
            // Unsubscribes from the racers module before dropping it, so later racer events no
            // longer reach this instance.
            base.Delete();
            
                        // Destroying managers
            if(_racersManagementModule != null)
            {
                _racersManagementModule.RacerGenerated -= OnRacerGenerated;
                _racersManagementModule.RacerRemoved -= OnRacerRemoved;
                _racersManagementModule = null;
            }

            _hero = null;
            
            _heroGhost = null;
            _ghostRecordHandlerModule = null;
            _addGhostModule = null;
            
            
            // Unregistering on events
            if (RaceMode != null)
            {
                // RaceFinished is only removed here; OnGameModeStop removes RestartRace alone.
                RaceMode.RestartRace -= OnRaceRestart;
                RaceMode.RaceFinished -= OnRaceFinished;
            }
        }
        
        
        
        public override void OnGameModePreStart(ref QueuedAsyncOperations gameModeRequiredOperations)
        {
            base.OnGameModePreStart(ref gameModeRequiredOperations);

            // Getting modules
            if(!GameMode.TryGetFirstModuleOfType<RacersManagementModule>(out _racersManagementModule))
            {
                IDrasarioLogger.LogError<RacingTags.Ghost>(GetType().Name, "This gameMode should have a RacerManagementModule");
            }
            
            if (!GameMode.TryGetFirstModuleOfType<GhostRecordHandlerModule>(out _ghostRecordHandlerModule))
            {
                IDrasarioLogger.LogError<RacingTags.Ghost>(GetType().Name, "This gameMode should have a GhostRecordHandlerModule");
            }
            
            if (_addHeroGhost && !GameMode.TryGetFirstModuleOfType<AddGhostModule>(out _addGhostModule))
            {
                IDrasarioLogger.LogError<RacingTags.Ghost>(GetType().Name, "This gameMode should have a AddGhostModule");
            }
            
            // Registering to events
            RaceMode.RestartRace += OnRaceRestart;
            RaceMode.RaceFinished += OnRaceFinished;
            // RacersManagementModule's add accessors keep a listener at most once, so
            // re-registering cannot double the callbacks.
            _racersManagementModule.RacerGenerated += OnRacerGenerated;
            _racersManagementModule.RacerRemoved += OnRacerRemoved;
            
            if (_addHeroGhost)
            {
                // We need the VehicleSaveData of the hero to create the ghost (for the skin and the upgrades used)
                VehicleSaveData vehicleSaveData = null;
                // When several predefined racers are marked as hero, the loop keeps the last one's
                // save data.
                foreach (var racerData in RaceMode.RaceModeData.PredefinedRacers)
                {
                    if (racerData.RacerCreationData.IsHero)
                    {
                        vehicleSaveData = racerData.VehicleSaveData;
                    }
                }

                if (vehicleSaveData == null)
                {
                    IDrasarioLogger.LogError<RacingTags.Ghost>("No hero racer datawas found can't create ghost");
                    // Returns without adding a ghost, but the subscriptions above stay in place.
                    return;
                }
            
                // Adding ghost to the racers list
                _addGhostModule.AddGhost(1, true, vehicleSaveData, ref gameModeRequiredOperations);
            }
        }
        
        
        public override void OnGameModeStop()
        {
            base.OnGameModeStop();
            RaceMode.RestartRace -= OnRaceRestart;
        }
        
        
        private void OnRacerGenerated(IRacer racer)
        {
            // The hero always gets a record handler, whatever the value of _addHeroGhost.
            if (racer.Data.RacerCreationData.IsHero)
            {
                _hero = racer;
                _ghostRecordHandlerModule.AddRecordHandler(racer);
                return;
            }

            if (!racer.Data.RacerCreationData.IsHeroGhost)
                return;
            
            if (!_addHeroGhost)
                return;
            
            _heroGhost = racer;
            _ghostRecordHandlerModule.AddRecordHandler(_heroGhost);
            // The ghost stays inactive until OnRaceFinished has a record to replay and activates
            // it.
            _heroGhost.VehicleActor.Deactivate();
        }

        /// <summary>
        /// The hero reference is cleared only when the hero itself is removed.
        /// </summary>
        private void OnRacerRemoved(IRacer racer)
        {
            if (racer.Data.RacerCreationData.IsHero)
            {
                _hero = null;
                // Removing the hero also removes the ghost's handler, because the ghost only
                // replays the hero's record.
                _ghostRecordHandlerModule.RemoveRecordHandler(racer);  
                if (_addHeroGhost)
                {
                    _ghostRecordHandlerModule.RemoveRecordHandler(_heroGhost);
                }
            }
        }

        private void OnRaceRestart()
        {
            if (_hero != null)
            {
                // We save the race every restart
                _ghostRecordHandlerModule.TryRestartHandlerForRacer( _hero, true, true);

                if (_addHeroGhost && _heroGhostRecordData != null)
                {
                    // The ghost is restarted only once a best record has been captured; the hero
                    // is restarted on every restart.
                    _ghostRecordHandlerModule.TryRestartHandlerForRacer(_heroGhost, false, false);
                }
            }
            
        }
        
        /// <summary>
        /// Example: the first finish at 62.5 s beats float.MaxValue and is kept; a later 64 s is
        /// ignored; a 60 s run replaces it and the ghost switches to that record.
        /// </summary>
        private void OnRaceFinished( bool playerGaveup, float progression)
        {
            if (_addHeroGhost && !playerGaveup)
            {
                // We keep the ghost record only if it is the fastest one
                float recordTime = _ghostRecordHandlerModule.GetRecordLastStepTimeInSeconds(_hero);
                if (recordTime < _bestRecordSavedTime)
                {
                    _bestRecordSavedTime = recordTime;
                    _heroGhostRecordData = _ghostRecordHandlerModule.GetRecordData(_hero);
                    _heroGhost.VehicleActor.Activate();
                    _ghostRecordHandlerModule.TryReadRecord( _heroGhost, _heroGhostRecordData, 1f);
                }
            }
        }
    }
}

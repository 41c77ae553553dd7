/*
 * Starts the end-of-race cinematic looping and requests the state end in the same call, so the FSM
 * moves on while the cinematic keeps running. Each DirectorEnded replays it, and the loop ends
 * when the race mode raises RestartRace or RaceStarted. The first player's global UI is hidden on
 * entry.
 */
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Common;
using Drasario.Core.Audio.FMOD;
using Drasario.Core.Game;
using Drasario.Game.Camera;
using Drasario.GCU3.Audio;
using Drasario.GCU3.Camera;
using Drasario.GCU3.Game;
using Drasario.GCU3.Race;
using Drasario.GCU3.Race.UI;
using Drasario.Racing.Actor;
using Drasario.Racing.Game;
using Drasario.Racing.Racer;
using FMOD.Studio;
using UnityEngine;
using UnityEngine.Playables;

namespace Drasario.GCU3.RaceMode
{
    using VehicleActor = Drasario.Racing.Actor.VehicleActor;
    public sealed class GCU3RaceEndCinematicState : IGameModeHierarchicalFsmState
    {
        private IGCU3RaceMode     _raceMode;
        
        private RaceCinematicEndGameModeModule _cameraModule;
        private RacersManagementModule         _racersManagementModule;

        /// <summary>
        /// Kept after the state ends so OnStartRace can stop the loop later.
        /// </summary>
        private RaceCinematicEnd _cinematicEnd;
        
        public GCU3RaceEndCinematicState(int stateId,
                                         IGameMode gameMode,
                                         bool waitForAnimationFinish,
                                         int nextStateId = int.MinValue)
            : base(stateId, gameMode, nextStateId)
        {
            gameMode.TryGetFirstModuleOfType(out _cameraModule);
            gameMode.TryGetFirstModuleOfType(out _racersManagementModule);

            if (gameMode is IGCU3RaceMode raceMode)
            {
                _raceMode = raceMode;
                // A restart and a fresh start both stop the looping cinematic through the same
                // handler.
                _raceMode.RestartRace += OnStartRace;
                _raceMode.RaceStarted += OnStartRace;
            }
        }

        public override void Delete()
        {
            if (_raceMode)
            {
                _raceMode.RestartRace -= OnStartRace;
                _raceMode.RaceStarted -= OnStartRace;
                _raceMode             =  null;
            }

            _cameraModule = null;

            if (_cinematicEnd)
            {
                _cinematicEnd.DirectorEnded -= OnDirectorEnded;
                _cinematicEnd               =  null;
            }

            _racersManagementModule = null;
            
            base.Delete();
        }

        public override void OnEnterState()
        {
            base.OnEnterState();
            
            if (_racersManagementModule != null)
            {
                IRacer firstPlayer = ((IRacersManagementModule)_racersManagementModule).GetFirstRacer(VehicleActor.ActorType.RacePlayer);
                if (firstPlayer != null && firstPlayer.View.GlobalUIGameObject)
                {
                    firstPlayer.View.GlobalUIGameObject.SetActive(false);
                }
            }
            
            // The camera module is used without a check, so it must have been found in the
            // constructor.
            _cinematicEnd = _cameraModule.RaceCinematicEnd;
            
            if (_cinematicEnd == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.RaceModes>("[GCU3RaceEndCinematicState] There is no end cinematic !");
                
                // A missing cinematic is logged and the state still ends, letting the FSM
                // continue.
                RequestStateEnd();
                return;
            }
                
            _cinematicEnd.DirectorEnded += OnDirectorEnded;
            _cinematicEnd.Play();
            
            // The end is requested right after Play, so the state does not wait for the cinematic.
            RequestStateEnd();
        }
        
        private void OnDirectorEnded()
        {
            // Replaying on each end makes the cinematic loop until OnStartRace unsubscribes.
            _cinematicEnd.Play();    
        }
        
        private void OnStartRace()
        {
            if (_cinematicEnd == null)
            {
                return;
            }
                
            // Unsubscribing before Stop keeps a DirectorEnded raised by the stop from starting the
            // cinematic again.
            _cinematicEnd.DirectorEnded -= OnDirectorEnded;
            _cinematicEnd.Stop();
        }
    }
}

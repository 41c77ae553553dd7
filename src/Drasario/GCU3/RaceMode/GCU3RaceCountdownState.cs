/*
 * Runs the race start countdown. Entering queues HandleStartCountdown through the priority
 * manager; when run, it stops music, starts each player's countdown camera, turns race HUDs on and
 * starts the CountdownModule. The state ends when that module raises CountdownFinished, and FSM
 * pause and resume are forwarded to it. Exiting stops the countdown cameras and hides the
 * countdown.
 */
using Drasario.Racing.Game;
using Drasario.Racing.Racer;

using System.Collections.Generic;
using Drasario.Core.Game;
using Drasario.GCU3.Audio;
using Drasario.GCU3.Camera;
using Drasario.GCU3.Game.PriorityManagement;
using System.Threading.Tasks;
using System.Threading;
using Drasario.Common;

namespace Drasario.GCU3.RaceMode
{
    public sealed class GCU3RaceCountdownState : IGameModeFsmState
    {
        private CountdownModule    _countdownModule;
        /// <summary>
        /// Buffer refilled with the player racers both at start and at exit, cleared before each
        /// fill.
        /// </summary>
        private List<IRacer>       _racers;
        
        private System.Action _startRequestedEvent;
        public event System.Action StartRequested
        {
            add
            {
                // Removing before adding keeps each handler subscribed at most once.
                _startRequestedEvent -= value;
                _startRequestedEvent += value;
            }

            remove
            {
                _startRequestedEvent -= value;
            }
        }

        public GCU3RaceCountdownState(int          stateId,
                                      IVehicleGameMode gameMode,
                                      int     nextStateId = int.MinValue)
            : base(stateId, gameMode, nextStateId)
        {
            // Without a CountdownModule nothing subscribes to CountdownFinished, and the later
            // start, hide, pause and resume calls all use this module without a check.
            if (gameMode.TryGetFirstModuleOfType(out CountdownModule countdownModule))
            {
                _countdownModule                  =  countdownModule;
                _countdownModule.CountdownFinished += OnCountDownFinished;
            }
            
            _racers = new();
        }

        public override void Delete()
        {
            if (_countdownModule != null)
            {
                _countdownModule.CountdownFinished -= OnCountDownFinished;
                _countdownModule                   =  null;
            }

            _startRequestedEvent = null;
            
            base.Delete();
        }

        public override void OnEnterState()
        {
            base.OnEnterState();
            
            BaseSceneSingleton<IGameManager>.Instance.GameSettingsContainer.TryGetSettings(out GCU3PriorityManagerSettings settings);

            // The countdown begins when the priority manager runs this request, so StartRequested
            // below may be raised before the countdown actually starts.
            BaseSceneSingleton<PriorityManager>.Instance.RequestTaskExecution(new PriorityRequest(settings.StartRaceCountdownPriorityParameters, HandleStartCountdown));

            _startRequestedEvent?.Invoke();
        }
        
        private async Task HandleStartCountdown(CancellationToken token)
        {
            // Music is stopped only when a music manager exists.
            if (BaseSceneSingleton<GCU3MusicManager>.HasInstance)
            {
                BaseSceneSingleton<GCU3MusicManager>.Instance.TryStopMusic(updateImmediate: false);
            }
            
            _racers.Clear();
            // The racers module is used without a check; GetPlayerRacers fills the just-cleared
            // buffer.
            GameMode.TryGetFirstModuleOfType(out RacersManagementModule racersManagementModule);
            ((IRacersManagementModule)racersManagementModule).GetPlayerRacers(ref _racers);
            
            foreach (IRacer racer in _racers)
            {
                // A racer whose vehicle has no countdown camera module still gets its HUD enabled.
                if (racer.VehicleActor.TryGetFirstModule(out CountdownCameraActorModule countdownCameraActorModule))
                {
                    countdownCameraActorModule.Start();
                }
                
                racer.View.EnableRaceHUD(true);
            }
            
            _countdownModule.StartCountdown();

            // The yield makes the method return a task for the priority request; the token is not
            // observed.
            await Task.Yield();
        }

        public override void OnExitState()
        {
            base.OnExitState();
            
            _racers.Clear();
            
            // Players are collected again instead of reusing the start list, so the stop calls
            // reach whoever is a player at exit.
            GameMode.TryGetFirstModuleOfType(out RacersManagementModule racersManagementModule);
            ((IRacersManagementModule)racersManagementModule).GetPlayerRacers(ref _racers);
            
            foreach (IRacer racer in _racers)
            {
                if (racer.VehicleActor.TryGetFirstModule(out CountdownCameraActorModule countdownCameraActorModule))
                {
                    countdownCameraActorModule.Stop();
                }
            }
            
            _countdownModule.HideCountdown();
        }

        public override void OnFsmPaused()
        {
            base.OnFsmPaused();
            // Forwarded so the countdown follows the FSM's pause and resume.
            _countdownModule.PauseCountdown();
        }

        public override void OnFsmResumed()
        {
            base.OnFsmResumed();
            _countdownModule.ResumeCountdown();
        }

        private void OnCountDownFinished()
        {
            // Ending here moves the FSM on once the countdown completes.
            RequestStateEnd();
        }
    }
}

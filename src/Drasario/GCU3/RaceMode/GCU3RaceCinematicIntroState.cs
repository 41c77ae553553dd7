/*
 * Plays the race intro cinematic with a skippable menu, then moves the camera or cameras to each
 * player's countdown start pose and waits for terrain streaming before ending the state. On entry
 * it either queues HandleStartCinematic through the priority manager or, when skipping on retry
 * after a restart, goes straight to HandleRestart. The director's stop callback is reached when
 * the timeline stops or the menu's skip stops it. It fades out, places the cameras, loads terrain,
 * requests the state end and fades back in. OnExitState and Delete undo the camera frame and menu
 * changes. _raceCinematicIntroMenu holds the menu only while it is subscribed or used as a
 * coroutine host.
 */
using Drasario.Racing.Actor.VehicleActor;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.Core.UI;
using Drasario.Game.Camera;
using Drasario.GCU3.Camera;
using Drasario.GCU3.Game;
using Drasario.GCU3.Race.UI;
using Drasario.GCU3.UI;
using Drasario.GCU3.Game.PriorityManagement;
using Drasario.Racing.Actor;
using Drasario.Racing.Controller;
using Drasario.Racing.Game;
using Drasario.Racing.Racer;
using Drasario.Terrain;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

namespace Drasario.GCU3.RaceMode
{
    using VehicleActor = Drasario.Racing.Actor.VehicleActor;
    public sealed class GCU3RaceCinematicIntroState : IGameModeFsmState
    {
        private IGCU3RaceMode     _raceMode;
        private TaskCompletionSource<object> _tcs;
        
        private RaceCinematicIntroGameModeModule _cameraModule;
        private RaceCinematicIntroMenuModule _raceCinematicMenuModule;
        private RacersManagementModule       _racersManagementModule;
        
        private RaceCinematicIntroMenu _raceCinematicIntroMenu;

        /// <summary>
        /// When true, an entry that follows a race restart skips the cinematic entirely and only
        /// places cameras and loads terrain.
        /// </summary>
        private bool _skipOnRetry;
        /// <summary>
        /// Set by the race mode's RestartRace event and read only in OnEnterState.
        /// </summary>
        private bool _raceRestarted;
        /// <summary>
        /// Duration passed to the fade manager for each fader request and release.
        /// </summary>
        private float _halfFadeLength = 0.1f;

        /// <summary>
        /// Reused player buffer, cleared before each fill so racers from an earlier call do not
        /// remain.
        /// </summary>
        private List<IRacer> _playerRacers;

        private System.Action _startRequestedEvent;
        /// <summary>
        /// Adding first removes the same handler, so a handler added twice is still invoked only
        /// once per raise.
        /// </summary>
        public event System.Action StartRequested
        {
            add
            {
                _startRequestedEvent -= value;
                _startRequestedEvent += value;
            }

            remove
            {
                _startRequestedEvent -= value;
            }
        }
        
        public GCU3RaceCinematicIntroState(int     stateId,
                                           IGameMode gameMode,
                                           bool skipOnRetry,
                                           float halfFadeLength,
                                           int     nextStateId = int.MinValue)
            : base(stateId, gameMode, nextStateId)
        {
            // A module that is not found leaves its field null; OnEnterState ends the state at
            // once when the menu or camera module is missing.
            gameMode.TryGetFirstModuleOfType(out _cameraModule);
            gameMode.TryGetFirstModuleOfType(out _raceCinematicMenuModule);
            gameMode.TryGetFirstModuleOfType(out _racersManagementModule);

            _playerRacers = new(2);
            
            // Restart tracking only exists for race modes; for any other game mode _raceRestarted
            // stays false and the cinematic path is always taken.
            if (gameMode is IGCU3RaceMode raceMode)
            {
                _raceMode           =  raceMode;
                _raceMode.RestartRace += OnRestartRace;
            }

            _skipOnRetry = skipOnRetry;
            _halfFadeLength = halfFadeLength;
        }

        public override void Delete()
        {
            if (_raceMode)
            {
                _raceMode.RestartRace -= OnRestartRace;
                _raceMode             =  null;
            }

            if (_raceCinematicIntroMenu)
            {
                _raceCinematicIntroMenu.SkipActionPerformed -= OnSkipActionPerformed;
                _raceCinematicIntroMenu                             = null;
            }

            // Disables the main camera frame so a state deleted mid-cinematic does not leave it
            // enabled.
            PopCamera();
            _cameraModule = null;
            _raceCinematicMenuModule = null;
            _racersManagementModule = null;
            _startRequestedEvent = null;
            _tcs = null;
            _playerRacers?.Clear();
            _playerRacers = null;
            
            base.Delete();
        }

        public override void OnEnterState()
        {
            base.OnEnterState();

            // The skipped-retry path does not show the menu, raise StartRequested or go through
            // the priority manager.
            if (_skipOnRetry && _raceRestarted)
            {
                HandleRestart();
                return;
            }
            
            // Without the menu module or a cinematic to play, the state ends at once and
            // StartRequested is not raised.
            if (_raceCinematicMenuModule == null || _cameraModule == null || _cameraModule.RaceCinematicIntro == null)
            {
                RequestStateEnd();
                return;
            }
            
            _startRequestedEvent?.Invoke();
            
            //Start the race cinematic intro
            
            BaseSceneSingleton<IGameManager>.Instance.GameSettingsContainer.TryGetSettings(out GCU3PriorityManagerSettings settings);

            // The cinematic starts when the priority manager runs this request under the intro
            // priority parameters, not during this call, so StartRequested above is raised first.
            PriorityRequest request = new(settings.StartRaceIntroCinematicPriorityParameters,
                                          HandleStartCinematic);

            BaseSceneSingleton<PriorityManager>.Instance.RequestTaskExecution(request);
        }

        /// <summary>
        /// Shows the cinematic camera and menu; the yield only makes the method return a task for
        /// the priority request, and the token is not observed.
        /// </summary>
        private async Task HandleStartCinematic(CancellationToken token)
        {
            PushCamera();
            PushInterface();

            await Task.Yield();
        }

        /// <summary>
        /// async void, so OnEnterState returns at once while camera placement and terrain loading
        /// continue over later frames.
        /// </summary>
        private async void HandleRestart()
        {
            // The menu is fetched but never shown here; LoadTerrain needs it as the MonoBehaviour
            // that runs the coroutine.
            _raceCinematicIntroMenu = ((IGameModePrefabSpawnerModule<RaceCinematicIntroMenu>)_raceCinematicMenuModule).PrefabInstance;
            
            await PlaceCameraAtCountdownStartPosition();
            await LoadTerrain();
            
            RequestStateEnd();
            
            // Releases a fader request held under the race mode as owner, so the screen fades back
            // in only after terrain is loaded and the state end requested.
            await BaseSceneSingleton<GCU3FadeManager>.Instance.UnregisterFaderRequest(_raceMode, _halfFadeLength);
            
            // Cleared afterwards because no skip subscription was made on this path.
            _raceCinematicIntroMenu = null;
        }
        
        private async Task LoadTerrain()
        {
            // Coroutines need a MonoBehaviour host, and the menu supplies one. _tcs is set first:
            // the coroutine completes it, even when the streaming is done as it starts.
            _tcs = new TaskCompletionSource<object>();
            _raceCinematicIntroMenu.StartCoroutine(WaitForTerrainCoroutine());
            await _tcs.Task;
            _tcs = null;
        }

        public override void OnExitState()
        {
            // The menu and player UI are restored before the camera frame is disabled.
            PopInterface();
            PopCamera();

            base.OnExitState();
        }

        private void PushCamera()
        {
            BaseSceneSingleton<CameraManager>.Instance.GetMainFrame().Enable(true);

            if (_cameraModule != null && _cameraModule.RaceCinematicIntro != null)
            {
                _cameraModule.RaceCinematicIntro.gameObject.SetActive(true);
                // Play and Stop receive the same OnPlayableDirectorStopped callback, so the
                // wrap-up steps are kept in a single method.
                _cameraModule.RaceCinematicIntro.Play(OnPlayableDirectorStopped);
            }
        }

        private void PushInterface()
        {
            _raceCinematicIntroMenu = ((IGameModePrefabSpawnerModule<RaceCinematicIntroMenu>)_raceCinematicMenuModule).PrefabInstance;
            // Subscribed here and removed in PopInterface or Delete, so a skip only acts while the
            // menu is shown.
            _raceCinematicIntroMenu.SkipActionPerformed += OnSkipActionPerformed;
            ((IMenu)_raceCinematicIntroMenu).Show();
            

            if (_racersManagementModule != null)
            {
                // Only the first RacePlayer racer's global UI is hidden; PopInterface looks up
                // that same first racer to show it again.
                IRacer firstPlayer = ((IRacersManagementModule)_racersManagementModule).GetFirstRacer(VehicleActor.ActorType.RacePlayer);
                if (firstPlayer != null && firstPlayer.View.GlobalUIGameObject)
                {
                    firstPlayer.View.GlobalUIGameObject.SetActive(false);
                }
            }
        }

        private void StopDirector()
        {
            if (_cameraModule != null && _cameraModule.RaceCinematicIntro != null)
            {
                // Deactivating the director's object after stopping also hides the cinematic.
                _cameraModule.RaceCinematicIntro.Stop(OnPlayableDirectorStopped);
                _cameraModule.RaceCinematicIntro.gameObject.SetActive(false);
            }
        }

        private void PopCamera()
        {
            // The HasInstance check lets this run from Delete or OnExitState when no camera
            // manager exists.
            if (BaseSceneSingleton<CameraManager>.HasInstance)
            {
                CameraManagerFrame mainFrame = BaseSceneSingleton<CameraManager>.Instance.GetMainFrame();

                if (mainFrame != null)
                {
                    mainFrame.Enable(false);
                }
            }
        }
        
        private void PopInterface()
        {
            if (_raceCinematicIntroMenu)
            {
                _raceCinematicIntroMenu.SkipActionPerformed -= OnSkipActionPerformed;
                ((IMenu)_raceCinematicIntroMenu).Hide();
                _raceCinematicIntroMenu = null;
            }
            
            if (_racersManagementModule != null)
            {
                IRacer firstPlayer = ((IRacersManagementModule)_racersManagementModule).GetFirstRacer(VehicleActor.ActorType.RacePlayer);

                if (firstPlayer != null && firstPlayer.View.GlobalUIGameObject)
                {
                    firstPlayer.View.GlobalUIGameObject.SetActive(true);
                }
            }
        }
        
        /// <summary>
        /// With one player the main frame's camera is moved directly; with any other count the main
        /// frame is disabled and each player's own split frame is positioned and enabled. Each
        /// player's racing camera module and race HUD are disabled first in both cases.
        /// </summary>
        private async Task PlaceCameraAtCountdownStartPosition()
        {
            _playerRacers.Clear();
            ((IRacersManagementModule)_racersManagementModule).GetPlayerRacers(ref _playerRacers);
                
            CameraManagerFrame mainFrame = BaseSceneSingleton<CameraManager>.Instance.GetMainFrame();
                
            //Handle solo player
            if (_playerRacers.Count == 1)
            {
                UnityEngine.Camera actorCamera = mainFrame.Camera;
                    
                IRacer player = _playerRacers[0];
                IVehicleActor vehicleActor = player.VehicleActor;
                    
                ((ICameraModule)player.View.RacingCamera).DisableModule();
                player.View.EnableRaceHUD(false);
                    
                // The countdown camera module computes the start pose from the player and race
                // mode; the pose is written straight onto the camera transform.
                vehicleActor.TryGetFirstModule(out CountdownCameraActorModule countdownCameraActorModule);
                    
                countdownCameraActorModule.Camera.TryGetStartCameraPosition(player,
                                                                            _raceMode,
                                                                            out Vector3 pos,
                                                                            out Quaternion rot);

                actorCamera.transform.SetPositionAndRotation(pos, rot);
                // Solo play returns without any frame wait.
                return;
            }
                
            // A count of zero also lands here: the main frame is disabled and the wait runs, but
            // no frame is enabled afterwards.
            mainFrame.Enable(false);
            
            //Wait 16 frames before enabling player cameras
            for (int i = 0; i < 16; i++)
            {
                // Each Task.Yield resumes on a later update, so sixteen yields pass before the
                // split frames are positioned and enabled.
                await Task.Yield();
            }
            
            foreach (IRacer player in _playerRacers)
            {
                ((ICameraModule)player.View.RacingCamera).DisableModule();
                player.View.EnableRaceHUD(false);
                    
                player.VehicleActor.TryGetFirstModule(out CountdownCameraActorModule countdownCameraActorModule);
                    
                countdownCameraActorModule.Camera.TryGetStartCameraPosition(player,
                                                                            _raceMode,
                                                                            out Vector3 pos,
                                                                            out Quaternion rot);
                    
                // player.Id indexes the split-screen layer table, so an id of 1 reads
                // LAYERS_BY_SPLIT[1] and every id must fall within its range.
                string playerLayer       = RacerView.LAYERS_BY_SPLIT[player.Id];
                
                // The player's frame is looked up by that layer name.
                CameraManagerFrame frame = BaseSceneSingleton<CameraManager>.Instance.GetFrame(playerLayer, false);
                
                frame.Camera.transform.SetPositionAndRotation(pos, rot);
                frame.Enable(true);
            }
        }
        
        //Terrain Streamer callbacks
        private IEnumerator WaitForTerrainCoroutine()
        {
            // A completion source is only created when none exists, so the one LoadTerrain awaits
            // is the one completed below.
            _tcs ??= new TaskCompletionSource<object>();
            
            yield return new TerrainLoaderSingleton.WaitStreamingDone();

            // Completing the source resumes LoadTerrain's await.
            _tcs.SetResult(null);
        }
        
        private void OnRestartRace()
        {
            // Only marks the restart; the skip takes effect on the next OnEnterState.
            _raceRestarted = true;
        }

        private void OnSkipActionPerformed()
        {
            // A skip only stops the director; the rest of the wrap-up is left to the stop
            // callback.
            StopDirector();
        }
        
        /// <summary>
        /// async void, so the director callback returns at once. The steps then run in order: hide
        /// the menu, wait for the fade-out registered with this state as owner, place cameras, wait
        /// for terrain, request the end and release the fade, so the camera moves and streaming
        /// happen while the screen is covered.
        /// </summary>
        private async void OnPlayableDirectorStopped(PlayableDirector director)
        {
            ((IMenu)_raceCinematicIntroMenu).Hide();

            await BaseSceneSingleton<GCU3FadeManager>.Instance.RegisterFaderRequest(this, _halfFadeLength);
            
            await PlaceCameraAtCountdownStartPosition();
            await LoadTerrain();
            
            // The end is requested before the fade is released, so the fade-in follows the state
            // end request.
            RequestStateEnd();
            
            await BaseSceneSingleton<GCU3FadeManager>.Instance.UnregisterFaderRequest(this, _halfFadeLength);
        }
    }
}

/*
 * Runs in-race radio stations through the scene's music manager on one music layer. Pre-start
 * copies the game mode's stations and appends an optional silent station. It picks the starting
 * station and song, and retains the song banks. Start either plays at once or waits for the
 * race-start event and a delay. LateUpdate turns player radio inputs into next/previous switches.
 * When a song ends on the radio layer, MusicStopped advances to the next song in the shuffled
 * list. Stop and Delete stop playback, cancel a pending delayed start and release the banks.
 */
#nullable enable

using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Audio.FMOD;
using Drasario.Core.FileSystem;
using Drasario.Core.Game;
using Drasario.GCU3.Audio;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.InputController;
using Drasario.Racing.Game;
using Drasario.Racing.Racer;
using FMOD;
using FMOD.Studio;
using FMODUnity;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Drasario.GCU3.Game.Radio
{
    public sealed class RadioGameModeModule : IGameModeModule
    {
        #region Attributes
        private RadioGameModeModuleParameters _parameters;

        /// <summary>
        /// Kept after pre-start so race restarts can re-read the starting radio and
        /// StartFromBeginning.
        /// </summary>
        private GameModeRadioData _radioData;

        /// <summary>
        /// The game mode's stations in order, with the silent station appended last when it
        /// resolves; null until pre-start succeeds.
        /// </summary>
        private List<RadioDescription>? _radios;

        private int _currentRadioIndex;

        /// <summary>
        /// Stays -1 when no silent radio resolves, so no station is then treated as silent by
        /// SwitchToRadio.
        /// </summary>
        private int _silentRadioIndex = -1;

        private int _currentSongIndex;

        /// <summary>
        /// Shuffled song list of the current station; _currentSongIndex indexes into it and wraps
        /// around as songs end.
        /// </summary>
        private List<SongDescription>? _currentSongs;

        /// <summary>
        /// The list whose song banks are currently held; RetainSongBanks compares against it by
        /// reference.
        /// </summary>
        private List<SongDescription>? _retainedSongs;

        /// <summary>
        /// Set only at the end of a complete pre-start, so CurrentRadio, CurrentSong and
        /// OnGameModeStart do nothing when there were no stations.
        /// </summary>
        private bool _isInitialized;

        private FMODEventHandler? _radioSwitchEventHandler;

        private FMODEventHandler? _radioOffEventHandler;

        /// <summary>
        /// Non-null only while OnRaceStarted is waiting out its start delay; cancelling, disposing
        /// or nulling it stops that pending start.
        /// </summary>
        private CancellationTokenSource? _cancellationTokenSource;

        private List<GCU3VehicleInputController>? _inputControllers;

        // Events
        private Action<RadioDescription, SongDescription?>? _radioChangedEvent;
        private Action<SongDescription, RadioDescription?>? _songStartedEvent;
        #endregion

        #region Properties
        public List<RadioDescription>? Radios => _radios;

        public RadioDescription? CurrentRadio
        {
            get
            {
                if (!_isInitialized)
                    return null;

                return _radios![_currentRadioIndex];
            }
        }

        public SongDescription? CurrentSong
        {
            get
            {
                if (!_isInitialized || _currentSongIndex >= _currentSongs!.Count)
                    return null;

                return _currentSongs[_currentSongIndex];
            }
        }

        public override bool HasLateUpdate => true;
        #endregion

        #region Events
        public event Action<RadioDescription, SongDescription?> RadioChanged
        {
            // Removing before adding means a handler subscribed twice is still called once per
            // event.
            add { _radioChangedEvent -= value; _radioChangedEvent += value; }
            remove { _radioChangedEvent -= value; }
        }

        public event Action<SongDescription, RadioDescription?> SongStarted
        {
            add { _songStartedEvent -= value; _songStartedEvent += value; }
            remove { _songStartedEvent -= value; }
        }
        #endregion

        #region Constructors
        public RadioGameModeModule(IGameMode gameMode, RadioGameModeModuleParameters parameters) : base(gameMode) 
        {
            _parameters = parameters;
        }
        #endregion

        #region Destructors
        public override void Delete()
        {
            // Passing null releases every bank retained for the current song list.
            RetainSongBanks(null);

            _parameters = null!;

            if (_radios != null)
            {
                _radios.Clear();
                _radios = null!;
            }

            if (GameMode != null)
            {
                var raceMode = GameMode as IGCU3RaceMode;
                if (raceMode != null)
                {                    
                    raceMode.RaceStarted    -= OnRaceStarted;
                    raceMode.RestartRace    -= OnRaceRestarted;
                    raceMode.RaceFinished   -= OnRaceFinished;                    
                }                
            }

            if (_radioSwitchEventHandler != null)
            {
                _radioSwitchEventHandler.Delete();
                _radioSwitchEventHandler = null;
            }

            if (_radioOffEventHandler != null)
            {
                _radioOffEventHandler.Delete();
                _radioOffEventHandler = null;
            }

            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Dispose();
                _cancellationTokenSource = null;
            }

            if (_inputControllers != null)
            {
                _inputControllers.Clear();
                _inputControllers = null;
            }

            _radioChangedEvent  = null;
            _songStartedEvent   = null;

            base.Delete();
        }
        #endregion

        #region GameModeEvents
        public override void OnGameModePreStart(ref QueuedAsyncOperations gameModeRequiredOperations)
        {
            base.OnGameModePreStart(ref gameModeRequiredOperations);

            if (_parameters == null)
                return;

            // Without radio data from the game mode, the module stays uninitialized and every
            // later step is skipped.
            if (GameMode.Data is not IRadioDataProvider radioDataProvider || radioDataProvider.RadioData == null)
                return;

            _radioData = radioDataProvider.RadioData;

            var radios = _radioData.Radios;
            // GameModeRadioData leaves Radios null when no id resolves.
            if (radios == null || radios.Count <= 0)
                return;
            
            _radios = new List<RadioDescription>();
            _radios.AddRange(radios);

            //Add silent radio
            var silentRadioId = _parameters.SilentRadioUniqueId;
            if(RadioCatalog.TryRetrieveDescription(in silentRadioId, out RadioDescription silentRadio))
            {
                // Count is read before Add, so the silent station always takes the last index.
                _silentRadioIndex = _radios.Count;
                _radios.Add(silentRadio);
            }            

            var eventRef = _parameters.RadioSwitchSoundEventRef;
            if (!eventRef.IsNull)
            {
                _radioSwitchEventHandler = new FMODEventHandler();
                _radioSwitchEventHandler.TryCreateInstance(in eventRef, GameMode.transform);
            }

            eventRef = _parameters.RadioOffSoundEventRef;
            if (!eventRef.IsNull)
            {
                _radioOffEventHandler = new FMODEventHandler();
                _radioOffEventHandler.TryCreateInstance(in eventRef, GameMode.transform);
            }

            // Unity's integer Random.Range excludes its upper bound, so the pick lies in
            // 0..Count-2. With 4 stations the pick is 0, 1 or 2; with one station Range(0, 0)
            // yields 0. A starting radio found in the list overrides this pick.
            var startingInt  = _parameters.RandomRadioAtStart ? UnityEngine.Random.Range(0, _radios.Count - 1) : 0;
            _currentRadioIndex = _radioData.StartingRadio != null && _radios.Contains(_radioData.StartingRadio)
                                ? _radios.IndexOf(_radioData.StartingRadio)
                                : startingInt;

            _currentSongs = _radios[_currentRadioIndex].Songs;
            // The starting song is searched after the shuffle, so its index refers to the shuffled
            // order.
            Drasario.Core.Maths.RandomTools.Shuffle(ref _currentSongs);
            _currentSongIndex = _radioData.StartingSong != null && _currentSongs.Contains(_radioData.StartingSong) ? _currentSongs.IndexOf(_radioData.StartingSong)
                                                                                                                   : 0;

            RetainSongBanks(_currentSongs);

            _isInitialized = true;
        }

        public override void OnGameModeStart()
        {
            base.OnGameModeStart();

            if (!_isInitialized)
                return;

            var raceMode = GameMode as IGCU3RaceMode;
            if (raceMode != null)
            {
                // In race modes, playback waits for RaceStarted and its delay rather than starting
                // here.
                raceMode.RaceStarted    += OnRaceStarted;
                raceMode.RestartRace    += OnRaceRestarted; 
                raceMode.RaceFinished   += OnRaceFinished;                
            }
            else // Practice / Rivals versus / Solo
            {
                StartRadio(_radioData!.StartFromBeginning);
            }

            if (GameMode.TryGetFirstModuleOfType<RacersManagementModule>(out var racersManagementModule))
            {
                List<IRacer> playerRacers = new List<IRacer>();
                racersManagementModule.GetPlayerRacers(ref playerRacers);

                // Collects each player vehicle's input controller once, so LateUpdate can poll it
                // for radio switch requests.
                _inputControllers = new List<GCU3VehicleInputController>(playerRacers.Count);

                foreach (var playerRacer in playerRacers)
                {
                    var radioInputController = playerRacer.VehicleActor!.VehicleInputControllerActorModule.InputController as GCU3VehicleInputController;

                    if (radioInputController != null && !_inputControllers.Contains(radioInputController))
                        _inputControllers.Add(radioInputController);
                }
            }
        }

        public override void LateUpdate(float deltaTime)
        {
            base.LateUpdate(deltaTime);

            if (_inputControllers == null)
                return;

            // The loop stops at the first request, so presses from several players cause at most
            // one switch per frame. For each controller, Next is checked before Previous.
            foreach (var inputController in _inputControllers)
            {
                if (inputController.RadioNext.SwitchResquested)
                {
                    SwitchToNextRadio();
                    break;
                }
                else if (inputController.RadioPrevious.SwitchResquested)
                {
                    SwitchToPreviousRadio();
                    break;
                }
            }
        }

        public override void OnGameModeStop()
        {
            if (_isInitialized)
            {
                // Stopping at game mode end plays no switch-off sound.
                StopRadio(false);

                _isInitialized = false;
            }

            RetainSongBanks(null);

            base.OnGameModeStop();
        }
        #endregion

        #region Radio functions
        public void StartRadio(bool playSongFromBeginning = false)
        {
            // Listening to MusicStopped makes each finished radio song chain into the next one.
            if (BaseSceneSingleton<GCU3MusicManager, SingletonNotAutoCreatable>.HasInstance)
                BaseSceneSingleton<GCU3MusicManager, SingletonNotAutoCreatable>.Instance.MusicStopped += OnMainMusicInstanceStopped;

            _radioSwitchEventHandler?.TryStart();

            var radio = _radios![_currentRadioIndex];
            var song  = _currentSongs![_currentSongIndex];
            
            // A song started here plays from a random position unless the caller asks for the
            // beginning.
            PlaySong(song, playSongFromBeginning);

            _radioChangedEvent?.Invoke(radio, song);
        }

        public void StopRadio(bool playSwitchOffSound)
        {
            if (BaseSceneSingleton<GCU3MusicManager, SingletonNotAutoCreatable>.HasInstance)
            {
                var gcu3MusicManager = BaseSceneSingleton<GCU3MusicManager, SingletonNotAutoCreatable>.Instance;

                if (_radioOffEventHandler != null && playSwitchOffSound)
                    _radioOffEventHandler.TryStart();

                // The handler is removed before the stop request, so any MusicStopped raised from
                // here on no longer advances the playlist.
                gcu3MusicManager.MusicStopped -= OnMainMusicInstanceStopped;
                gcu3MusicManager.TryStopMusic(_parameters.RadioMusicLayer, false);
            }
        }

        public void SwitchToNextRadio()
        {
            _currentRadioIndex++;
            // Wraps past the end: with 4 stations, index 3 becomes 4 and then 0.
            _currentRadioIndex %= _radios!.Count;

            SwitchToRadio(_currentRadioIndex);
        }

        public void SwitchToPreviousRadio()
        {
            _currentRadioIndex--;

            // Wraps below zero to the last station, which is the silent one when it resolved.
            if(_currentRadioIndex < 0)
                _currentRadioIndex = _radios!.Count - 1;

            SwitchToRadio(_currentRadioIndex);
        }

        private void SwitchToRadio(int radioIndex)
        {
            // Cancels a pending delayed race start, so OnRaceStarted exits instead of restarting
            // the radio after this switch.
            if (_cancellationTokenSource != null)
                _cancellationTokenSource.Cancel();

            // Every switch reshuffles the target station's songs and starts from the first
            // shuffled song.
            _currentSongs = _radios![radioIndex].Songs;
            Drasario.Core.Maths.RandomTools.Shuffle(ref _currentSongs);
            _currentSongIndex = 0;

            RetainSongBanks(_currentSongs);

            // The silent station stops playback with the off sound and reports a RadioChanged with
            // no song; other stations restart playback with the switch sound.
            if (radioIndex != _silentRadioIndex)
            {
                StartRadio(false);
            }
            else
            {
                StopRadio(true);
                _radioChangedEvent?.Invoke(_radios[_currentRadioIndex], null);
            }
        }

        private void RetainSongBanks(List<SongDescription>? songs)
        {
            // The same list instance needs no change, so the retain/release calls are skipped.
            if (songs == _retainedSongs)
                return;

            if (!BaseSceneSingleton<GCU3MusicManager, SingletonNotAutoCreatable>.HasInstance)
                return;

            var gcu3MusicManager = BaseSceneSingleton<GCU3MusicManager, SingletonNotAutoCreatable>.Instance;

            // New banks are retained before old ones are released, so a bank used by both lists is
            // not released in between.
            if (songs != null)
            {
                foreach (var song in songs)
                    gcu3MusicManager.RetainMusicBank(song.DefaultEventRef);
            }

            if (_retainedSongs != null)
            {
                foreach (var song in _retainedSongs)
                    gcu3MusicManager.ReleaseMusicBank(song.DefaultEventRef);
            }

            // Not reached when no music manager exists, so _retainedSongs then keeps its previous
            // value.
            _retainedSongs = songs;
        }

        private void PlaySong(SongDescription song, bool startFromBeginning)
        {
            // The start position is a fraction of the song: with min 0.2 and max 0.6 the song
            // starts somewhere between 20% and 60% of its length.
            float initialPosition = startFromBeginning ? 0f : UnityEngine.Random.Range(_parameters.MinRandomStartPercentage, _parameters.MaxRandomStartPercentage);

            if (BaseSceneSingleton<GCU3MusicManager, SingletonNotAutoCreatable>.HasInstance)
            {
                GCU3MusicManager gcu3MusicManager = BaseSceneSingleton<GCU3MusicManager, SingletonNotAutoCreatable>.Instance;

                // SongStarted fires only when the manager reports that the song played. It reads
                // the current indices, which match the song passed in by every caller here.
                if (gcu3MusicManager.TryPlayMusic(_parameters.RadioMusicLayer, song.DefaultEventRef, startPercentage: initialPosition).Played())
                    _songStartedEvent?.Invoke(_currentSongs![_currentSongIndex], _radios![_currentRadioIndex]);
            }
        }
        #endregion

        #region Event handling
        private async void OnRaceStarted()
        {
            // Counts down the delay by subtracting each frame's Time.deltaTime after yielding.
            // With a 6 s delay at 60 fps, the loop runs about 360 times.
            float rest = _parameters.StartDelayForRaceInS;

            _cancellationTokenSource = new CancellationTokenSource();

            while (rest > 0f)
            {
                // A restart or finish disposes and nulls the source, which ends the wait here.
                if (_cancellationTokenSource == null)
                    return;

                if (_cancellationTokenSource.IsCancellationRequested)
                {
                    _cancellationTokenSource.Dispose();
                    _cancellationTokenSource = null;
                    return;
                }

                await Task.Yield();

                rest -= Time.deltaTime;
            }

            // Reaching this with the source still set means nothing cancelled the wait, so the
            // radio starts.
            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Dispose();
                _cancellationTokenSource = null;

                StartRadio(_radioData!.StartFromBeginning);
            }
        }

        /// <summary>
        /// Stops playback and drops any pending delayed start; playback resumes only on the next
        /// RaceStarted.
        /// </summary>
        private void OnRaceRestarted()
        {
            StopRadio(false);

            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Dispose();
                _cancellationTokenSource = null;
            }

            // Same start-station choice as pre-start, but the song list is not reshuffled.
            var startingInt  = _parameters.RandomRadioAtStart ? UnityEngine.Random.Range(0, _radios!.Count - 1) : 0;
            _currentRadioIndex = _radioData!.StartingRadio != null && _radios.Contains(_radioData.StartingRadio)
                                ? _radios.IndexOf(_radioData.StartingRadio)
                                : startingInt;
            _currentSongs = _radios[_currentRadioIndex].Songs;
            RetainSongBanks(_currentSongs);
            // Restarts from the first song of the list rather than the configured starting song.
            _currentSongIndex = 0;
        }

        private void OnRaceFinished(bool playerGaveUp, float value)        
        {
            StopRadio(false);

            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Dispose();
                _cancellationTokenSource = null;
            }
        }

        private void OnMainMusicInstanceStopped(byte layer, EventInstance musicInstance)
        {
            // Stops on other music layers are ignored.
            if (layer != _parameters.RadioMusicLayer)
                return;

            _currentSongIndex++;
            // Wraps to the first song: with 5 songs, index 4 becomes 0.
            _currentSongIndex %= _currentSongs!.Count;

            var song = _currentSongs[_currentSongIndex];

            // Songs after the first always start from the beginning.
            PlaySong(song, true);
        }
        #endregion
    }
}

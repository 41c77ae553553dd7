/*
 * Defines the data a race game mode receives, helpers that turn a race into the scene list to
 * load, and the race mode that runs the race from start to stop. RaceModeData holds the race, a
 * set of flag parameters, optional setting overrides and the racers created beforehand, and counts
 * local heroes, local AI and remote racers once, in its constructor. RaceModeHelpers finds a
 * race's topology and builds the scene path that matches the current track quality. RaceMode works
 * in stages. Pre-start queues async loads of the view settings and the race settings. Start builds
 * checkpoints, hands them and the lap count to the racers module, reorders the grid, sets up
 * graphics and starts the state machine. Post-stop drops cached modules, event subscribers and the
 * view settings asset.
 */
using Cinemachine;
using Drasario.Common;
using Drasario.Common.Quality;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Core.Game;
using Drasario.Core.UI;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Camera;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Game.VehiclesPlacement;
using Drasario.Racing.Game;
using Drasario.Racing.Inputs;
using Drasario.Racing.Quality;
using Drasario.Racing.Racer;
using Drasario.RacingLine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.Playables;
using Drasario.Racing.Audio;
using Logger = Drasario.Common.Logger;

namespace Drasario.Racing.Game
{
    /// <summary>
    /// A collection of common preset data parameter for race mode
    /// </summary>
    public static class RaceDataPresets
    {
        /// <summary>
        /// The parameters are bit flags, so presets are built by OR-ing flags together; the default
        /// enables only the automatic cinematic start.
        /// </summary>
        public static RaceModeDataParameters Default = RaceModeDataParameters.CinematicAutoStart;
        /// <summary>
        /// Static field initializers run in textual order, so Default is already set when this line
        /// runs; if it were declared below this field, its flags would be missing here.
        /// </summary>
        public static RaceModeDataParameters SynchronousMultiplayer = Default | RaceModeDataParameters.ForbidCinematicSkip | RaceModeDataParameters.NoRewind | RaceModeDataParameters.NoInRaceRetry | RaceModeDataParameters.NoPause;
    } 

    /// <summary>
    /// Project overrides for a race; the values are set only by the constructor and are read-only
    /// afterwards.
    /// </summary>
    public class RaceSettingsOverride
    {
        /// <summary>
        /// Only a positive value overrides the lap count: GetLapCount falls back to
        /// RaceModeSettings.LapCount for -1, 0 or any negative value.
        /// </summary>
        private int _lapCount = -1;
        private bool _enableCollisions = true;
        private bool _showRacingLine = true;

        public int LapCount => _lapCount;
        public bool EnableCollisions => _enableCollisions; 
        public bool ShowRacingLine => _showRacingLine;

        public RaceSettingsOverride(int lapCount, bool enableCollisions, bool showRacingLine) 
        {
            _lapCount = lapCount;
            _enableCollisions = enableCollisions;
            _showRacingLine = showRacingLine;
        }
    }

    /// <summary>
    /// The data that is transmit to a rdace game mode that defines its behaviour
    /// </summary>
    public class RaceModeData : IGameModeData, IDeletable
    {
        /// <summary>
        /// The race as data
        /// </summary>
        private IRace _race;

        /// <summary>
        /// The list of all predefined racers and players that were already instantiated
        /// If null, the racers will be instantiated by the race mode
        /// </summary>
        private List<IRacerData> _predefinedRacers;

        /// <summary>
        /// The race settings overriden by the project
        /// </summary>
        private RaceSettingsOverride _raceSettingsOverride;

        /// <summary>
        /// Any data relative to the GameMode and its implementation that can be transmit
        /// </summary>
        private IGameModeData _extraCustomData;

        /// <summary>
        /// The race as data 
        /// </summary>
        public IRace Race { get => _race; set => _race = value; }

        /// <summary>
        /// The race settings overriden by the project
        /// </summary>
        public RaceSettingsOverride RaceSettingsOverride => _raceSettingsOverride;

        /// <summary>
        /// Any data relative to the GameMode and its implementation that can be transmit
        /// </summary>
        public IGameModeData ExtraCustomData => _extraCustomData;

        /// <summary>
        /// The list of all players racers and opponents that already have instantiated vehicles
        /// Set to null if you want the race mode to instantiate the vehicles by itself
        /// </summary>
        public List<IRacerData> PredefinedRacers { get => _predefinedRacers; set => _predefinedRacers = value; }

        /// <summary>
        /// The modifiers that will be applied to the race
        /// </summary>
        public RaceModeDataParameters Parameters => _parameters;

        /// <summary>
        /// If parameters is null, the default preset stays in place. Omitting the racers produces
        /// an empty params array and so an empty list; only an explicit null leaves the list null.
        /// </summary>
        public RaceModeData(IRace race, RaceModeDataParameters? parameters = null, RaceSettingsOverride raceSettingsOverride = null, IGameModeData extraCustomData = null, params IRacerData[] predefinedRacers)
        {
            _race = race;

            if (parameters.HasValue)
                _parameters = parameters.Value;

            _raceSettingsOverride = raceSettingsOverride;
            _extraCustomData = extraCustomData;

            if (predefinedRacers != null)
                _predefinedRacers = new List<IRacerData>(predefinedRacers);

            // Each racer lands in one counter. Remote racers count as multiplayer opponents, local
            // heroes as local players, and other local racers as AI. Example: two local heroes,
            // one local AI and three remote racers give 2, 1 and 3, so IsLocalMultiplayer and
            // IsMultiplayer both return true. Assigning PredefinedRacers later does not update
            // these counters.
            if (_predefinedRacers != null)
            {
                foreach (var iRacerData in _predefinedRacers)
                {
                    if (iRacerData.RacerCreationData.IsLocal == false)
                        _multiPlayerOpponentCount++;

                    if (iRacerData.RacerCreationData.IsLocal)
                    {
                        if (iRacerData.RacerCreationData.IsHero)
                            _localPlayerCount++;
                        else 
                            _aiCount++;
                    }
                }
            }
        }

        /// <summary>
        /// Deletes the race if it implements IDeletable, then the extra data and each non-null
        /// racer, and nulls the references. A second call finds null fields and does nothing
        /// further. The racer counters are left unchanged.
        /// </summary>
        public virtual void Delete() 
        {
            if (_race != null && _race is IDeletable)
                (_race as IDeletable).Delete();
            _race = null;

            _raceSettingsOverride = null;

            if (_extraCustomData != null)
            {
                _extraCustomData.Delete();
                _extraCustomData = null;
            }

            if (_predefinedRacers != null)
            {
                foreach(IRacerData racerData in _predefinedRacers)
                {
                    if (racerData != null)
                        racerData.Delete();
                }
                _predefinedRacers = null;
            }
        }

        /// <summary>
        /// The modifiers that will be applied to the race
        /// </summary>
        private RaceModeDataParameters _parameters = RaceDataPresets.Default;

        /// <summary>
        /// Returns true only when every bit of the given value is set, so passing
        /// SynchronousMultiplayer requires all five of its flags.
        /// </summary>
        public bool GetParameterState(RaceModeDataParameters parameter)
        {
            return (_parameters & parameter) == parameter;
        }

        /// <summary>
        /// Sets or clears every bit of the given value at once; bits outside it are left unchanged.
        /// </summary>
        public void SetParameterState(RaceModeDataParameters parameter, bool state)
        {
            if (state == true)
                _parameters |= parameter; 
            else
                _parameters &= ~parameter;
        }

        /// <summary>
        /// Returns null rather than an empty list when no predefined racers were given.
        /// </summary>
        public List<T_RacerData> GetPredefinedRacers<T_RacerData>() where T_RacerData : IRacerData
        {
            if (_predefinedRacers == null)
                return null;

            return _predefinedRacers.ConvertAllSubClassOf<T_RacerData>();
        }

        /// <summary>
        /// Returns null when there is no list; otherwise returns an array in the same order, where
        /// each entry is the racer's own Clone().
        /// </summary>
        public IRacerData[] ClonePredefinedRacers()
        {
            IRacerData[] racersClone = null;

            if (_predefinedRacers != null)
            {
                racersClone = new IRacerData[_predefinedRacers.Count];

                for (int i = 0; i < _predefinedRacers.Count; i++)
                    racersClone[i] = _predefinedRacers[i].Clone();
            }

            return racersClone;
        }

        /// <summary>
        /// These counters are filled only in the constructor.
        /// </summary>
        private int _multiPlayerOpponentCount;
        private int _localPlayerCount;
        private int _aiCount;

        public int GetMultiPlayerOpponentCount()
        {
            return _multiPlayerOpponentCount;
        }

        public int GetLocalPlayerCount()
        {
            return _localPlayerCount;
        }

        /// <summary>
        /// True only with at least two local hero racers.
        /// </summary>
        public bool IsLocalMultiplayer()
        {
            return _localPlayerCount > 1;
        }

        /// <summary>
        /// True as soon as any racer is non-local.
        /// </summary>
        public bool IsMultiplayer()
        {
            return _multiPlayerOpponentCount != 0;
        }

        public IGameModeData Clone()
        {
            Logger.LogError(nameof(RaceModeData), $"Clone not implemented");
            return null;
        }
    }

    /// <summary>
    /// Static helpers that resolve a race to its track or topology. The catalogs are fetched lazily
    /// from the database manager and cached in static fields.
    /// </summary>
    public static class RaceModeHelpers
    {
        public static ITrack GetTrackFromRace(IRace race)
        {
            return TracksCatalog.FindTrack(race.TrackUID);
        }

        /// <summary>
        /// Create a GameModeInfo from a raceUID
        /// </summary>
        public static GameModeInfo CreateGameModeInfo(UniqueId raceUID, ProjectSpecificGameMode gameMode, out IRace race)
        {
            // Finds the race in the single races catalog, hands it out through the out parameter
            // and builds the info from it.
            IRacesCatalog racesCatalog = DatabaseManager.Instance.GetCatalog<IRacesCatalog>();
            race = racesCatalog.FindRace(raceUID);

            return CreateGameModeInfo(race, gameMode); ;
        }

        /// <summary>
        /// Create a GameModeInfo from a race
        /// </summary>
        public static GameModeInfo CreateGameModeInfo(IRace race, ProjectSpecificGameMode gameMode)
        {
            // The list gets at most one scene. If the topology is missing, the error is logged and
            // the GameModeInfo is built with no scenes.
            List<string> scenes = new List<string>();
            AddTrackToSceneList(race, ref scenes);

            return new GameModeInfo(gameMode, scenes);
        }

        public static void AddTrackToSceneList(IRace race, ref List<string> scenes)
        {
            ITopology topology = TopologiesCatalog.FindTopology(race);
            if (topology == null)
            {
                Logger.LogError(nameof(RaceModeHelpers), $"Unable to find topology for race with ID: {race.TrackUID}");
                return;
            }

            // The addressable path comes from the active TrackQuality, so the same topology can
            // load a different scene at each quality level.
            string scenePath = QualityManager.GetQuality<TrackQuality>().ComputeAddressablePath(topology.SceneName);

            scenes.Add(scenePath);
        }

        /// <summary>
        /// The cache is static, so it lasts for the whole process; if GetCatalog returns null, it
        /// is tried again on the next access.
        /// </summary>
        private static ITracksCatalog TracksCatalog
        {
            get
            {
                if (_tracksCatalog == null)
                    _tracksCatalog = DatabaseManager.Instance.GetCatalog<ITracksCatalog>();

                return _tracksCatalog;
            }
        }
        private static ITracksCatalog _tracksCatalog;

        private static ITopologiesCatalog TopologiesCatalog
        {
            get
            {
                if (_topologiesCatalog == null)
                    _topologiesCatalog = DatabaseManager.Instance.GetCatalog<ITopologiesCatalog>();

                return _topologiesCatalog;
            }
        }
        private static ITopologiesCatalog _topologiesCatalog;
    }

    /// <summary>
    /// A vehicle game mode that runs a single race. It loads view and race settings in pre-start,
    /// sets up checkpoints and racers on start, and exposes events that are deduplicated when
    /// added. Retry, finish and race swapping go through the racers management module.
    /// </summary>
    [UseVisualElements]
    public class RaceMode : IVehicleGameMode
    {
        /// <summary>
        /// The ghost and AI prefab references are cleared in OnGameModePostStop.
        /// </summary>
        [SerializeField]
        protected VehicleActor _ghostPrefab;

        [SerializeField]
        protected VehicleActor _aiPrefab;

        [SerializeField]
        protected VehicleActor _networkPrefab;

        [Header("AssetReference & Parameters")]
        [SerializeField]
        private AssetReference _viewSettingsAssetRef;

        /// <summary>
        /// BuildModules hands these settings to TryAddVehiclesVisibilityModule, which calls
        /// InstantiateModule(this) on them.
        /// </summary>
        [Tooltip("The type of settings you will chose here will leads to the creation of the associated visibility module. Leave empty if you want no visibility rules applied.")]
        [SerializeField]
        private IVehiclesVisibilityModuleSettings _visibilityModuleSettings;

        /// <summary>
        /// Exposed only to subclasses through MarkerGraphicsAsset.
        /// </summary>
        [SerializeField]
        private AssetReference _markerGraphicsAsset = new AssetReference("MarkerGraphics");

        /// <summary>
        /// Used by GetPlacementProvider only when the current race has no placement provider of its
        /// own.
        /// </summary>
        [Tooltip("The default placement settings. This may be overridden depending on the race for instance")]
        [SerializeField]
        private RaceVehiclesPlacementSettingsProvider _defaultPlacementProvider = new RaceVehiclesPlacementSettingsProvider();

        /// <summary>
        /// Filled lazily by the matching properties and nulled in post-stop, so the next run looks
        /// up the modules again.
        /// </summary>
        private IRacersManagementModule _racersManagementModule;
        private IRaceAiManagementModule _raceAiManagementModule;
        private ITrackManagementModule _trackManagementModule;

        private UniqueId _raceUID = UniqueId.Invalid;
        /// <summary>
        /// Subclasses can change these flags; outside code can only read them.
        /// </summary>
        protected bool _handleCheckpointCrossed = true;
        protected bool _showRaceMarkers = true;
        /// <summary>
        /// Is the race currently in progress or are we in a transition state.
        /// </summary>
        private bool _isRaceStarted = false;

        /// <summary>
        /// Stays null until OnViewSettingsLoadingDone runs, and also when the loaded asset is not a
        /// RacerViewSettings.
        /// </summary>
        private RacerViewSettings _viewSettingsInstance = null;
        private AsyncOperationHandle<ScriptableObject> _viewSettingsOperationHandle;

        /// <summary>
        /// Looks up the first matching module on demand. If none is found, the field stays null and
        /// the lookup runs again on the next access.
        /// </summary>
        public IRacersManagementModule RacersManagementModule
        {
            get
            {
                if(_racersManagementModule == null)
                    TryGetFirstModuleOfType(out _racersManagementModule);

                return _racersManagementModule;
            }
        }
        public IRaceAiManagementModule RaceAiManagementModule
        {
            get
            {
                if (_raceAiManagementModule == null)
                    TryGetFirstModuleOfType(out _raceAiManagementModule);
                
                return _raceAiManagementModule;
            }
        }

        public ITrackManagementModule TrackManagementModule
        {
            get
            {
                if(_trackManagementModule == null)
                    TryGetFirstModuleOfType(out _trackManagementModule);

                return _trackManagementModule;
            }
        }

        /// <summary>
        /// Null when Data is not a RaceModeData. GetLapCount, LoadNewRace, GetPlacementProvider and
        /// the vehicle-creation methods dereference it without a check.
        /// </summary>
        public RaceModeData RaceModeData => Data as RaceModeData;
        public RaceModeSettings RaceModeSettings => ModeSettings as RaceModeSettings;
        public RacerViewSettings ViewSettings => _viewSettingsInstance;
        public VehicleActor GhostPrefab => _ghostPrefab;
        public VehicleActor AiPrefab => _aiPrefab;
        public VehicleActor NetworkPrefab => _networkPrefab;
        public bool HandleCheckpointCrossed => _handleCheckpointCrossed;
        public bool ShowRaceMarkers => _showRaceMarkers;
        public bool IsRaceStarted { get => _isRaceStarted; set => _isRaceStarted = value; }

        protected AssetReference MarkerGraphicsAsset => _markerGraphicsAsset;

        /// <summary>
        /// The add accessor removes the handler before adding it, so a handler subscribed twice is
        /// invoked once and one removal unsubscribes it. Every event below follows the same
        /// pattern.
        /// </summary>
        public event Action<RaceModeAction> Action
        {
            add
            {
                _actionEvent -= value;
                _actionEvent += value;
            }

            remove => _actionEvent -= value;
        }
        private Action<RaceModeAction> _actionEvent;
        public event Action RaceStarted
        {
            add
            {
                _raceStartedEvent -= value;
                _raceStartedEvent += value;
            }

            remove => _raceStartedEvent -= value;
        }
        private Action _raceStartedEvent;
        /// <summary>
        /// The float argument is always -1 here, because the backing field is private and both
        /// FinishRace and SendRaceEndEvent pass -1.
        /// </summary>
        public event Action<bool, float> RaceFinished
        {
            add
            {
                _raceFinishedEvent -= value;
                _raceFinishedEvent += value;
            }
            remove => _raceFinishedEvent -= value;
        }
        private Action<bool, float> _raceFinishedEvent;
        public event Action RestartRace
        {
            add
            {
                _restartRaceEvent -= value;
                _restartRaceEvent += value;
            }
            remove => _restartRaceEvent -= value;
        }
        private Action _restartRaceEvent;

        public event Action ReadyToReset
        {
            add
            {
                _readyToResetEvent -= value;
                _readyToResetEvent += value;
            }
            remove => _readyToResetEvent -= value;
        }
        private Action _readyToResetEvent;

        public event Action RetryError
        {
            add
            {
                _retryErrorEvent -= value;
                _retryErrorEvent += value;
            }
            remove => _retryErrorEvent -= value;
        }
        /// <summary>
        /// This field is protected, unlike the other backing fields, so subclasses can raise it
        /// directly as well as through OnRetryError.
        /// </summary>
        protected Action _retryErrorEvent;

        public event Action<bool> CinematicStarted
        {
            add
            {
                _cinematicStartedEvent -= value;
                _cinematicStartedEvent += value;
            }
            remove => _cinematicStartedEvent -= value;
        }
        private Action<bool> _cinematicStartedEvent;

        public event Action<bool> EnableUI
        {
            add
            {
                _enableUIEvent -= value;
                _enableUIEvent += value;
            }
            remove => _enableUIEvent -= value;
        }
        private Action<bool> _enableUIEvent;

        #region IGameMode

        public virtual void OnGoToMainMenu() { }
        /// <summary>
        /// Only clears the started flag and broadcasts Retry. Unlike Retry(), it does not touch the
        /// racers or the retry state transition.
        /// </summary>
        public void OnRetry()
        {
            _isRaceStarted = false;
            _actionEvent?.Invoke(RaceModeAction.Retry);
        }

        public virtual void OnQuit()
        {
            _actionEvent?.Invoke(RaceModeAction.Quit);
        }

        /// <summary>
        /// Swaps in a race on the same topology without reloading the scene. It compares the
        /// topologies of the current and new tracks, then stores the new race, rebuilds
        /// checkpoints, resets each vehicle's dynamics, re-initialises the racers with the lap
        /// count and reorders the grid.
        /// </summary>
        public virtual void LoadNewRace(IRace newRace)
        {
            ITracksCatalog tracksCatalog = DatabaseManager.Instance.GetCatalog<ITracksCatalog>();
            ITrack trackSource = tracksCatalog.FindTrack(RaceModeData.Race.TrackUID);
            ITrack trackDestination = tracksCatalog.FindTrack(newRace.TrackUID);
            // On a topology mismatch, the method returns before anything is changed.
            if(trackSource.Topology != trackDestination.Topology)
            {
                Logger.LogError(GetType().Name, "Trying to load a race that doesn't take place on the current track.");
                return;
            }
            RaceModeData.Race = newRace;
            RaceModeSettings.SetRace(newRace);

            // Stays null when no checkpoint module exists, and the racers are then initialised
            // with null checkpoints.
            Checkpoint[] checkpoints = null;

            // Create new poi from RaceModeSettings on the fly
            if (TryGetFirstModuleOfType(out IRaceCheckpointsManagementModule raceCheckpointManagementModule))
            {
                // If construction fails at this point, the new race is already stored in the data
                // and settings, but the racers are neither reset nor re-initialised.
                if (raceCheckpointManagementModule.TryConstructCheckpoints(RaceModeSettings, out checkpoints) == false)
                {
                    Logger.LogError(GetType().Name, "The checkpoints could not be created");
                    return;
                }
            }

            {
                // Each vehicle's dynamics are reset before the racers are re-initialised for the
                // new race.
                int racersCount = RacersManagementModule.RacersCount;
                for (int i = 0; i < racersCount; i++)
                {
                    RacersManagementModule.GetRacerAtIndex(i).VehicleActor.DynamicsModule.Reset();
                }
            }

            int lapCount = GetLapCount();
            RacersManagementModule.OnGameModeStart(RaceModeSettings, checkpoints, lapCount);
            RacersManagementModule.ReorderRacersBeforeGrid();
        }

        /// <summary>
        /// Empty hook for subclasses.
        /// </summary>
        public virtual void OnRacePrepared()
        {
            // no behaviour (useful for custom override in project)
        }

        /// <summary>
        /// The flag is set before the event fires, so handlers already see IsRaceStarted as true.
        /// </summary>
        public virtual void StartRace()
        {
            _isRaceStarted = true;
            _raceStartedEvent?.Invoke();
        }

        /// <summary>
        /// Order matters. The local multiplayer module is told first, then the racers module. The
        /// game is resumed only when the race ended normally. The flag is cleared before listeners
        /// receive the finish event.
        /// </summary>
        public void FinishRace(bool playerGaveUp)
        {            
            if (ModulesContainer != null && ModulesContainer.TryGetFirstModuleOfType(out ILocalMultiplayerRaceModeModule localMultiplayerModule))
                localMultiplayerModule.OnRaceFinished(playerGaveUp);
            
            RacersManagementModule.OnRaceFinished(playerGaveUp);
            
            // When the player gave up, the game is not resumed here.
            if (playerGaveUp == false)
            {
                IGameManager gameMgr = IGameManager.Instance;
                gameMgr.ResumeGame();
            }
            _isRaceStarted = false;
            _raceFinishedEvent?.Invoke(playerGaveUp, -1f);
        }

        /// <summary>
        /// The racers are told about the retry before the state transition is attempted. If the
        /// transition fails, the racers have already been notified but RestartRace is not raised.
        /// </summary>
        public void Retry()
        {
            _isRaceStarted = false;
            RacersManagementModule.OnRetry();

            if (TryTransitionToRetryState() == false)
            {
                Logger.LogError(GetType().Name, "Could not transition to Retry state");
                return;
            }

            _restartRaceEvent?.Invoke();
        }

        protected virtual void OnRetryError()
        {
            _retryErrorEvent?.Invoke();
        }
          
        #endregion

        public void EnableUIRace(bool enabled)
        {
            _enableUIEvent?.Invoke(enabled);
        }

        void OnReadyToReset()
        {
            _readyToResetEvent?.Invoke();
        }

        /// <summary>
        /// Warms up graphics with false through the graphics module, if one exists.
        /// </summary>
        void RetryEndedHandler()
        {
            if(ModulesContainer != null && ModulesContainer.TryGetFirstModuleOfType(out IRaceGraphicsModule graphicsModule))
                graphicsModule.WarmUpGraphics(false);
        }

        /// <summary>
        /// Unsubscribing first means this handler runs once per operation. The as cast leaves the
        /// settings null if the asset has another type.
        /// </summary>
        private void OnViewSettingsLoadingDone(IAsyncOperation operation)
        {
            operation.Done -= OnViewSettingsLoadingDone;

            if (_viewSettingsOperationHandle.IsValid())
                _viewSettingsInstance = _viewSettingsOperationHandle.Result as RacerViewSettings;
        }

        /// <summary>
        /// Queues the work that must finish before the mode starts: the view settings load, the
        /// base operations, and then the race settings load. Local multiplayer views are validated
        /// only when race data is present.
        /// </summary>
        protected override void OnGameModePreStart(ref QueuedAsyncOperations gameModeRequiredOperations)
        {            
            if (_viewSettingsAssetRef != null)
            {    
                // An invalid handle is neither queued nor subscribed, so the view settings remain
                // null.
                _viewSettingsOperationHandle = _viewSettingsAssetRef.LoadAssetAsync<ScriptableObject>();
                if(_viewSettingsOperationHandle.IsValid())
                {
                    var viewSettingsOperation = new IAsyncOperation(_viewSettingsOperationHandle, "Loading ViewSettingsAssetRef");
                    gameModeRequiredOperations.AddOperation(viewSettingsOperation);
                    viewSettingsOperation.Done += OnViewSettingsLoadingDone;
                }
            }
            
            base.OnGameModePreStart(ref gameModeRequiredOperations);

            // No load is queued when there is no RaceModeData, since the scheduler then returns
            // null.
            IAsyncOperation settingsLoadingOp = ScheduleRaceModeSettingsLoading();
            if (settingsLoadingOp != null)
                gameModeRequiredOperations.AddOperation(settingsLoadingOp);
        
            if(RaceModeData != null)
            {
                if(ModulesContainer != null && ModulesContainer.TryGetFirstModuleOfType(out ILocalMultiplayerRaceModeModule localMultiplayerModule))
                    localMultiplayerModule.ValidateMultiplayerViews();
            }
        }

        /// <summary>
        /// Collisions stay off unless an override exists and enables them, even though a
        /// RaceSettingsOverride enables collisions by default.
        /// </summary>
        protected virtual bool AreCollisionsBetweenVehiclesEnabled()
        {
            var raceModeData = RaceModeData;
            return raceModeData != null && raceModeData.RaceSettingsOverride != null && raceModeData.RaceSettingsOverride.EnableCollisions;
        }

        protected override void OnPreStartOperationsComplete(IAsyncOperation operation)
        {
            base.OnPreStartOperationsComplete(operation);
        }

        #region IGameModeOperations

        /// <summary>
        /// Runs the base start first. If checkpoint construction fails, the racer setup, graphics
        /// initialisation and state machine start are all skipped.
        /// </summary>
        protected override void OnGameModeStart()
        {
            base.OnGameModeStart();

            Checkpoint[] checkpoints = null;
            
            // Create new poi from RaceModeSettings on the fly
            if (TryGetFirstModuleOfType(out IRaceCheckpointsManagementModule checkpointsModule))
            {
                if (checkpointsModule.TryConstructCheckpoints(RaceModeSettings, out checkpoints) == false)
                {
                    Logger.LogError(GetType().Name, "The checkpoints could not be created");
                    return;
                }
            }

            int lapCount = GetLapCount();
            RacersManagementModule.OnGameModeStart(RaceModeSettings, checkpoints, lapCount);
            RacersManagementModule.ReorderRacersBeforeGrid();

            InitializeGraphics();

            StartFiniteStateMachine(int.MinValue);  //magic number here, goes down to the deepest state
        }

        /// <summary>
        /// The base stop runs before the state machine is stopped.
        /// </summary>
        protected override void OnGameModeStop()
        {
            base.OnGameModeStop();
           
            StopFiniteStateMachine();
        }

        protected UniqueId GetRaceUID() { return _raceUID; }
      
        /// <summary>
        /// Clears the per-run state: prefabs and cached modules (looked up again later), every
        /// event subscriber so listeners from this run are not called by the next, and the view
        /// settings. It resumes the game if a manager exists.
        /// </summary>
        protected override void OnGameModePostStop()
        {
            base.OnGameModePostStop();

            // Destroy other game-dependent behaviour or object related to this GameMode
            _ghostPrefab = null;
            _aiPrefab = null;
            _racersManagementModule = null;
            _raceAiManagementModule = null;
            _trackManagementModule = null;

            if (IGameManager.HasInstance)
                IGameManager.Instance.ResumeGame();

            _cinematicStartedEvent = null;
            _enableUIEvent = null;
            _actionEvent = null;
            _raceFinishedEvent = null;
            _raceStartedEvent = null;
            _readyToResetEvent = null;
            _restartRaceEvent = null;
            _retryErrorEvent = null;

            _viewSettingsInstance = null;
            // Resetting to default makes IsValid false for the old handle.
            _viewSettingsOperationHandle = default;
        
            // The asset is released only if the reference holds a loaded asset. Nulling the
            // reference afterwards means a later pre-start on this instance queues no view
            // settings load.
            if (_viewSettingsAssetRef?.IsValid() ?? false)
            {
                _viewSettingsAssetRef.ReleaseAsset();
                _viewSettingsAssetRef = null;
            }
        }

        #endregion
        
        #region InitialisationMethods
        
        /// <summary>
        /// The first catalog that contains the id decides the result: if its FindRace returns null,
        /// the method returns false without checking the remaining catalogs.
        /// </summary>
        private bool TryFindRaceInCatalogs(UniqueId raceId, out IRace race)
        {
            IEnumerable<IRacesCatalog> catalogs = DatabaseManager.Instance.GetCatalogs<IRacesCatalog>();
            foreach (IRacesCatalog catalog in catalogs)
            {
                if (catalog.ContainsRace(raceId))
                {
                    race = catalog.FindRace(raceId);
                    return race != null;
                }
            }

            race = null;
            return false;
        }
        
        /// <summary>
        /// Returns the settings load operation from RaceModeSettings.Load when RaceModeData exists,
        /// and null otherwise.
        /// </summary>
        private IAsyncOperation ScheduleRaceModeSettingsLoading()
        {
            IAsyncOperation settingsLoadingOp = null;
            if (RaceModeData != null)
                settingsLoadingOp = RaceModeSettings.Load(RaceModeData);
            else if (_raceUID != UniqueId.Invalid)
                TryFindRaceInCatalogs(_raceUID, out IRace race);
            
            return settingsLoadingOp;
        }
        
        /// <summary>
        /// Builds player vehicles from the PlayerRacerData entries among the predefined racers,
        /// passing the multiplayer flag and the grid direction. Without a creation module, it logs
        /// and returns null, which leaves nothing to queue.
        /// </summary>
        public IAsyncOperation SchedulePlayerRacerVehiclesCreation()
        {
            if(TryGetFirstModuleOfType(out IRaceModeVehiclesCreationModule vehiclesCreationModule))
            {
                List<PlayerRacerData> dataList = RetrievePlayerRacerData<PlayerRacerData>();
                var globalSettings = new IRaceModeVehiclesCreationModule.VehicleCreationGlobalSettings() { isMultiplayer = RaceModeData.IsMultiplayer(), useFrontPosition = UseFrontPosition() };
                return vehiclesCreationModule.CreatePlayersVehicles(dataList, globalSettings);
            }
            else
            {
                IDrasarioLogger.LogError<RacingTags>(GetType().Name, $"The Race Mode should have a {nameof(IRaceModeVehiclesCreationModule)}");
                return null;
            }
        }
        
        /// <summary>
        /// Same as the player path, but uses the OpponentRacerData entries and passes the given
        /// actor to the creation module.
        /// </summary>
        public IAsyncOperation ScheduleOpponentRacerVehiclesCreation(VehicleActor opponentActor)
        {
            if(TryGetFirstModuleOfType(out IRaceModeVehiclesCreationModule vehiclesCreationModule))
            {
                List<OpponentRacerData> dataList = RetrievePlayerRacerData<OpponentRacerData>();
                var globalSettings = new IRaceModeVehiclesCreationModule.VehicleCreationGlobalSettings() { isMultiplayer = RaceModeData.IsMultiplayer(), useFrontPosition = UseFrontPosition() };
                return vehiclesCreationModule.CreateOpponentsVehicles(dataList, opponentActor, globalSettings);
            }
            else
            {
                IDrasarioLogger.LogError<RacingTags>(GetType().Name, $"The Race Mode should have a {nameof(IRaceModeVehiclesCreationModule)}");
                return null;
            }
        }
        
        /// <summary>
        /// Queries the module container directly instead of the cached TrackManagementModule
        /// property, and returns null if the module is missing.
        /// </summary>
        public IAsyncOperation ScheduleTrackStreamingWarmup()
        {
            if (TryGetFirstModuleOfType(out ITrackManagementModule trackManagementModule))
            {
                return trackManagementModule.WarmUpTrackStreaming();
            }
            else
            {
                IDrasarioLogger.LogError<RacingTags>(GetType().Name, $"The Race Mode should have a {nameof(ITrackManagementModule)}");
                return null;
            }
        }
        
        /// <summary>
        /// Same lookup as the track warmup, but starts terrain streaming.
        /// </summary>
        public IAsyncOperation ScheduleTerrainStreamingWarmup()
        {
            if (TryGetFirstModuleOfType(out ITrackManagementModule trackManagementModule))
            {
                return trackManagementModule.WarmUpTerrainStreaming();
            }
            else
            {
                IDrasarioLogger.LogError<RacingTags>(GetType().Name, $"The Race Mode should have a {nameof(ITrackManagementModule)}");
                return null;
            }
        }
        #endregion

        #region GameModeDataMethods

        /// <summary>
        /// Returns null when there is no race data or no predefined racers.
        /// </summary>
        public List<T_RacerData> RetrievePlayerRacerData<T_RacerData>() where T_RacerData : IRacerData
        {
            if (RaceModeData != null)
            {
                List<T_RacerData> racerDatas = RaceModeData.GetPredefinedRacers<T_RacerData>();
                return racerDatas;
            }
            return null;
        }

        /// <summary>
        /// An override of 3 returns 3; an override of -1 or 0 returns RaceModeSettings.LapCount.
        /// RaceModeData must be non-null.
        /// </summary>
        public int GetLapCount()
        {
            if (RaceModeData.RaceSettingsOverride != null && RaceModeData.RaceSettingsOverride.LapCount > 0) 
            { 
                return RaceModeData.RaceSettingsOverride.LapCount;
            }
            return RaceModeSettings.LapCount;
        }

        #endregion

        #region AbstractMethodStubs

        /// <summary>
        /// Raises the finish event without FinishRace's side effects: no module notifications, no
        /// resume and no flag change.
        /// </summary>
        protected void SendRaceEndEvent(bool hasGiveUp) 
        {
            _raceFinishedEvent?.Invoke(hasGiveUp, -1.0f);
        }      

        public bool AllowEndAsStart()
        {
            return true;
        }

        /// <summary>
        /// Subclasses return false to abort Retry before RestartRace is raised.
        /// </summary>
        protected virtual bool TryTransitionToRetryState()
        {
            return true;
        }

        #endregion

        #region IGameMode Methods

        /// <summary>
        /// The visibility module is added after the base modules are built.
        /// </summary>
        protected override void BuildModules()
        {
            base.BuildModules();

            TryAddVehiclesVisibilityModule();
        }

        #endregion

        #region Visibility Methods

        /// <summary>
        /// With no settings assigned, no visibility module is created; the result of TryAddModule
        /// is ignored.
        /// </summary>
        private void TryAddVehiclesVisibilityModule()
        {
            if (_visibilityModuleSettings != null)
            {
                TryAddModule(_visibilityModuleSettings.InstantiateModule(this));
            }
        }

        #endregion

        #region ReplayGraphics Methods

        public void EnableReplayCameraMode(bool enable)
        {
            SetShadowsPresence(enable);
        }

        void SetShadowsPresence(bool alwaysPresent)
        {
        }

        #endregion

        /// <summary>
        /// Returns the graphics module's transform, or null without that module; OnGameModeStart
        /// ignores the return value.
        /// </summary>
        Transform InitializeGraphics()
        {
            if(ModulesContainer != null && ModulesContainer.TryGetFirstModuleOfType(out IRaceGraphicsModule raceGraphicsModule))
                return raceGraphicsModule.InitializeGraphics();
        
            return null;
        }

        #region IVehicleGameMode
        /// <summary>
        /// A provider set on the race takes precedence over the serialized default. RaceModeData
        /// and its Race must be non-null.
        /// </summary>
        public IRaceVehiclesPlacerProvider GetPlacementProvider()
        {
            var race = RaceModeData.Race;
            if (race.RacePlacementProvider != null)
                return race.RacePlacementProvider;

            return _defaultPlacementProvider;
        }

        /// <summary>
        /// Falls back to true only when no provider is available at all.
        /// </summary>
        private bool UseFrontPosition()
        {
            return GetPlacementProvider()?.FrontPosition ?? true;
        }
        #endregion
    }
}

/*
 * Base for race modes that assembles the race's gameplay modules and handles giving up, retrying
 * and pre-start loading. BuildModules registers a long list of modules, each configured from an
 * inspector-serialized parameter asset. Some modules are added only under conditions: AR
 * parameters are present, the post-race handler is not free play, the vibration parameters are
 * accepted, or there is exactly one PlayerInput. Highway traffic and race AI exclude each other,
 * decided by the current race mode setup. Before the mode starts, OnGameModePreStart queues the
 * player vehicle creation and the track and terrain streaming warmups. Subclasses decide the win
 * result, the finish position and the give-up transition.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Core.Game;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Dynamics.Rubberbanding;
using Drasario.GCU3.Game.DriveRating;
using Drasario.GCU3.Game.Radio;
using Drasario.GCU3.GameModes;
using Drasario.GCU3.GameModes.Common;
using Drasario.GCU3.GameModes.Modules;
using Drasario.GCU3.GameModes.RaceModes;
using Drasario.GCU3.RaceMode;
using Drasario.GCU3.RaceMode.Traffic;
using Drasario.GCU3.Racing;
using Drasario.GCU3.Race;
using Drasario.GCU3.Actor;
using Drasario.GCU3.Race.UI;
using Drasario.GCU3.Traffic;
using Drasario.GCU3.UI;
using Drasario.GCU3.Vehicle;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Game;
using Drasario.Racing.Markers;
using Drasario.Racing.Vibrations;
using UnityEngine.InputSystem;
using UnityEngine;

namespace Drasario.GCU3.Game
{
    /// <summary>
    /// Subclasses supply HasWinRaceMode, RacePosition and TransitionToGiveUpState; the module list,
    /// give-up flag and marker lookup are shared by all of them.
    /// </summary>
    public abstract class IGCU3RaceMode : Drasario.Racing.Game.RaceMode
    {
        /// <summary>
        /// The time to wait between the Fade To Black and the Fade To Countdown
        /// Used to give some time to let the side panels initialize and place their content properly
        /// </summary>
        [SerializeField]
        private float _halfFadeToCountdownDuration = 1.0f;

        /// <summary>
        /// Passed to VehiclePreviewModule in BuildModules, with the split-screen variant configured
        /// separately below.
        /// </summary>
        [SerializeField]
        private VehiclePreviewModuleParameters _vehiclePreviewModuleParameters = default;

        [SerializeField]
        private VehiclePreviewModuleParameters _splitVehiclePreviewModuleParameters = default;

        [SerializeField]
        private MapPreviewModuleParameters _mapPreviewModuleParameters = default;

        [SerializeField]
        private GCU3CountdownParameters _countdownParameters = default;

        [Header("Menus")]

        [SerializeField]
        private OptionsMenuModuleParameters _optionsMenuModuleParameters = default;

        [SerializeField]
        private RaceSelectionMenusContainerModuleParameters _raceSelectionMenusContainerModuleParameters = default;

        [SerializeField]
        private VehicleSelectionMenuModuleParameters _vehicleSelectionMenuModuleParameters = default;

        [SerializeField]
        private SplitVehicleSelectionMenuModuleParameters _splitVehicleSelectionMenuModuleParameters = default;

        [SerializeField]
        private FreeRaceEndMenuModuleParameters _freeRaceEndMenuModuleParameters = default;

        [SerializeField]
        private EndRaceRewardMenuModuleParameters _endRaceRewardModuleParameters = default;

        [SerializeField]
        private ModalConfirmMenuModuleParameters _modalConfirmMenuModuleParameters = default;

        [SerializeField]
        private RaceSelectionDataModuleParameters _raceSelectionDataModuleParameters = default;

        /// <summary>
        /// If this reference is null, BuildModules skips RaceARModule entirely; every other
        /// parameter asset is passed on without a null check.
        /// </summary>
        [Header("AR")]

        [SerializeField]
        private RaceARModuleParameters _raceARModuleParameters = default;

        [Header("Cinematic Intro")]

        [SerializeField]
        private RaceCinematicIntroMenuParameters _raceCinematicIntroMenuParameters = default;

        [Header("Drive Rating")]

        [SerializeField]
        private DriveRatingGameModeModuleParameters _driveRatingParameters = default;

        [Header("VehicleActor")]

        [SerializeField]
        private GCU3VehicleActorAdditionalSettings _actorAdditionalSettings = default;

        /// <summary>
        /// Only read by TryAddHighwayTrafficModules; when traffic is enabled but this prefab is
        /// null, no traffic module is created and an error is logged.
        /// </summary>
        [Header("Highway traffic")]

        [SerializeField]
        private TrafficActor _trafficActorPrefab = default;


        [Header("Radio")]

        [SerializeField]
        private RadioGameModeModuleParameters _radioParameters = default;

        /// <summary>
        /// The paint zone id declared under this header is handed to TrafficManagementModule, not
        /// to the vibration modules.
        /// </summary>
        [Header("Vibrations")]

        [SerializeField]
        [UniqueIdLinker(typeof(VehiclePaintZone))]
        private UniqueId _bodyPaintZoneUniqueId = UniqueId.Invalid;

        /// <summary>
        /// The curve and file vibration parameters go together to
        /// CarVibrationGameModeModule.CanThisModuleBeAdded, and the vibration module is added only
        /// if it accepts the pair.
        /// </summary>
        [SerializeField]
        private CarVibrationGameModeModuleParameters _curveVibrationGameModeModuleParamaters = default;

        [SerializeField]
        private CarVibrationGameModeModuleParameters _fileVibrationGameModeModuleParamaters = default;

        [Header("Rubberbanding")]

        [SerializeField]
        private RubberbandingGameModeModuleParameters _rubberbandingParameters = default;

        [Header("Across the line")]

        [SerializeField]
        private AcrossTheLineParameters _acrossTheLineParameters = default;

        [Header("Catch up time")]

        [SerializeField]
        private CatchUpTimeGameModeModuleParamaters _catchUpTimeGameModeModuleParamaters = default;

        /// <summary>
        /// Defines whether the player gave up the race
        /// </summary>
        private bool _hasGiveUp = false;

        /// <summary>
        /// Abstract method that defines whether the player won the race.
        /// It is mainly used to simplify how we handle the win/lose states in the 
        /// various race modes.
        /// Each race mode can provide the relevant behavior for how the win result should be computed
        /// </summary>
        public abstract bool HasWinRaceMode();

        /// <summary>
        /// Defines the finish position of the player
        /// </summary>
        public abstract int RacePosition();
        
        /// <summary>
        /// Abstract transition method called when the player gives up
        /// </summary>
        protected abstract void TransitionToGiveUpState();

        /// <summary>
        /// Right now all race modes are pausable
        /// </summary>
        public override bool IsPausable => true;

        /// <summary>
        /// Set to true by GiveUp; nothing in this class resets it to false.
        /// </summary>
        public bool HasGiveUp
        {
            get => _hasGiveUp;
            set => _hasGiveUp = value;
        }
        
        /// <summary>
        /// Exposed so subclasses can time the pause between fading to black and fading to the
        /// countdown.
        /// </summary>
        protected float HalfFadeToCountdownDuration => _halfFadeToCountdownDuration;

        /// <summary>
        /// Base modules are registered first, then this class's modules in the order written.
        /// </summary>
        protected override void BuildModules()
        {
            base.BuildModules();

            TryAddModule(new VehiclePreviewModule(this, _vehiclePreviewModuleParameters, true));
            TryAddModule(new SplitVehiclePreviewModule(this, _splitVehiclePreviewModuleParameters, true));
            TryAddModule(new MapPreviewModule(this, _mapPreviewModuleParameters, true));
            TryAddModule(new RacersManagementModule(this));
            TryAddModule(new GCU3TrackManagementModule(this));
            TryAddModule(new ScenaricBehaviourRaceModeModule(this));

            TryAddModule(new RaceCinematicIntroGameModeModule(this, RaceModeData.Race));
            TryAddModule(new RaceCinematicIntroMenuModule(this, _raceCinematicIntroMenuParameters.RaceCinematicIntroMenuPrefabAsset, true));

            TryAddModule(new RaceWeatherLoaderModule(this, RaceModeData.Race));

            // Looked up once from the tracks catalog and shared by the racing line and checkpoint
            // modules; if the lookup yields null, FindRaceMarkerModelSet logs an error and the
            // checkpoint module receives a null marker set.
            var trackDescription = DatabaseManager.Instance.GetCatalog<TracksCatalog>().GetDescription(RaceModeData.Race.TrackUID);

            TryAddModule(new GCU3RacingLineManagementModule(this, trackDescription));
            TryAddModule(new RaceCheckpointsManagementModule(this, FindRaceMarkerModelSet(trackDescription)));
            TryAddModule(new DriveRatingGameModeModule(this, _driveRatingParameters));

            // Actor creation and racer creation are attached as sub-modules before the parent is
            // registered, so they arrive with it as one unit.
            var vehiclesCreationModule = new GCU3RaceModeVehiclesCreationModule(this, _actorAdditionalSettings);
            ((IGameModeModule)vehiclesCreationModule).AddSubModule(new VehicleActorCreationModule(this));
            ((IGameModeModule)vehiclesCreationModule).AddSubModule(new RacerCreationModule(this));
            TryAddModule(vehiclesCreationModule);

            TryAddModule(new GCU3DynamicAssistanceModule(this));

            TryAddModule(new GCU3GearBoxTypeApplierModule(this));           //applies gearbox settings to actors at startup

            TryAddModule(new RaceStartPlacingModule(this));

            TryAddModule(new RaceModeRankingModule(this));

            TryAddModule(new CountdownModule(this, _countdownParameters.CountdownPrefabAsset, true));
            TryAddModule(new OptionsMenusContainerModule(this, _optionsMenuModuleParameters, true));
            TryAddModule(new RaceSelectionMenusContainerModule(this, _raceSelectionMenusContainerModuleParameters, true));

            TryAddModule(new VehicleSelectionMenuModule(this, _vehicleSelectionMenuModuleParameters, true));
            TryAddModule(new SplitVehicleSelectionMenuModule(this, _splitVehicleSelectionMenuModuleParameters, true));
            TryAddModule(new EndRaceRewardMenuModule(this, _endRaceRewardModuleParameters, true));
            TryAddModule(new ModalConfirmMenuModule(this, _modalConfirmMenuModuleParameters, true));

            // only try to create the AR module if simple race AR version is present
            if (_raceARModuleParameters != null)
            {
                TryAddModule(new RaceARModule(this, _raceARModuleParameters));
            }

            // In local multiplayer, the race selection data module is built with this flag set, so
            // its configuration differs from single-player.
            var isLocalMultiplayer = (Data as GCU3RaceModeData).IsLocalMultiplayer();
            TryAddModule(new GameModes.Modules.RaceSelectionData.ConfigurableRaceSelectionDataModule(this, _raceSelectionDataModuleParameters, isLocalMultiplayer));

            TryAddModule(new FreeRaceEndMenuModule(this, _freeRaceEndMenuModuleParameters, true));

            // The out value reflects only the setup's EnableHighwayTraffic flag. It stays true
            // even when a later check in TryAddHighwayTrafficModules fails and no traffic module
            // is added.
            TryAddHighwayTrafficModules(out var enableHighwayTraffic);

            // Passives are added only when Data is a GCU3RaceModeData whose PostRaceHandler is not
            // a FreePlayPostRaceHandler, so free-play races get no passives module.
            if (Data != null && Data as GCU3RaceModeData is { PostRaceHandler: not FreePlayPostRaceHandler })
            {
                TryAddModule(new PassivesGamemodeModule(this));
            }

            TryAddModule(new RadioGameModeModule(this, _radioParameters));

            if (CarVibrationGameModeModule.CanThisModuleBeAdded(_curveVibrationGameModeModuleParamaters,
                    _fileVibrationGameModeModuleParamaters))
            {
                TryAddModule(new GCU3CarVibrationGameModeModule(this, _curveVibrationGameModeModuleParamaters,
                    _fileVibrationGameModeModuleParamaters));
            }

            TryAddModule(new GCU3ForceFeedbackGameModeModule(this));
            
            // With highway traffic enabled, TrafficAiManagementModule drives the AI and the race
            // AI module is left out. If traffic was enabled but its modules failed to add, neither
            // AI module is registered.
            if (!enableHighwayTraffic)
            {
                TryAddModule(new GCU3RaceAiManagementModule(this));
            }

            // Rubberbanding needs exactly one PlayerInput; with zero or two or more, the else
            // branch logs the actual count instead.
            if (PlayerInput.all.Count == 1)
            {
                TryAddModule(new RubberbandingGameModeModule(this, _rubberbandingParameters));
            }
            else
            {
                Debug.LogWarning($"The rubberbanding is not enabled because PlayerInput.all.Count > 1. Actual count: {PlayerInput.all.Count}");
            }

            TryAddModule(new AcrossTheLineModule(this, _acrossTheLineParameters, true));

            TryAddModule(new CatchUpTimeGameModeModule(this, _catchUpTimeGameModeModuleParamaters));
        }

        /// <summary>
        /// The flag is set before SendRaceEndEvent(true), so it already reads true when the race
        /// end event goes out; the subclass's give-up transition runs last.
        /// </summary>
        public void GiveUp()
        {
            HasGiveUp = true;
            SendRaceEndEvent(true);
            TransitionToGiveUpState();
        }

        /// <summary>
        /// Pass in this method when setting the state machine during the race.
        /// Used to register the fade request at the beginning of the retry
        /// </summary>
        protected override bool TryTransitionToRetryState()
        {
            // A fader request is registered only if a GCU3FadeManager instance exists; the base
            // retry transition runs either way and its result is returned.
            if (GCU3FadeManager.HasInstance)
            {
                GCU3FadeManager.Instance.RegisterFaderRequest(this, 0);
            }

            return base.TryTransitionToRetryState();
        }

        /// <summary>
        /// Pass in this method when setting the state machine during the race.
        /// </summary>
        public virtual bool TryTransitionToRaceEndState()
        {
            // The default lets the race end transition go ahead unconditionally; subclasses can
            // override it to block or delay the transition.
            return true;
        }

        /// <summary>
        /// Try to add the Highway traffic related modules.
        /// Highway traffic is enabled via the RaceModeSetup and the track description.
        /// If both those fields are set then we add the modules.
        /// </summary>
        private bool TryAddHighwayTrafficModules(out bool enableHighwayTraffic)
        {
            // The out flag starts false, so a missing setup or disabled traffic reports false
            // through both the out flag and the return value.
            enableHighwayTraffic = false;
            if (!GCU3RaceModeHelpers.TryGetCurrentRaceModeSetup(out var raceModeSetup))
            {
                IDrasarioLogger.LogWarning<GCU3Tags.RaceModes>("There is no IRaceModeSetup ! Could not set highway traffic.");
                return false;
            }

            if (!raceModeSetup.EnableHighwayTraffic)
            {
                // Race modes don't need to have a highway traffic module.
                return false;
            }

            // From here on the out flag is true. A failure below still returns false, which is why
            // BuildModules relies on the out flag rather than the return value.
            enableHighwayTraffic = raceModeSetup.EnableHighwayTraffic;

            if (!raceModeSetup.TryGetTrafficSettings(out var trafficSettings))
            {
                IDrasarioLogger.LogError<GCU3Tags.RaceModes>("There is no TrafficSettings set up! Please set it in the RaceModeSetup.");
                return false;
            }

            if (_trafficActorPrefab == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.RaceModes>("Traffic actor prefab is null. Please add a TrafficActor to the RaceMode or disable Highway traffic.");
                return false;
            }

            // Four modules are added together: vehicle creation with its actor sub-module, traffic
            // management with the settings, prefab and paint zone, traffic ranking, and traffic
            // AI.
            var trafficVehicleCreationModule = new RaceModeTrafficVehicleCreationModule(this);
            trafficVehicleCreationModule.AddSubModule(new TrafficActorCreationModule(this));
            TryAddModule(trafficVehicleCreationModule);
            TryAddModule(new TrafficManagementModule(this, trafficSettings, _trafficActorPrefab, _bodyPaintZoneUniqueId));
            TryAddModule(new RaceModeTrafficRankingModule(this));
            TryAddModule(new TrafficAiManagementModule(this));

            return true;
        }

        /// <summary>
        /// The base operations are queued first, then up to three more. Each Schedule method may
        /// return null, and the `is { }` patterns skip those, so only real operations are queued.
        /// </summary>
        protected override void OnGameModePreStart(ref QueuedAsyncOperations gameModeRequiredOperations)
        {
            base.OnGameModePreStart(ref gameModeRequiredOperations);

            if (SchedulePlayerRacerVehiclesCreation() is { } vehicleActorOperation)
            {
                gameModeRequiredOperations.AddOperation(vehicleActorOperation);
            }

            if (ScheduleTrackStreamingWarmup() is {} trackWarmupOperation)
            {
                gameModeRequiredOperations.AddOperation(trackWarmupOperation);
            }

            if (ScheduleTerrainStreamingWarmup() is {} terrainWarmupOperation)
            {
                gameModeRequiredOperations.AddOperation(terrainWarmupOperation);
            }
        }

        /// <summary>
        /// Any failure logs an error and returns null. The checks run in order: race mode data,
        /// track description, marker container, then the set matching the track's
        /// RaceMarkerModelSetId.
        /// </summary>
        public RaceMarkerModelSet FindRaceMarkerModelSet(TrackDescription trackDescription)
        {
            if (RaceModeData == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.RaceModes>("This is not a RaceModeData !");
                return null;
            }

            // The container is fetched from the DatabaseManager scene singleton before the track
            // check, and is used only after the track description is known to be non-null.
            var raceMarkerModelSetContainer =
                BaseSceneSingleton<DatabaseManager, SingletonNotAutoCreatable>.Instance
                    .GetScriptableObject<RaceMarkerModelSetContainer>();

            if (trackDescription is null)
            {
                IDrasarioLogger.LogError<GCU3Tags.RaceModes>($"There is no TrackDescription for this id [{RaceModeData.Race.TrackUID}]!");
                return null;
            }
            
            if (raceMarkerModelSetContainer == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.RaceModes>("There is no [RaceMarkerModelSetContainer] in the DatabaseManager !");
                return null;
            }

            if (!raceMarkerModelSetContainer.TryGetVehiclePresetBank(trackDescription.RaceMarkerModelSetId, out var raceMarkerModelSet))
            {
                IDrasarioLogger.LogError<GCU3Tags.RaceModes>("There is no [RaceMarkerModelSet] for this track !");
                return null;
            }

            return raceMarkerModelSet;
        }
    }
}

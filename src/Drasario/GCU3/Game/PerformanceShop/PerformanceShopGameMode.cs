namespace Drasario.GCU3.Game.PerformanceShop {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Text;
    using Drasario.Common;
    using Drasario.Core;
    using Drasario.Core.Audio;
    using Drasario.Core.Audio.FMOD;
    using Drasario.Core.FileSystem;
    using Drasario.Core.Game;
    using Drasario.Core.Inputs;
    using Drasario.Core.Platforms;
    using Drasario.Core.UI;
    using Drasario.Game.Actor;
    using Drasario.Game.Camera;
    using Drasario.Game.Save;
    using Drasario.GCU3.Catalogs;
    using Drasario.GCU3.Game.Save;
    using Drasario.GCU3.GameModes;
    using Drasario.GCU3.GameModes.Common;
    using Drasario.GCU3.GameModes.Modules;
    using Drasario.GCU3.GameModes.Modules.RaceSelectionData;
    using Drasario.GCU3.GameModes.PerformanceShop;
    using Drasario.GCU3.Save;
    using Drasario.GCU3.UI.PerformanceShop;
    using Drasario.GCU3.Vehicle;
    using Drasario.Racing.Actor.VehicleActor;
    using Drasario.UI;
    using Drasario.UI.PerformanceShop;
    using UnityEngine;
    using UnityEngine.Audio;

    using Logger = Drasario.Common.Logger;

    /// <summary>
    /// Gamemode representing the Performance shop in its exploration / edition state.
    /// </summary>
    [RequireComponent(typeof(Sequencer))]
    [RequireComponent(typeof(FreeRoamSequence))]
    [RequireComponent(typeof(CarDragSequence))]
    [RequireComponent(typeof(BuildingSelectedSequence))]
    [RequireComponent(typeof(BuildingPlacementSequence))]
    [RequireComponent(typeof(EngineerDragSequence))]
    [RequireComponent(typeof(FloorEditionSequence))]
    [RequireComponent(typeof(FurniturePlacementSequence))]
    [RequireComponent(typeof(ThemeEditionSequence))]
    [RequireComponent(typeof(EditionSequence))]
    public class PerformanceShopGameMode : IGameMode {

        #region Events

        /// <summary>
        /// Event called when the shop starts.
        /// Happen AFTER the pre-loading of required bundles, and occurs before the starting assets are instantiated.
        /// </summary>
        [HideInInspector]
        public event ShopEvent ShopStarted {
            // Removing before adding keeps each handler subscribed at most once, so a second
            // subscription of the same delegate is not invoked twice. The same pattern is used by
            // every event below.
            add {
                _shopStartedEvent -= value;
                _shopStartedEvent += value;
            }
            remove {
                // Removing a handler that was never added does nothing.
                _shopStartedEvent -= value;
            }
        }
        /// <summary>
        /// Event called when the active sequence changes.
        /// Be carreful not to set new sequence on this event, as leading to failure in event priority
        /// </summary>
        [HideInInspector]
        public event Sequencer.SequenceChangedEvent SequenceChanged {
            add {
                _sequenceChanged -= value;
                _sequenceChanged += value;
            }
            remove {
                _sequenceChanged -= value;
            }
        }
        /// <summary>
        /// Event called when a sequence modifies a building. Consider using this event to update the UL (such as Maintenance costs...).
        /// </summary>
        [HideInInspector]
        public event BuildingUpdatedEvent BuildingUpdated {
            add {
                _buildingUpdatedEvent -= value;
                _buildingUpdatedEvent += value;
            }
            remove {
                _buildingUpdatedEvent -= value;
            }
        }
        /// <summary>
        /// Event called when a building is selected.
        /// </summary>
        [HideInInspector]
        public event BuildingSelectionChangedEvent BuildingSelectionChanged {
            add {
                _buildingSelectionChangedEvent -= value;
                _buildingSelectionChangedEvent += value;
            }
            remove {
                _buildingSelectionChangedEvent -= value;
            }
        }
        /// <summary>
        /// Event called when a new Engineer is hired.
        /// </summary>
        [HideInInspector]
        public event EngineerHiredEvent EngineerHired {
            add {
                _engineerHiredEvent -= value;
                _engineerHiredEvent += value;
            }
            remove {
                _engineerHiredEvent -= value;
            }
        }
        /// <summary>
        /// Event called when the player holds down his finger over an engineer.
        /// </summary>
        [HideInInspector]
        public event HoldOnEngineerEvent HoldOnEngineer {
            add {
                _holdOnEngineerEvent -= value;
                _holdOnEngineerEvent += value;
            }
            remove {
                _holdOnEngineerEvent -= value;
            }
        }
        /// <summary>
        /// Event called when the player holds down his finger over a car.
        /// </summary>
        [HideInInspector]
        public event HoldOnVehicleEvent HoldOnVehicle {
            add {
                _holdOnVehicleEvent -= value;
                _holdOnVehicleEvent += value;
            }
            remove {
                _holdOnVehicleEvent -= value;
            }
        }
        /// <summary>
        /// Event called when the player holds down his finger over a building.
        /// </summary>
        [HideInInspector]
        public event HoldOnBuildingEvent HoldOnBuilding {
            add {
                _holdOnBuildingEvent -= value;
                _holdOnBuildingEvent += value;
            }
            remove {
                _holdOnBuildingEvent -= value;
            }
        }
        /// <summary>
        /// Event called when the player holds down his finger over a GridCell.
        /// </summary>
        [HideInInspector]
        public event HoldOnCellEvent HoldOnCell {
            add {
                _holdOnCellEvent -= value;
                _holdOnCellEvent += value;
            }
            remove {
                _holdOnCellEvent -= value;
            }
        }
        /// <summary>
        /// Event called when the player taps over something.
        /// </summary>
        [HideInInspector]
        public event TapOnObjectEvent TapOnObjects {
            add {
                _tapOnObjectsEvent -= value;
                _tapOnObjectsEvent += value;
            }
            remove {
                _tapOnObjectsEvent -= value;
            }
        }
        /// <summary>
        /// Event called when the player taps over a GridCell.
        /// </summary>
        [HideInInspector]
        public event TapOnCellEvent TapOnCell {
            add {
                _tapOnCellEvent -= value;
                _tapOnCellEvent += value;
            }
            remove {
                _tapOnCellEvent -= value;
            }
        }
        /// <summary>
        /// Event called when changes occur in the permissions.
        /// </summary>
        [HideInInspector]
        public event Action PermissionsChanged {
            add {
                _permissionsChangedEvent -= value;
                _permissionsChangedEvent += value;
            }
            remove {
                _permissionsChangedEvent -= value;
            }
        }
        /// <summary>
        /// Event called when a new building is added to the perfshop (<see cref="BuildingCategory"/>)
        /// </summary>
        public event Action<IBuilding> BuildingAdded {
            add {
                _buildingAddedEvent -= value;
                _buildingAddedEvent += value;
            }
            remove {
                _buildingAddedEvent -= value;
            }
        }
        /// <summary>
        /// Event called when a building is removed from the perfshop (<see cref="BuildingCategory"/>)
        /// </summary>
        public event Action<IBuilding> BuildingRemoved {
            add {
                _buildingRemovedEvent -= value;
                _buildingRemovedEvent += value;
            }
            remove {
                _buildingRemovedEvent -= value;
            }
        }
        /// <summary>
        /// Event called when a building is destroyed (<see cref="BuildingCategory"/>)
        /// </summary>
        public event Action<IBuilding> BuildingDestroyed {
            add {
                _buildingDestroyedEvent -= value;
                _buildingDestroyedEvent += value;
            }
            remove {
                _buildingDestroyedEvent -= value;
            }
        }
        /// <summary>
        /// Event called when the set of current vehicle changes.
        /// </summary>
        [HideInInspector]
        public event Action CurrentVehiclesChanged {
            add {
                _currentVehiclesChangedEvent -= value;
                _currentVehiclesChangedEvent += value;
            }
            remove {
                _currentVehiclesChangedEvent -= value;
            }
        }
        /// <summary>
        /// Event called when a building exploiting this security state is asked to be built, but construction has been denied
        /// </summary>
        [HideInInspector]
        public event Action<BuildingBlueprint> BuildAskedButDenied {
            add {
                _buildAskedButDenied -= value;
                _buildAskedButDenied += value;
            }
            remove {
                _buildAskedButDenied -= value;
            }
        }
        /// <summary>
        /// Event called when the theme is changed.
        /// </summary>
        [HideInInspector]
        public event Action ThemeChanged {
            add {
                _themeChangedEvent -= value;
                _themeChangedEvent += value;
            }
            remove {
                _themeChangedEvent -= value;
            }
        }

        #endregion

        #region Inspector accessors

        /// <summary>
        /// The grid in which the player can evolve.
        /// </summary>
        public Grid Grid => _grid;

        /// <summary>
        /// The camera currently used in the Perfomance Shop.
        /// </summary>
        public ClubCamera CameraFreeRoam {
            get => _cameraFreeRoam;
            set => _cameraFreeRoam = value;
        }

        /// <summary>
        /// The vehicle prefab.
        /// </summary>
        public Drasario.Racing.Actor.VehicleActor.VehicleActor VehiclePrefab {
            get => _vehiclePrefab;
            set => _vehiclePrefab = value;
        }

        /// <summary>
        /// Controls if intial building bundles should be preloaded at the begining of the pl perf shop.
        /// This is usually enabled as there are few building bundles and it allows to check for CD.
        /// </summary>
        public bool BuildingBundlesPreload {
            get => _buildingBundlesPreload;
            set => _buildingBundlesPreload = value;
        }

        /// <summary>
        /// The known reference to the warehouse.
        /// </summary>
        public Warehouse Warehouse {
            get => _warehouse;
            set => _warehouse = value;
        }

        /// <summary>
        /// Bundle path of the upgrade notification (UpgradeNotification).
        /// </summary>
        [FieldTooltip("Bundle path of the upgrade notification (UpgradeNotification).")]
        public string UpgradeNotificationBundlePath {
            get => _upgradeNotificationBundlePath;
            set => _upgradeNotificationBundlePath = value;
        }

        /// <summary>
        /// The reference to the Header UI of the Perf Shop.
        /// </summary>
        public UIHeaderMenu HeaderUI {
            get => _headerUI;
            set => _headerUI = value;
        }

        /// <summary>
        /// The reference to the Performance Shop menu of the Perf Shop.
        /// </summary>
        public LegacyUIPerfShopGauthIconMenu LegacyPerformanceShopMenu {
            get => _legacyPerfShopGauthIconMenu;
            set => _legacyPerfShopGauthIconMenu = value;
        }

        /// <summary>
        /// The reference to the Building Menu of the Perf Shop.
        /// </summary>
        public UIBuildMenu BuildUI {
            get => _buildUI;
            set => _buildUI = value;
        }

        /// <summary>
        /// List of cameras used upon intro for the Performance Shop.
        /// Will be activated if a character controller is to be created upon entry.
        /// </summary>
        public List<GameObject> IntroCameras {
            get => _introCameras;
            set => _introCameras = value;
        }

        #endregion


        #region Accessors

        /// <summary>
        /// Have access to the currently loaded performance shop data.
        /// </summary>
        [HideInInspector]
        public GCU3PerformanceShopSaveData PerformanceShopSaveData => _performanceShopSaveData;

        /// <summary>
        /// Exploitation mode data accessor.
        /// </summary>
        [HideInInspector]
        public PerformanceShopGameModeData ShopData => Data as PerformanceShopGameModeData;

        /// <summary>
        /// Have access to the current sequencer.
        /// </summary>
        [HideInInspector]
        public Sequencer Sequencer => _sequencer;

        /// <summary>
        /// The singleton instance of the current PL Perf Shop.
        /// Care is advised, as it is set upon <see cref="OnGameModePreStart"/> and reset upon <see cref="OnGameModePostStop"/> so you may be always getting null there.
        /// </summary>
        public static PerformanceShopGameMode Current {
            get; private set;
        }

        /// <summary>
        /// Have access to the currently displayed actors.
        /// </summary>
        [HideInInspector]
        public List<Drasario.Racing.Actor.VehicleActor.VehicleActor> CurrentVehicles => _vehicleActors;

        /// <summary>
        /// Have access to the currently set building.
        /// </summary>
        [HideInInspector]
        public List<IBuilding> CurrentBuildings => _buildings;

        /// <summary>
        /// Have access to the currently available engineers, except the socials.
        /// </summary>
        [HideInInspector]
        public List<PerformanceEngineer> ResidentEngineers => _residentEngineers;

        /// <summary>
        /// Have access to the social engineer.
        /// </summary>
        [HideInInspector]
        public PerformanceEngineer SocialEngineer {
            get => _socialEngineer;
            set => _socialEngineer = value;
        }

        /// <summary>
        /// Have access to the ref used to load social engineer
        /// </summary>
        [HideInInspector]
        public IAsyncRef SocialEngineerRef {
            get => _socialEngineerRef;
            set => _socialEngineerRef = value;
        }

        /// <summary>
        /// Have access to the current theme.
        /// </summary>
        [HideInInspector]
        public GameObject CurrentTheme => _theme;

        /// <summary>
        /// Contains references on the merge mesh of the furnitures.
        /// </summary>
        [HideInInspector]
        public FurnituresMergeMeshes FurnituresMergeMeshes => _furnituresMergeMeshes;

        [HideInInspector]
        public FloorMergeMeshes FloorMergeMeshes => _floorMergeMeshes;

        [HideInInspector]
        public BuildingWorkshop WorkshopSwitchingOriginalBuilding {
            get => _workshopSwitchingOriginalBuilding;
            set => _workshopSwitchingOriginalBuilding = value;
        }
        [HideInInspector]
        public Transform FadedActor {
            get => _fadedActor;
            set => _fadedActor = value;
        }
        [HideInInspector]
        public Transform WorkshopSwitchingOriginalBuildingFadedActor {
            get => _workshopSwitchingOriginalBuildingFadedActor;
            set => _workshopSwitchingOriginalBuildingFadedActor = value;
        }
        [HideInInspector]
        public CoroutineEx SwitchCoroutine {
            get => _switchCoroutine;
            set => _switchCoroutine = value;
        }
        public bool IsInEdtion {
            get => _isInEdition;
            set => _isInEdition = value;
        }

        #endregion

        #region Outer callbacks

        /// <summary>
        /// Called when the game mode instance is destroyed on app quit for example (not because GameModeManager is calling OnGameModePostStop).
        /// </summary>
        protected override void OnDestroy() {
            base.OnDestroy();
            Current = null;
        }

        /// <summary>
        /// Runs before the load operations. It resolves every sequence component, sets the
        /// permissions and Current, and queues the shop load.
        /// </summary>
        protected override void OnGameModePreStart(ref QueuedAsyncOperations gameModeRequiredOperations) {
            base.OnGameModePreStart(ref gameModeRequiredOperations);

            // Force RequireComponent on sequences and init map.
            List<Type> sequenceTypes = new List<Type>(_sequencesByType.Keys);
            for (int i = 0; i < sequenceTypes.Count; i++) {
                Type sequenceType = sequenceTypes[i];

                IPerformanceShopSequence sequence = gameObject.GetComponent(sequenceType) as IPerformanceShopSequence;

                // A missing sequence is logged but still stored as null, so GetSequence returns
                // null for that type.
                if (sequence == null) {
                    Logger.LogError(GetType().Name, "Performance Shop requires a sequence of type " + sequenceType.FullName);
                }

                _sequencesByType[sequenceType] = sequence;
            }

            PerformanceShopGameModeData shopData = (Data as PerformanceShopGameModeData);

            // Permissions start from the mode data and are changed at runtime only through the
            // permission methods below.
            _currentPermissions = shopData.Permissions;

            // Current is set here and cleared in OnGameModePostStop and OnDestroy, so it is null
            // outside that window.
            Current = this;


            //Preload requires ressources
            IAsyncOperationGroup requiredLoadingParallelOperations = new ParallelAsyncOperations();
            ((IAsyncOperationGroup)gameModeRequiredOperations).AddOperation(requiredLoadingParallelOperations);

            // However we need to the profile option ASAP as it determine the rest of the loading
            _shopLoadOperation = new LoadPerformanceShopOperation(this, shopData);
            // The owner profile arrives first, and the startup filters alter it before buildings,
            // vehicles and engineers are reported through the handlers below.
            _shopLoadOperation.OwnerProfileAvailable += OnOwnerProfileAvailable;
            _shopLoadOperation.VehicleInstantiated += OnPreLoadVehicleInstantiated;
            _shopLoadOperation.BuildingInstantiated += OnPreLoadBuildingInstantiated;
            _shopLoadOperation.EngineerInstantiated += OnPreLoadEngineerInstantiated;
            // A preloaded theme goes through the same path as a runtime change, with no success
            // callback.
            _shopLoadOperation.ThemeInstantiated += (loadedThemeRef) => OnThemeChanged(loadedThemeRef,null);
            // The shop load runs inside a parallel group, while the wait coroutine is queued as a
            // separate required operation after it.
            requiredLoadingParallelOperations.AddOperation(_shopLoadOperation);

            // Keeps the loading phase running for at least _waitingDelay seconds, 2 by default.
            IAsyncOperation waitCoroutineOperation = new IAsyncOperation(WaitXSecondsCoroutine(), string.Format("Wait {0} seconds", _waitingDelay));
            if (waitCoroutineOperation != null) {
                ((IAsyncOperationGroup)gameModeRequiredOperations).AddOperation(waitCoroutineOperation);
            }
        }

        /// <summary>
        /// When all the bundle have been loaded, the game mode instantiate the previous PL shop.
        /// </summary>
        protected override void OnPreStartOperationsComplete(IAsyncOperation operation) {
            // Called once every required operation has finished, so the profile, buildings and
            // engineers are all available here.
            base.OnPreStartOperationsComplete(operation);

            // The profile has to be applied before the sequences are initialised, because they may
            // read the grid and buildings it builds.
            ApplyProfile();

            _sequencer = gameObject.GetComponent<Sequencer>();
            _sequencer.SequenceChanged += OnSequenceChanged;

            foreach (IPerformanceShopSequence sequence in _sequencesByType.Values) {
                // Each sequence receives this mode; this relies on every entry having been
                // resolved in OnGameModePreStart.
                sequence._InitSequence(this);
            }

            // Furniture placed through the placement sequence joins CurrentBuildings through
            // OnFurniturePlaced.
            GetSequence<FurniturePlacementSequence>().PlacementOK += OnFurniturePlaced;
        }

        /// <summary>
        /// Entry point of the game mode. Started when a gamemode is manager to this one, after the loading of its bundles.
        /// </summary>
        protected override void OnGameModeStart() {
            base.OnGameModeStart();

            // This handler does nothing, but it is subscribed here and unsubscribed in
            // OnGameModeStop.
            Grid.CornerUpdated += OnCornersUpdated;

            // By default, we set the default sequence to the free roam.
            _sequencer.PushSequence(GetSequence<FreeRoamSequence>());

            TouchDeviceInputManager.Instance.TouchEvent += OnTouch;
            TouchDeviceInputManager.Instance.TapEvent += OnTap;
            TouchDeviceInputManager.Instance.HoldEvent += OnHold;
            TouchDeviceInputManager.Instance.PinchedEvent += OnPinch;
            // Clears any pinch state left from before, so a pinch has to begin after start to
            // count.
            _pinchStarted = false;

            ShowUI(UI.BuildPanel, false);

            DisplayHeader();

            Warehouse.VehicleWithdrawn += OnVehicleWithdrawnFromWarehouse;
            Warehouse.VehicleDeposited += OnVehicleDepositedToWarehouse;

            // ShopStarted fires before the startup filters run and before the menus are shown.
            if (_shopStartedEvent != null) {
                _shopStartedEvent();
            }
            // The startup filters run in sorted order; see StartupStateComparer.
            ApplyStartupFilter();


            PerformanceShopMenuContainerModule performanceShopMenuContainerModule;
            TryGetFirstModuleOfType(out performanceShopMenuContainerModule);
            // This assumes the menu container module was added and has already spawned its prefab.
            PerformanceShopMenuContainer menuContainer = ((IGameModePrefabSpawnerModule<PerformanceShopMenuContainer>)performanceShopMenuContainerModule).PrefabInstance;
            menuContainer.FreeRoamMenu.Initialize();
            ((IMenu)menuContainer.FreeRoamMenu).Show();

            //Enable front camera at the end of startup, so not to see all the buildings and cars, build. As furniture sets up other things like exposition and creation of turfs, this is done before.
            BaseSceneSingleton<CameraManager, SingletonNotAutoCreatable>.Instance.GetMainFrame().Enable(true);
        }

        /// <summary>
        /// Called before the game mode exit the mode due to another gamemode starting .
        /// </summary>
        protected override void OnGameModeStop() {
            // We stop the intro cam coroutine moving.
            UnplugFlowForIntroCamera();

            // The sequencer is stopped before the UI is hidden and the input handlers are removed.
            Sequencer.Stop();

            HideUI(UI.GauthIcon, false);
            HideUI(UI.Warehouse, false);
            HideUI(UI.Header, false);

            // Releases any pause prevention this mode registered on the header.
            if (HeaderUI != null && HeaderUI.PausePreventer != null) {
                HeaderUI.PausePreventer.Remove(this);
            }

            HideUI(UI.BuildPanel, false);

            Grid.CornerUpdated -= OnCornersUpdated;

            // if singleton still exist, it's therefore destroyed by level quit without cleaning singleton instance
            if (TouchDeviceInputManager.HasInstance) {
                TouchDeviceInputManager.Instance.TouchEvent -= OnTouch;
                TouchDeviceInputManager.Instance.TapEvent -= OnTap;
                TouchDeviceInputManager.Instance.HoldEvent -= OnHold;
                TouchDeviceInputManager.Instance.PinchedEvent -= OnPinch;
            }

            Warehouse.VehicleWithdrawn -= OnVehicleWithdrawnFromWarehouse;
            Warehouse.VehicleDeposited -= OnVehicleDepositedToWarehouse;


            // Only filters whose phase is Started are removed from the mode data.
            RemoveAppliedStartupFilters();
            _cameraFreeRoam = null;

            CameraHandlerModule cameraHandlerModule;
            if (TryGetFirstModuleOfType(out cameraHandlerModule)) {
                // This is needed only when stop happens before the camera was instantiated;
                // otherwise OnCameraInstantiated already unsubscribed.
                cameraHandlerModule.PrefabInstantiated -= OnCameraInstantiated;
            }

            base.OnGameModeStop();
        }

        /// <summary>
        /// Called after the previous PL Perf Shop is removed.
        /// </summary>
        protected override void OnGameModePostStop() {
            // Tears down everything the mode created and drops every event subscriber, so nothing
            // survives into the next session.
            base.OnGameModePostStop();

            // The merge meshes are destroyed and set to null. A later restart of this instance
            // would need new ones.
            _furnituresMergeMeshes.Destroy();
            _furnituresMergeMeshes = null;
            _floorMergeMeshes.Destroy();
            _floorMergeMeshes = null;

            _performanceShopSaveData = null;

            _sequencesByType.Clear();
            _sequencesByType = null;

            _sequencer.SequenceChanged -= OnSequenceChanged;
            _sequencer = null;

            // The null check guards only the loop. Clear on the next line still assumes the list
            // exists.
            if (_residentEngineers != null) {
                for (int i = 0; i < _residentEngineers.Count; i++) {
                    Destroy(_residentEngineers[i]?.gameObject);
                }
            }
            _residentEngineers.Clear();
            _residentEngineers = null;

            // Each resident engineer's asset reference is released once. The references are kept
            // in this dictionary from instantiation until this point.
            foreach (KeyValuePair<PerformanceEngineer, IAsyncRef> pair in _residentEngineersRefDictionary) {
                pair.Value.Unref();
            }

            _residentEngineersRefDictionary.Clear();
            _residentEngineersRefDictionary = null;

            if (_vehicleActors != null) {
                _vehicleActors.Clear();
                _vehicleActors = null;
            }

            if (_buildings != null) {
                for (int i = 0; i < _buildings.Count; i++) {
                    // Handlers are removed before each building is destroyed, so destruction does
                    // not call back into this mode.
                    _buildings[i].BuildingUpdated -= OnBuildingUpdated;
                    _buildings[i].SelectionChanged -= OnBuildingSelectionChanged;
                    Destroy(_buildings[i].gameObject);
                }
                _buildings.Clear();
                _buildings = null;
            }

            if (_socialEngineer != null) {
                Destroy(_socialEngineer.gameObject);
                _socialEngineer = null;
            }
            if(_socialEngineerRef != null) {
                _socialEngineerRef.Unref();
                _socialEngineerRef = null;
            }

            // The theme's asset reference and its instance are released separately, because the
            // instance was created from that reference.
            if (_themeAssetBunbleRef != null) {
                _themeAssetBunbleRef.Unref();
                _themeAssetBunbleRef = null;
            }
            if (_theme != null) {
                Destroy(_theme);
                _theme = null;
            }

            if (_tappedObjects != null) {
                _tappedObjects.Clear();
                _tappedObjects = null;
            }

            // The zoning restriction is created in BuildModules and disposed only here.
            if (_gridZoningRestriction != null) {
                _gridZoningRestriction.Dispose();
                _gridZoningRestriction = null;
            }

            _grid._Destroy();
            _grid = null;

            _touchedCar = null;

            if (_wronglyReconstructedBuildings != null) {
                _wronglyReconstructedBuildings.Clear();
                _wronglyReconstructedBuildings = null;
            }
            _workshopSwitchingOriginalBuilding = null;
            if (_switchCoroutine != null) {
                // Stops a workshop switch that is still running, so it cannot act on destroyed
                // buildings.
                CoroutineManager.Stop(_switchCoroutine);
                _switchCoroutine = null;
            }
            _fadedActor = null;
            _workshopSwitchingOriginalBuildingFadedActor = null;

            _shopStartedEvent = null;
            _sequenceChanged = null;
            _buildingUpdatedEvent = null;
            _buildingSelectionChangedEvent = null;
            _engineerHiredEvent = null;
            _holdOnEngineerEvent = null;
            _holdOnVehicleEvent = null;
            _holdOnBuildingEvent = null;
            _holdOnCellEvent = null;
            _tapOnObjectsEvent = null;
            _tapOnCellEvent = null;
            _permissionsChangedEvent = null;
            _buildingDestroyedEvent = null;
            _currentVehiclesChangedEvent = null;
            _buildAskedButDenied = null;
            _themeChangedEvent = null;

            // Deleting each preventer releases every holder, whatever its count.
            if (_uiPreventers != null) {
                foreach (Preventer<object> pair in _uiPreventers.Values) {
                    if (pair != null) {
                        ((IPreventer<object>)pair).Delete();
                    }
                }
                _uiPreventers.Clear();
                _uiPreventers = null;
            }

            if (DatabaseManager.HasInstance) {
                StructureCatalog structureCatalog = DatabaseManager.Instance.GetCatalog<StructureCatalog>();
                if (structureCatalog != null) {
                    // The structure materials are shared through the catalog, and they are
                    // destroyed when the shop ends.
                    foreach (StructureCatalog.StructureMaterial material in structureCatalog.Materials) {
                        material.DestroyMaterial();
                    }
                }
            }

            Current = null;

            // The load operation's handlers are removed before it is deleted, so a late callback
            // cannot reach this torn-down mode.
            if (_shopLoadOperation != null) {
                _shopLoadOperation.OwnerProfileAvailable -= OnOwnerProfileAvailable;
                _shopLoadOperation.VehicleInstantiated -= OnPreLoadVehicleInstantiated;
                _shopLoadOperation.BuildingInstantiated -= OnPreLoadBuildingInstantiated;
                _shopLoadOperation.EngineerInstantiated -= OnPreLoadEngineerInstantiated;
                _shopLoadOperation.Delete();
                _shopLoadOperation = null;
            }
        }

        public override AudioMixerGroup GetMusicAudioMixerGroup() {
            return null;
        }

        #endregion

        #region Modules

        /// <summary>
        /// Defines Modules content.
        /// </summary>
        protected override void BuildModules() {
            // Modules are registered in this order. Those built with required set to true are
            // needed by the mode.
            base.BuildModules();

            PerformanceShopGameModeSettings settings = ModeSettings as PerformanceShopGameModeSettings;

            // Required Modules
            TryAddModule(new VehiclePreviewModule(this, _raceVehiclePreviewModuleParameters, preload: true));
            TryAddModule(new PerformanceShopVehiclePreviewModule(this, _performanceShopVehiclePreviewModuleParameters, preload: true));
            TryAddModule(new MapPreviewModule(this, _mapPreviewModuleParameters, preload: true));
            TryAddModule(new CareerRaceSelectionDataModule(this, _raceSelectionDataModuleParameters));
            TryAddModule(new OptionsMenusContainerModule(this, _optionsMenuModuleParameters, true));
            TryAddModule(new RaceSelectionMenusContainerModule(this, _raceSelectionMenusContainerModuleParameters, true));
            TryAddModule(new VehicleSelectionMenuModule(this, _raceVehicleSelectionMenuModuleParameters, true));
            TryAddModule(new PerformanceShopVehicleSelectionMenuModule(this, _performanceShopVehicleSelectionMenuModuleParameters, true));

            TryAddModule(new PerformanceShopMenuContainerModule(this, _performanceShopMenuContainerPrefabAsset, true));

            TryAddModule(new PerformanceShopVehicleActorCreationModule(this, _vehiclePrefab.gameObject, _vehicleActorAdditionalSettings));

            TryAddModule(new ModalConfirmMenuModule(this, _modalConfirmMenuModuleParameters, true));
            TryAddModule(new SkippableCinematicMenuModule(this, _skippableCinematicMenuModuleParameters, true));
            TryAddModule(new VehicleInteriorViewMenuModule(this, _vehicleInteriorViewMenuModuleParameters, true));

            PerformanceShopQuickNavModule performanceShopQuickNavModule = new PerformanceShopQuickNavModule(this, _quickNavParameters);
            performanceShopQuickNavModule.AddSubModule(new BuildingMapperModule(this));
            TryAddModule(performanceShopQuickNavModule);
            TryAddModule(new PassivesGamemodeModule(this));

            // Optionnal modules
            TryAddModule(new BuildingPreviewModule(this, _buildingPreviewModuleParameters, true));


            TryAddModule(new EngineersAssignementGamemodeModule(this));
            // Any missing link in the chain yields null, and the management module then receives
            // no profile engineers.
            IReadOnlyList<GCU3EngineerSaveData> profileEngineersToInstantiate = TrueSingleton<GCU3SaveStrategy>.Instance.GetModule<GCU3PlayerSaveModule>()?.PlayerSaveData?.OwnedEngineers?.OwnedEngineers;
            // Created once and shared by both engineer modules, so both restrict zones on the same
            // grid.
            if(_gridZoningRestriction == null) {
                _gridZoningRestriction = new Drasario.GCU3.Game.Engineers.Zoning.GridZoningRestriction(_grid);
            }
            TryAddModule(new EngineersManagementModule(this, _engineersManagementParameters, profileEngineersToInstantiate, _gridZoningRestriction));
            IReadOnlyList<GCU3Engineer> engineersToCreate = settings?.DefaultEngineers;
            // Scene engineers are added only when the settings define at least one default
            // engineer.
            if ((engineersToCreate != null) && (engineersToCreate.Count > 0)) {
                TryAddModule(new SceneEngineersModule(this, engineersToCreate, _gridZoningRestriction));
            }
            TryAddModule(new EngineersPOIModule(this, _engineersPOIParameters));
            TryAddModule(new EngineersAssignementMenuModule(this, _engineersManagementParameters,true));
            TryAddModule(new PerformanceShopBuildingUpgradeAnimationModule(this, _upgradeAnimationModuleSettings, true));
            TryAddModule(new CursorSelectionModule<IBuilding>(this));
            TryAddModule(new OutlinerGameModeModule(this));
            CameraHandlerModule cameraHandlerModule = new CameraHandlerModule(this, settings.CameraModuleSettings, true);
            TryAddModule(cameraHandlerModule);
            // Unsubscribed in OnCameraInstantiated after the first call, or in OnGameModeStop if
            // that never happened.
            cameraHandlerModule.PrefabInstantiated += OnCameraInstantiated;
            TryAddModule(new FreeRoamCameraConfinmentModule(this, _freeRoamCameraConfinmentParameters));
            TryAddModule(new PerformanceShopGridGraphicsModule(this, settings.GridGraphicsParameters, true));
        }
        #endregion



        #region Callbacks

        /// <summary>
        /// Input is unplugged during the pause and the pinch is reset, so a gesture that crossed
        /// the pause is not resumed.
        /// </summary>
        protected override void OnGameModePaused() {
            //Those callback shouldn't be called again when resuming
            _pinchStarted = false;
            TouchDeviceInputManager.Instance.TouchEvent -= OnTouch;
            TouchDeviceInputManager.Instance.TapEvent -= OnTap;
            TouchDeviceInputManager.Instance.HoldEvent -= OnHold;
            TouchDeviceInputManager.Instance.PinchedEvent -= OnPinch;
            base.OnGameModePaused();
        }

        protected override void OnGameModeResumed() {
            base.OnGameModeResumed();
            TouchDeviceInputManager.Instance.TouchEvent += OnTouch;
            TouchDeviceInputManager.Instance.TapEvent += OnTap;
            TouchDeviceInputManager.Instance.HoldEvent += OnHold;
            TouchDeviceInputManager.Instance.PinchedEvent += OnPinch;
        }

        /// <summary>
        /// Go out of the perfshop and comes back on the map.
        /// </summary>
        public void ExitMode() {

            // ExitMode does nothing unless this is the current game mode.
            if (BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.CurrentGameMode != this) {
                //A fullscreen video is probably played in another game mode, we are stopping the requests of free roam camera to avoid ping-pong between game modes
                return;
            }
        }

        /// <summary>
        /// Returns a station (within the perf shop) of the type specified.
        /// </summary>
        public T GetSequence<T>() where T : IPerformanceShopSequence {

            // Returns null for a type that is not registered or whose component was not found.
            if (_sequencesByType.ContainsKey(typeof(T))) {
                if (_sequencesByType[typeof(T)] is T) {
                    return _sequencesByType[typeof(T)] as T;
                }
                return default(T);
            }

            return default(T);
        }

        /// <summary>
        /// Shows a UI.
        /// </summary>
        /// <param name="UIToShow">The UI to show.</param>
        /// <param name="fade">
        /// If set to true, the element will fade in. Be sure that the element will behave correctly about this parameter.
        /// </param>
        public IMenu ShowUI(UI UIToShow, bool fade) {
            // A UI with any active preventer is never shown, and null is returned.
            if (IsUIPrevented(UIToShow)) {
                return null;
            }

            switch (UIToShow) {
                case UI.BuildPanel: {
                        // The build panel needs the AddBuildings permission. With fade set it is
                        // returned but not shown.
                        if (BuildUI != null && HasPermissions(PermissionFlags.AddBuildings)) {
                            if (!fade) {
                                BuildUI.Show();

                            }
                            return BuildUI;
                        }
                    }
                    break;

                case UI.Header: {
                        if (HeaderUI != null) {

                            if (fade == true) {
                                HeaderUI.FadeIn();
                            }
                            else {
                                HeaderUI.Show();
                            }
                            return HeaderUI;
                        }
                    }
                    break;
                case UI.GauthIcon: {
                        if (LegacyPerformanceShopMenu != null) {
                            if (fade == true) {
                                LegacyPerformanceShopMenu.FadeIn();
                            }
                            else {
                                LegacyPerformanceShopMenu.Show();
                            }
                            return LegacyPerformanceShopMenu;
                        }
                    }
                    break;
                case UI.Workshop: {
                        PerformanceShopMenuContainerModule performanceShopMenuContainerModule;
                        TryGetFirstModuleOfType(out performanceShopMenuContainerModule);
                        PerformanceShopMenuContainer menuContainer = ((IGameModePrefabSpawnerModule<PerformanceShopMenuContainer>)performanceShopMenuContainerModule).PrefabInstance;
                        ((IMenu)menuContainer.WorkshopMenu).Show();

                        return menuContainer.WorkshopMenu;
                    }

                case UI.ParkingCar: {
                        PerformanceShopMenuContainerModule performanceShopMenuContainerModule;
                        TryGetFirstModuleOfType(out performanceShopMenuContainerModule);
                        PerformanceShopCloseUpCarMenu parkingCarMenu = ((IGameModePrefabSpawnerModule<PerformanceShopMenuContainer>)performanceShopMenuContainerModule).PrefabInstance.CloseUpCarMenu;
                        ((IMenu)parkingCarMenu).Show();
                        return parkingCarMenu;
                    }
            }

            return null;
        }

        /// <summary>
        /// Make a UI disappear.
        /// </summary>
        /// <param name="UIToHide">The UI to hide.</param>
        /// <param name="fade">If set to true, the element will fade.</param>
        public void HideUI(UI UIToHide, bool fade) {
            switch (UIToHide) {
                case UI.BuildPanel: {
                        // The build panel is hidden only without a fade. A fade request leaves it
                        // as it is.
                        if (BuildUI != null && !fade) {
                            BuildUI.Hide();
                        }
                    }
                    break;

                case UI.Header: {
                        if (HeaderUI != null) {
                            if (fade) {
                                HeaderUI.FadeOut();
                            }
                            else {
                                HeaderUI.Hide();
                            }
                        }
                    }
                    break;

                case UI.GauthIcon: {
                        if (LegacyPerformanceShopMenu != null) {
                            if (fade) {
                                LegacyPerformanceShopMenu.FadeOut();
                            }
                            else {
                                LegacyPerformanceShopMenu.Hide();
                            }
                        }
                    }
                    break;
                case UI.Warehouse: {
                        if(Warehouse.WarehouseMenu != null) {
                            Warehouse.WarehouseMenu.Hide();
                        }
                    }
                    break;

                case UI.Workshop: {
                        PerformanceShopMenuContainerModule performanceShopMenuContainerModule;
                        TryGetFirstModuleOfType(out performanceShopMenuContainerModule);
                        ((IMenu)((IGameModePrefabSpawnerModule<PerformanceShopMenuContainer>)performanceShopMenuContainerModule).PrefabInstance.WorkshopMenu).Hide();
                    }
                    break;

                case UI.ParkingCar: {
                        PerformanceShopMenuContainerModule performanceShopMenuContainerModule;
                        TryGetFirstModuleOfType(out performanceShopMenuContainerModule);
                        ((IMenu)((IGameModePrefabSpawnerModule<PerformanceShopMenuContainer>)performanceShopMenuContainerModule).PrefabInstance.CloseUpCarMenu).Hide();
                    }
                    break;
            }
        }

        /// <summary>
        /// Allows to prevent a UI to be shown, while showCount is superior to 0. showCount must not be inferior 0.
        /// </summary>
        public void AddUIPreventer(UI preventedUI, object preventer, bool fade) {

            // Preventers are counted per UI and hold distinct owner objects. The UI is hidden only
            // when the first owner arrives.
            Preventer<object> uiPreventer = null;
            //If not already preventing UI, create a preventer indexed by UI
            if (!_uiPreventers.TryGetValue(preventedUI, out uiPreventer)) {
                uiPreventer = new Preventer<object>();
                _uiPreventers.Add(preventedUI, uiPreventer);
            }

            uiPreventer.Add(preventer);

            //If this is the first preventer for this UI, hide UI
            if (((IPreventer<object>)uiPreventer).Count() == 1) {
                HideUI(preventedUI, fade);
            }
        }

        /// <summary>
        /// Allows to prevent a UI to be shown, while showCount is superior to 0. showCount must not be inferior 0.
        /// </summary>
        public void RemoveUIPreventer(UI preventedUI, object preventer, bool fade) {

            // Removing from a UI that was never prevented does nothing.
            if (!_uiPreventers.ContainsKey(preventedUI)) {
                return;
            }

            _uiPreventers[preventedUI].Remove(preventer);

            //If there is no more preventer to this UI, show the UI
            if (((IPreventer<object>)_uiPreventers[preventedUI]).IsEmpty()) {
                ShowUI(preventedUI, fade);
            }
        }

        /// <summary>
        /// Allows to get info on the prevention of a UI show.
        /// </summary>
        private bool IsUIPrevented(UI ui) {
            // After post-stop the dictionary is null, and every UI then counts as not prevented.
            if ((_uiPreventers == null) || (!_uiPreventers.ContainsKey(ui))) {
                return false;
            }
            return !((IPreventer<object>)_uiPreventers[ui]).IsEmpty();
        }

        /// <summary>
        /// Displays the top UI (buttons...).
        /// </summary>
        private void DisplayHeader() {
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Called when the current active sequence changes.
        /// </summary>
        /// <param name="sequence">The previously or newly activated sequence.</param>
        /// <param name="type">The type of event that occured.</param>
        private void OnSequenceChanged(ISequence sequence, Sequencer.SequenceEventType type) {
            if (_sequenceChanged != null) {
                _sequenceChanged(sequence, type);
            }
        }

        /// <summary>
        /// Called when the map button is clicked.
        /// </summary>
        public void OnMapButtonClicked() {
            ExitMode();
        }

        #region Inputs

        /// <summary>
        /// Called when the screen is being touched.
        /// </summary>
        /// <param name="touchPosition">The screen position of the touch.</param>
        /// <param name="touchMotion">The screen position delta of the touch.</param>
        /// <param name="touchPhase">The phase in which the touch occurs.</param>
        private void OnTouch(Vector2 touchPosition, Vector2 touchMotion, TouchPhase touchPhase) {
            // A touch on a car stops camera motion until the finger either drags far enough or is
            // lifted.
            if (touchPhase == TouchPhase.Began) {
                RaycastHit hitInfo = new RaycastHit();
                // Only colliders within 50 units of the free roam camera are tested.
                if (Physics.Raycast(CameraFreeRoam.Camera.ScreenPointToRay(touchPosition), out hitInfo, 50f)) {
                    GameObject touched = hitInfo.collider.gameObject;


                    _touchedCar = touched.GetComponentInParent<Drasario.Racing.Actor.VehicleActor.VehicleActor>();
                    // The start position is recorded even when no car is hit; it is used only
                    // while _touchedCar is set.
                    _touchedCarTouchBeginPos = touchPosition;

                    if (_touchedCar != null) {
                        CameraFreeRoam.AddMotionPreventer(this);
                    }
                }
            }
            else if (_touchedCar != null) {
                // The drag threshold is given in inches and converted to pixels, so it is the same
                // physical distance on any screen density.
                if (touchPhase == TouchPhase.Moved && Vector2.Distance(touchPosition, _touchedCarTouchBeginPos) >= DeviceHelper.InchesToPixels(GetSequence<CarDragSequence>().MoveForCarDrag)) {

                    HoldOnVehicleEvent handler = _holdOnVehicleEvent;
                    if (handler != null) {
                        handler(_touchedCar, _touchedCarTouchBeginPos);
                    }
                    // The car is released after a drag has started, so a single touch raises at
                    // most one HoldOnVehicle.
                    _touchedCar = null;
                    CameraFreeRoam.RemoveMotionPreventer(this);
                }
                else if (InputExtensions.IsOver(touchPhase)) {
                    _touchedCar = null;
                    CameraFreeRoam.RemoveMotionPreventer(this);
                }
            }
        }

        /// <summary>
        /// Called when the screen is being tapped.
        /// </summary>
        /// <param name="touchPosition">The screen position of the tap.</param>
        private void OnTap(Vector2 touchPosition) {
            // Every collider along the ray is gathered, with no distance limit.
            RaycastHit[] hitInfo = Physics.RaycastAll(_cameraFreeRoam.Camera.ScreenPointToRay(touchPosition));

            bool intercepted = false;

            if (_tapOnObjectsEvent != null) {
                foreach (RaycastHit hit in hitInfo) {
                    // _tappedObjects is reused between taps and cleared at the end, so the
                    // handlers must not keep a reference to it.
                    _tappedObjects.Add(hit.collider.gameObject);
                }
                // With several subscribers, only the last one's return value decides whether the
                // tap was intercepted.
                intercepted = _tapOnObjectsEvent(_tappedObjects);
            }

            if (!intercepted) {
                // The cell is computed only when no object handler intercepted the tap.
                GridCell touchedCell = Grid.ScreenPointToCell(touchPosition);
                if (_tapOnCellEvent != null) {
                    _tapOnCellEvent(touchedCell);
                }
            }

            _tappedObjects.Clear();
        }

        /// <summary>
        /// Called when the screen is being held.
        /// </summary>
        /// <param name="touchPosition">The last screen position of the hold.</param>
        private void OnHold(Vector2 touchPosition) {
            // Holds cast from the main camera, whereas taps and touches cast from the free roam
            // camera.
            RaycastHit[] hitInfo = Physics.RaycastAll(BaseSceneSingleton<CameraManager, SingletonNotAutoCreatable>.Instance.MainCamera.ScreenPointToRay(touchPosition));

            bool intercepted = false;

            if (hitInfo.Length > 0) {
                foreach (RaycastHit hit in hitInfo) {
                    // The first collider that any handler claims wins, and the remaining hits are
                    // ignored.
                    intercepted = HandleHold(hit.collider, touchPosition);
                    if (intercepted == true) {
                        break;
                    }
                }
            }

            // Cell holds are raised only when no object took the hold and the point maps to a
            // cell.
            if (!intercepted && _holdOnCellEvent != null) {
                GridCell itemOnPerfshop = Grid.ScreenPointToCell(touchPosition);
                if (itemOnPerfshop != null) {
                    _holdOnCellEvent(itemOnPerfshop);
                }
            }
        }

        /// <summary>
        /// Manage the handling of hold on an item
        /// </summary>
        /// <param name="underTouch"></param>
        /// <param name="touchPosition"></param>
        /// <returns></returns>
        private bool HandleHold(Collider underTouch, Vector2 touchPosition) {
            // For each collider the priority is engineer, then vehicle, then building. A building
            // with a car parked on it yields the car.
            GameObject touched = underTouch.gameObject;

            if (_holdOnEngineerEvent != null) {
                PerformanceEngineer engineer = touched.GetComponentInParent<PerformanceEngineer>();
                if (engineer != null) {
                    _holdOnEngineerEvent(engineer);
                    return true;
                }
            }

            if (_holdOnVehicleEvent != null) {
                Drasario.Racing.Actor.VehicleActor.VehicleActor actor = touched.GetComponentInParent<Drasario.Racing.Actor.VehicleActor.VehicleActor>();
                if (actor != null) {
                    _holdOnVehicleEvent(actor, touchPosition);
                    return true;
                }
            }


            if (_holdOnBuildingEvent != null) {
                IBuilding buildingOnShop = touched.GetComponentInParent<IBuilding>();
                if (buildingOnShop != null) {
                    _holdOnBuildingEvent(buildingOnShop);
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Called when the screen is being pinched.
        /// </summary>
        /// <param name="pinch">Params corresponding to the current state of the pinch.</param>
        private void OnPinch(Pinch pinch) {

            // Pinch tracking starts only while ReturnToMap is granted.
            if (pinch.phase == Pinch.PinchPhase.Began && HasPermissions(PermissionFlags.ReturnToMap)) {
                _pinchStarted = true;
                _curPinchDeltaMagnitude = 0f;
            }
            else if (_pinchStarted) {

                if (pinch.phase == Pinch.PinchPhase.Ended) {
                    _pinchStarted = false;
                    _curPinchDeltaMagnitude = 0f;
                    return;
                }

                // The accumulated magnitude is only summed while _considerLeavingOnPinchOut is
                // set; otherwise it stays 0.
                if (_considerLeavingOnPinchOut) {
                    _curPinchDeltaMagnitude += pinch.deltaMagnitude;
                }
            }

        }
        #endregion

        #region Vehicles

        /// <summary>
        /// Returns the UnifiedVehicle whose download ID matches the one specified.
        /// Returns null if no such UnifiedVehicle is currently displayed.
        /// </summary>
        /// <param name="actorUID">The UID of the UnifiedVehicle.</param>
        public Drasario.Racing.Actor.VehicleActor.VehicleActor FindVehicleByUID(UniqueId actorUID) {
            // Linear search on the vehicle model's UniqueId; the result is null when no displayed
            // car matches.
            return CurrentVehicles.Find((actor) => {
                return ((IVehicleActor)actor).VehicleModel.UniqueId == actorUID;
            });
        }

        /// <summary>
        /// Called when a car was loaded from profile.
        /// </summary>
        /// <param name="loadedActor">The preloaded actor.</param>
        private void OnPreLoadVehicleInstantiated(Drasario.Racing.Actor.VehicleActor.VehicleActor loadedActor) {
            _vehicleActors.Add(loadedActor);
        }

        /// <summary>
        /// Called when a vehicle has been withdrawn from the warehouse.
        /// </summary>
        /// <param name="withdrawnVehicle">The withdrawn car.</param>
        private void OnVehicleWithdrawnFromWarehouse(IActor withdrawnVehicle) {
            // A withdrawn car whose UID is already displayed is logged and not added, so
            // CurrentVehicles never holds a UID twice through this path.
            if (FindVehicleByUID(((IVehicleActor)(Drasario.Racing.Actor.VehicleActor.VehicleActor)withdrawnVehicle).VehicleModel.UniqueId) == null) {
                CurrentVehicles.Add(withdrawnVehicle as Drasario.Racing.Actor.VehicleActor.VehicleActor);
                if (_currentVehiclesChangedEvent != null) {
                    _currentVehiclesChangedEvent();
                }
            }
            else {
                Logger.LogError(GetType().Name, "A vehicle has been withdrawn from warehouse, but it is already existing in the shop ! (" + ((Drasario.Racing.Actor.VehicleActor.VehicleActor)withdrawnVehicle).SaveData.VehicleModel.Name + ")");
            }
        }

        /// <summary>
        /// Called when a vehicle has been deposited to the warehouse.
        /// </summary>
        /// <param name="depositedVehicle">The deposited car.</param>
        private void OnVehicleDepositedToWarehouse(Drasario.Racing.Actor.VehicleActor.VehicleActor depositedVehicle, bool wasSwapped) {
            CurrentVehicles.Remove(depositedVehicle);
            // The WarehouseOpened progression flag is set only on the player's own shop and only
            // once.
            if (IsLoggedPlayerOwnPerfShop() && !_performanceShopSaveData.PerformanceShopProgressionFlags.HasFlag(ProgressionFlags.WarehouseOpened)) {
                PerformanceShopSaveData.SetProgressionFlags(ProgressionFlags.WarehouseOpened, true);

            }
            if (_currentVehiclesChangedEvent != null) {
                _currentVehiclesChangedEvent();
            }
        }

        #endregion

        #region Buildings

        /// <summary>
        /// Called when a building was preloaded.
        /// </summary>
        /// <param name="loadedBuilding">The preloaded building.</param>
        private void OnPreLoadBuildingInstantiated(IBuilding loadedBuilding) {
            // Preloaded buildings subscribe here. Buildings built at runtime subscribe in
            // OnBuildAsked.
            _buildings.Add(loadedBuilding);
            loadedBuilding.BuildingUpdated += OnBuildingUpdated;
            loadedBuilding.SelectionChanged += OnBuildingSelectionChanged;
        }


        /// <summary>
        /// Returns the building whose building UID matches the one specified.
        /// </summary>
        public IBuilding FindBuildingByUID(Drasario.Core.UniqueId buildingUID) {
            return _buildings.Find(building => {
                return (building.BuildingUId == buildingUID);
            });
        }

        /// <summary>
        /// Removes this building from the perfshop.
        /// </summary>
        /// <param name="building">The building to remove.</param>
        public void _RemoveBuilding(IBuilding building, bool alsoRemoveFromProfile) {
            // Listeners get BuildingRemoved while the building still exists, and BuildingDestroyed
            // after DestroyBuilding has run.
            _buildings.Remove(building);

            BaseSceneSingleton<UISoundManagerFMOD, SingletonNotAutoCreatable>.Instance.PlayUIAction(UISoundAction.Drop);
            if (_buildingRemovedEvent != null) {
                _buildingRemovedEvent(building);
            }
            // With alsoRemoveFromProfile false, the destruction counts as a player sale and the
            // save entry is kept.
            building.DestroyBuilding(!alsoRemoveFromProfile);
            if (alsoRemoveFromProfile) {
                Debug.Log("Remove " + building.BuildingSaveData.BuildingCategory);
                PerformanceShopSaveData.Buildings.Remove(building.BuildingSaveData);
            }

            if (_buildingDestroyedEvent != null) {
                _buildingDestroyedEvent(building);
            }
        }

        /// <summary>
        /// Add a given building to this PL perfshop
        /// </summary>
        /// <param name="building">Building to add</param>
        public void AddBuilding(IBuilding building) {
            // This does not subscribe to the building's events, unlike the preload and build
            // paths.
            _buildings.Add(building);
            if (_buildingAddedEvent != null) {
                _buildingAddedEvent(building);
            }
        }


        /// <summary>
        /// Gets the current set of furnitures.
        /// </summary>
        public List<BuildingFurniture> GetCurrentFurnitures() {
            List<BuildingFurniture> result = new List<BuildingFurniture>();

            foreach (IBuilding building in CurrentBuildings) {
                if(building is BuildingFurniture) {
                    result.Add(building as BuildingFurniture);
                }
            }

            return result;
        }

        /// <summary>
        /// Gets the current set of workshops in the perf shop
        /// </summary>
        /// <returns></returns>
        public List<BuildingWorkshop> GetCurrentWorkshops() {
            List<BuildingWorkshop> result = new List<BuildingWorkshop>();

            foreach (IBuilding building in CurrentBuildings) {
                if (building is BuildingWorkshop workshop) {
                    result.Add(workshop);
                }
            }

            return result;
        }

        /// <summary>
        /// Allow a specific building Blueprint type in Perf shop for car builds
        /// </summary>
        /// <param name="blueprintUID"></param>
        public void AddAllowedBuildingUIDForCar(UniqueId blueprintUID) {
            // The HashSet already ignores duplicates; the Contains checks add nothing to
            // correctness.
            if (!_allowedBuildingUIDsForCar.Contains(blueprintUID)) {
                _allowedBuildingUIDsForCar.Add(blueprintUID);
            }
        }

        /// <summary>
        /// Disallow a specific building blueprint type in Perf shop for car builds
        /// </summary>
        /// <param name="blueprintUID"></param>
        public void RemoveAllowedBuildingUIDForCar(UniqueId blueprintUID) {
            if (_allowedBuildingUIDsForCar.Contains(blueprintUID)) {
                _allowedBuildingUIDsForCar.Remove(blueprintUID);
            }
        }

        /// <summary>
        /// Clearing the set means allow everything, because an empty set disables the filter.
        /// </summary>
        public void AllowAllBuildingUIDForCar() {
            _allowedBuildingUIDsForCar.Clear();
        }

        /// <summary>
        /// Ask if given building is allowed for a car upgrade
        /// </summary>
        /// <param name="building"></param>
        /// <returns></returns>
        public bool IsBuildingUIDAllowedForCar(IBuilding building) {
            bool allowed = true;
            // An empty set allows every building. Once any UID is listed, only listed blueprints
            // pass. For example, with {A} a building of blueprint B is refused.
            if (_allowedBuildingUIDsForCar.Count > 0) {
                UniqueId blueprintUID = building.BuildingSaveData.BlueprintUID;
                if (!_allowedBuildingUIDsForCar.Contains(blueprintUID)) {
                    allowed = false;
                }
            }
            return allowed;
        }

        /// <summary>
        /// Called when a building is asked to be built.
        /// </summary>
        /// <param name="blueprintToBuild">The blueprint of the building to build.</param>
        /// <param name="builtProfile">The profile used for an hydration, or null if hydration is not required.</param>
        private void OnBuildAsked(BuildingBlueprint blueprintToBuild, GCU3BuildingSaveData builtProfile) {
            // A build needs AddBuildings first and then the construction filters. A filter refusal
            // raises BuildAskedButDenied; a missing permission only logs.
            if (!HasPermissions(PermissionFlags.AddBuildings)) {
                //This should not be possible to call this one while permission is denied
                Logger.LogWarning(GetType().Name, "OnBuildAsked being called while player has no permission to do so ! Check that the BuildPanel is not accessible while the player has no right to build.");
                return;
            }

            if (BuildingsConstructionFilter.IsConstructionAllowed(blueprintToBuild, ShopData.RetrieveFilters<BuildingsConstructionFilter>()) == false) {
                if(_buildAskedButDenied != null) {
                    _buildAskedButDenied(blueprintToBuild);
                }
                return;
            }

            try {
                IPerformanceShopSequence placementSequence = GetPlacementSequence(blueprintToBuild);

                // Pop all the sequence before we start the construction in order to unselect any selected element or reset any other type of logic.
                while (Sequencer.PeekSequence != GetSequence<FreeRoamSequence>() &&
                        Sequencer.PeekSequence != placementSequence) {
                    Sequencer.PopSequence();
                }
                // A new build with no profile starts at rank 0 in the blueprint's category.
                if (builtProfile == null) {
                    builtProfile = new GCU3BuildingSaveData();
                    builtProfile.BuildingCategory = blueprintToBuild.Category;
                    builtProfile.Rank = 0;
                }
                InstantiateBuildingOperation instanciateOperation = new InstantiateBuildingOperation(builtProfile, transform);

                // Instantiation may complete later. The sequence stack is checked again inside the
                // callback, not at the time of the request.
                instanciateOperation.Instantiated += (IBuilding building) => {
                    if (blueprintToBuild.Category == BuildingCategory.Furniture) {
                        FurniturePlacementSequence furnitureSequnce = (FurniturePlacementSequence)placementSequence;
                        // If the placement sequence is already on top it restarts with the new
                        // building; otherwise it is pushed.
                        if (Sequencer.PeekSequence == furnitureSequnce) {
                            furnitureSequnce.Restart((BuildingFurniture)building);
                        }else {
                            furnitureSequnce.InitBeforeStart((BuildingFurniture)building);
                            Sequencer.PushSequence(furnitureSequnce);
                        }
                    }
                    else {
                        BuildingPlacementSequence buildingSequence = (BuildingPlacementSequence)placementSequence;
                        if (Sequencer.PeekSequence == buildingSequence) {
                            buildingSequence.Restart(building);
                        }
                        else {
                            buildingSequence.InitBeforeStart(building);
                            Sequencer.PushSequence(buildingSequence);
                        }
                    }

                    // Runtime-built buildings subscribe only after instantiation succeeds.
                    building.BuildingUpdated += OnBuildingUpdated;
                    building.SelectionChanged += OnBuildingSelectionChanged;
                };

                instanciateOperation.Execute();
            }
            catch (Exception exception) {
                Logger.LogWarning(GetType().Name, "Could not build that ! " + exception.Message);
            }
        }

        /// <summary>
        /// Called when a tab of the build menu changes visibility.
        /// </summary>
        /// <param name="tab">The Drasario.UI.UIBuildMenu.Tab tab that was triggered.</param>
        /// <param name="toggled">The state of the tab.</param>
        private void OnTabVisibilityChanged(UIBuildMenu.Tab tab, bool toggled) {
            if (tab == UIBuildMenu.Tab.Themes) {
                if (toggled) {
                    OnEditionModeAsked();
                }
            }
        }

        /// <summary>
        /// Returns the IConstructed station instance associated with the specified building.
        /// </summary>
        private IPerformanceShopSequence GetPlacementSequence(BuildingBlueprint blueprintToBuild) {
            if (blueprintToBuild.Category == BuildingCategory.Furniture) {
                return GetSequence<FurniturePlacementSequence>();
            }
            else {
                return GetSequence<BuildingPlacementSequence>();
            }
        }

        /// <summary>
        /// Called when a furniture has been placed or moved.
        /// </summary>
        /// <param name="placedBuilding">The placed/moved furniture.</param>
        private void OnFurniturePlaced(IBuilding placedBuilding, PlacementIntention placementIntention) {
            // Only an erection adds the furniture; moving an existing piece must not add it again.
            if (placementIntention.IsErection() && CurrentBuildings.Contains(placedBuilding) == false) {
                CurrentBuildings.Add(placedBuilding);
            }
        }

        /// <summary>
        /// Called when a building has been updated.
        /// </summary>
        /// <param name="refreshedBuilding">The updated building.</param>
        /// <param name="eventType">The type of event that occured.</param>
        private void OnBuildingUpdated(IBuilding refreshedBuilding, BuildingEventType eventType) {
            // A building whose construction starts is added if it is missing, so buildings created
            // outside AddBuilding are still tracked.
            if (eventType == BuildingEventType.ConstructionStarted && !CurrentBuildings.Contains(refreshedBuilding)) {
                _buildings.Add(refreshedBuilding);
            }
            if (_buildingUpdatedEvent != null) {
                _buildingUpdatedEvent(refreshedBuilding, eventType);
            }
            // Listeners are told about the deletion first, and only then is the building
            // unsubscribed.
            if (eventType == BuildingEventType.Deleted) {
                refreshedBuilding.BuildingUpdated -= OnBuildingUpdated;
                refreshedBuilding.SelectionChanged -= OnBuildingSelectionChanged;
            }
        }

        /// <summary>
        /// Called when a building changed state.
        /// </summary>
        private void OnBuildingSelectionChanged(IBuilding building, SelectedSequenceData selectionData) {
            if (_buildingSelectionChangedEvent != null) {
                _buildingSelectionChangedEvent(building, selectionData);
            }
        }

        /// <summary>
        /// Reconstructed buildings from the profile.
        /// </summary>
        private void ReconstructBuildings() {
            // Buildings that fail to spawn from the profile stay in _buildings and are handled by
            // HandleReconstructionErrors.
            foreach (IBuilding building in _buildings) {
                if (!building._SpawnFromProfile()) {
                    // The list is created lazily, so null means every building was restored.
                    if (_wronglyReconstructedBuildings == null) {
                        _wronglyReconstructedBuildings = new List<IBuilding>();
                    }
                    _wronglyReconstructedBuildings.Add(building);
                }
            }
        }
        #endregion

        #region Grid

        /// <summary>
        /// Called when camera must be instanciated for the current gamemode.
        /// This means we can query the variables from the reference (such as smoothing values).
        /// </summary>
        /// <param name="handler">The instance of the perfshop's camera.</param>
        private void OnCameraInstantiated(CameraHandler handler) {
            CameraHandlerModule cameraHandlerModule;
            if (TryGetFirstModuleOfType(out cameraHandlerModule)) {
                // This runs once; later camera instantiations do not replace _cameraFreeRoam.
                cameraHandlerModule.PrefabInstantiated -= OnCameraInstantiated;
            }
            _cameraFreeRoam = handler.CurrentFreeRoamCamera;
        }

        /// <summary>
        /// Called when the corners of the Grid are updated.
        /// </summary>
        /// <param name="grid">The updated Grid.</param>
        private void OnCornersUpdated(Grid grid) {

        }
        #endregion

        #region Engineers

        private void OnPreLoadEngineerInstantiated(PerformanceEngineer loadedEngineer, IAsyncRef engineerRef) {
            // Residents keep their asset reference for release at post-stop. The social engineer
            // replaces any earlier one after an error is logged.
            switch (loadedEngineer.Contract) {
                case EngineerContract.Resident:
                    ResidentEngineers.Add(loadedEngineer);
                    _residentEngineersRefDictionary.Add(loadedEngineer, engineerRef);
                    break;
                case EngineerContract.Social:
                    if (SocialEngineer != null) {
                        Logger.LogError(GetType().Name, "Instantiating more than one Social Engineer ! Should not happen !");
                    }
                    _socialEngineer = loadedEngineer;
                    _socialEngineerRef = engineerRef;
                    break;
            }

        }

        /// <summary>
        /// With a target, only that building's free spots are listed; otherwise free spots from
        /// every current building are collected.
        /// </summary>
        public List<IEngineerRuntimeSpot> GetEligibleSpots(IBuilding explicitTarget) {
            List<IEngineerRuntimeSpot> availableSpots = new List<IEngineerRuntimeSpot>();
            if(explicitTarget != null) {
                explicitTarget.PopulateWithFreeSpots(ref availableSpots);
            } else {
                for (int i = 0; i < CurrentBuildings.Count; i++) {
                    CurrentBuildings[i].PopulateWithFreeSpots(ref availableSpots);
                }
            }
            return availableSpots;
        }

        public IEngineerRuntimeSpot GetRandomSpot(IBuilding explicitTarget) {

            List<IEngineerRuntimeSpot> availableSpots = new List<IEngineerRuntimeSpot>();
            if (explicitTarget != null) {
                explicitTarget.PopulateWithFreeSpots(ref availableSpots);
            } else {
                for (int i = 0; i < CurrentBuildings.Count; i++) {
                    CurrentBuildings[i].PopulateWithFreeSpots(ref availableSpots);
                }
            }
            // Returns null when no building offers a free spot; otherwise each free spot is
            // equally likely.
            if (availableSpots.Count > 0) {
                int indexChosen = UnityEngine.Random.Range(0, availableSpots.Count);

                return availableSpots[indexChosen];
            }
            return null;
        }

        public void EngineerIconPressed(PerformanceEngineer engineer) {
            if (_holdOnEngineerEvent != null) {
                _holdOnEngineerEvent(engineer);
            }
        }

        private void SpawnEngineers() {
            //We spawn instatiated engineesr from save
            foreach (PerformanceEngineer residentEngineer in ResidentEngineers) {
                // Residents spawn at random spots, so they need the buildings to be reconstructed
                // first.
                residentEngineer.Spawn( EngineerSpawnRule.Random, default(Vector3));
            }
        }

        private void OnEngineerToInstantiate(IAsyncRef engineerRef, Transform parentTransform, GCU3EngineerSaveData engineerProfileInstantiate, EngineerSpawnRule spawnRule) {
            GameObject engineerInstance = engineerRef.InstantiateAsset<GameObject>();
            // When the asset gives no instance, nothing is registered and no hire event fires.
            if (engineerInstance != null) {
                PerformanceEngineer engineer = engineerInstance.GetComponent<PerformanceEngineer>();
                if (engineer != null) {
                    engineer.transform.SetParent(parentTransform, false);
                    engineer._OnInstanciation(engineerProfileInstantiate);
                }

                ResidentEngineers.Add(engineer);
                _residentEngineersRefDictionary.Add(engineer, engineerRef);
                engineer.Spawn( spawnRule, default(Vector3));
                engineer.GoWanderRandom();

                if(_engineerHiredEvent != null) {
                    _engineerHiredEvent(engineer);
                }
            }
        }

        #endregion
        #region Edition
        /// <summary>
        /// Theme edition is pushed only once. Other sequences above free roam are popped first.
        /// </summary>
        private void OnEditionModeAsked() {
            ThemeEditionSequence themeEditionSequence = GetSequence<ThemeEditionSequence>();

            if (Sequencer.PeekSequence != themeEditionSequence) {
                while (Sequencer.PeekSequence != GetSequence<FreeRoamSequence>() &&
                        Sequencer.PeekSequence != GetSequence<ThemeEditionSequence>()) {
                    Sequencer.PopSequence();
                }

                Sequencer.PushSequence(themeEditionSequence);
            }
        }

        /// <summary>
        /// Changes theme.
        /// </summary>
        /// <param name="newTheme">The new theme to set.</param>
        public void ChangeTheme(ThemeDescription newTheme, Action<bool> successCallback = null) {

            // Selecting the theme that is already saved returns at once.
            if (newTheme.UniqueId == PerformanceShopSaveData.ThemeUId) {
                return;
            }
        }

        /// <summary>
        /// Changes the floors for all gridcell
        /// </summary>
        /// <param name="floorDescription">The new floor to set.</param>
        public void ChangeAllFloors(FloorDescription floorDescription, bool applyToProfile) {
            if(floorDescription != null) {
                // Only purchased cells get the new graphics, but with applyToProfile every cell's
                // saved floor changes, including cells not yet purchased.
                foreach(List<GridCell> row in Grid.GridCells) {
                    foreach(GridCell cell in row) {
                        if (cell.ProfilePurchased) {
                            FloorMergeMeshes.SetGraphicsToMergedCell(cell, floorDescription);
                        }
                        if (applyToProfile) {
                            cell.ProfileFloor = floorDescription;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Called when the application theme has changed.
        /// </summary>
        private void OnThemeChanged(IAsyncRef loadedThemeRef, Action<bool> successCallback) {

            // The previous instance and its reference are released before the new one is taken, so
            // exactly one theme is alive.
            if (_theme != null) {
                Destroy(_theme);
            }
            if (_themeAssetBunbleRef != null) {
                _themeAssetBunbleRef.Unref();
            }

            _themeAssetBunbleRef = loadedThemeRef;
            // A null reference or a reference with no asset leaves no theme, but the callback and
            // the event still report success.
            if (_themeAssetBunbleRef != null && _themeAssetBunbleRef.Asset != null) {
                _theme = _themeAssetBunbleRef.InstantiateAsset<GameObject>();
            }

            if (successCallback != null) {
                successCallback(true);
            }

            if (_themeChangedEvent != null) {
                _themeChangedEvent();
            }
        }

        private void OnOwnerProfileAvailable(GCU3PerformanceShopSaveData profile) {
            _performanceShopSaveData = profile;
            // Startup filters get their pre-start pass on the profile before anything is built
            // from it.
            AlterProfileWithStartupFilter(profile);
        }

        #endregion

        #region Utils

        /// <summary>
        /// Warm the shop up according to its save file
        /// </summary>
        private void ApplyProfile() {
            // The order matters. The grid must exist before the buildings spawn onto it, the
            // engineers need buildings for spots, and errors are resolved last.
            Grid._Generate(this, ShopData.GridSettings);
            ReconstructBuildings();
            SpawnEngineers();
            HandleReconstructionErrors();
        }


        /// <summary>
        /// Check that all required buildings were reconstructed. Otherwise, try to resolve some lack of space issue.
        /// </summary>
        private void HandleReconstructionErrors() {
            // Unrestored buildings go through three steps: idle ones are stored, others are moved,
            // and the rest are removed.
            if (_wronglyReconstructedBuildings != null) {
                StringBuilder stringBuilder = new StringBuilder("There has been errors in the perf shop's reconstruction. Buildings that could not be restored : ");
                int buildingsRemovedCounter = 0;
                IBuilding building = null;

                // First, remove all building that were idle in the profile. 
                // This should filter nearly all errors of lack of place.
                for (int i = 0; i < _wronglyReconstructedBuildings.Count; i++) {
                    building = _wronglyReconstructedBuildings[i];
                    // Idle buildings that can be disassembled are removed without a sale and put
                    // back among the owned buildings in the save.
                    if (building.ProfilePhase == BuildingPhase.Idle && building.CanBeDisassembled()) {
                        _RemoveBuilding(building, false);
                        _wronglyReconstructedBuildings.RemoveAt(i);
                        // The index goes back after RemoveAt so the element shifted into slot i is
                        // not skipped.
                        i--;
                        buildingsRemovedCounter++;
                        BuildingHelper.AddOwnedBuildingToSave(building, false);
                        stringBuilder.AppendLine(building.ProfileBlueprint.Name + " rank " + building.BuildingSaveData.Rank + " was idle, hence disassembled.");
                    }
                }

                if (_wronglyReconstructedBuildings.Count > 0) {
                    // Then, try to replace building
                    while (_wronglyReconstructedBuildings.Count > 0) {
                        building = _wronglyReconstructedBuildings[0];
                        // Test at which position the building could fit. 
                        // NB : Looking for this position after the removing of wrong buildings (and not in the same iteration) is maybe not optimal : 
                        // A building could be placed in the place of a wrong building which will be later removed for "no place error". 
                        // However, since we most often do not have buildings not idle for the only error of lack of place, 
                        // this optimization should be skipped for now.
                        Vector3 positionFitted = new Vector3();
                        // positionFitted packs the cell and the orientation: x and y are cell
                        // coordinates and z is the orientation, all rounded. For example, (3, 5,
                        // 1) means cell 3,5 with orientation 1.
                        if (Grid.IsBuildingBuildableSomeWhere(building.ProfileBlueprint, out positionFitted, building)) {

                            building.TryConstruct(Grid.Cell(Mathf.RoundToInt(positionFitted.x), Mathf.RoundToInt(positionFitted.y)), (BuildingOrientation)Mathf.RoundToInt(positionFitted.z), true, null);
                            stringBuilder.AppendLine(building.ProfileBlueprint.Name + " rank " + building.BuildingSaveData.Rank + " was able to move elsewhere in the shop.");
                        }
                        else {
                            bool actorCanceled = false;
                            bool actorToWarehouse = false;

                            BuildingCarDock carDock = building as BuildingCarDock;
                            // A docked car is put into the warehouse before its dock is removed,
                            // so the car is kept.
                            if (carDock != null && carDock.DockedActor != null) {
                                Drasario.Racing.Actor.VehicleActor.VehicleActor vehicleActor = carDock.DockedActor;
                                carDock.DockedActor = null;
                                Warehouse.DepositVehicle(vehicleActor, false);
                                actorToWarehouse = true;
                            }

                            _RemoveBuilding(building, false);
                            buildingsRemovedCounter++;
                            stringBuilder.AppendLine(building.ProfileBlueprint.Name + " rank " + building.BuildingSaveData.Rank + " was NOT able to move elsewhere : "
                                + (actorCanceled ? "JOB CANCELED (duh), " : "no job, ")
                                + (actorToWarehouse ? "ACTOR PUT IN THE WAREHOUSE (duh) " : "no actor"));
                        }

                        // Every iteration consumes element 0, so the loop ends after each building
                        // has been moved or removed.
                        _wronglyReconstructedBuildings.RemoveAt(0);

                    }
                }

                string errorMessage = stringBuilder.ToString();
                // The report is logged as an error even when every building could be moved.
                Logger.LogError(GetType().Name, errorMessage);

                // Reset so a later call finds nothing left to handle.
                _wronglyReconstructedBuildings = null;
            }
        }

        private void AlterProfileWithStartupFilter(GCU3PerformanceShopSaveData profile) {
            List<StartupState> startupState = ShopData.RetrieveFilters<StartupState>();
            RefineStartupStates(ref startupState);
            for (int i = 0; i < startupState.Count; i++) {
                startupState[i]._PreStartup(profile);
            }
        }

        private void ApplyStartupFilter() {

            List<StartupState> startupState = ShopData.RetrieveFilters<StartupState>();
            RefineStartupStates(ref startupState);
            for (int i = 0; i < startupState.Count; i++) {
                startupState[i]._Startup(this);
            }
        }

        /// <summary>
        /// Sorting is only needed with two or more states.
        /// </summary>
        private void RefineStartupStates(ref List<StartupState> startupStates) {
            if(startupStates != null && startupStates.Count > 1) {
                startupStates.Sort(StartupStateComparer);
            }
        }

        /// <summary>
        /// Vehicle-docking states sort first and quick-repair states next; the rest keep no defined
        /// order.
        /// </summary>
        private int StartupStateComparer(StartupState stateA, StartupState stateB) {

            if (stateA.GetType() != stateB.GetType()) {
                if (stateA is DockVehicleStartupState) {
                    return -1;
                }
                if (stateB is DockVehicleStartupState) {
                    return 1;
                }

                if (stateA is QuickRepairStartupState) {
                    return -1;
                }
                if (stateB is QuickRepairStartupState) {
                    return 1;
                }

            }

            return 0;
        }

        /// <summary>
        /// Only filters that actually started are removed, and states still waiting stay in the
        /// mode data.
        /// </summary>
        private void RemoveAppliedStartupFilters() {
            List<StartupState> startupState = ShopData.RetrieveFilters<StartupState>();
            for (int i = 0; i < startupState.Count; i++) {
                if(startupState[i].Phase == StartupStatePhase.Started) {
                    ShopData.RemoveFilter(startupState[i], true);
                }
            }
        }

        #endregion

        #region Permissions

        /// <summary>
        /// Returns true if all the specified permissions are currently granted.
        /// </summary>
        public bool HasPermissions(PermissionFlags permissionFlags) {
            // Every requested flag must be granted. For example, with A|B granted, asking for A|C
            // is false.
            return (_currentPermissions & permissionFlags) == permissionFlags;
        }

        /// <summary>
        /// Returns true if the given flag is set in only one of both permission sets.
        /// </summary>
        private bool PermissionDiffers(PermissionFlags permissions1, PermissionFlags permissions2, PermissionFlags permissionFlag) {
            // Compares only the given flag. For example, with old A|B, new A and flag B, the
            // result is true.
            return (permissions1 & permissionFlag) != (permissions2 & permissionFlag);
        }

        /// <summary>
        /// Grants the specified permissions.
        /// </summary>
        public void AddPermissions(PermissionFlags permissionFlags) {
            PermissionFlags oldPermissions = _currentPermissions;
            _currentPermissions |= permissionFlags;
            OnPermissionsChanged(oldPermissions, _currentPermissions);
        }

        /// <summary>
        /// Revokes the specified permissions.
        /// </summary>
        public void RemovePermissions(PermissionFlags permissionFlags) {
            PermissionFlags oldPermissions = _currentPermissions;
            // Clears only the given flags and keeps the rest.
            _currentPermissions &= ~permissionFlags;
            OnPermissionsChanged(oldPermissions, _currentPermissions);
        }

        /// <summary>
        /// Replaces the current permissions.
        /// </summary>
        public void SetPermissions(PermissionFlags permissionFlags) {
            PermissionFlags oldPermissions = _currentPermissions;
            _currentPermissions = permissionFlags;
            OnPermissionsChanged(oldPermissions, _currentPermissions);
        }

        public PermissionFlags GetPermissions() {
            return _currentPermissions;
        }

        /// <summary>
        /// Resets the permissions to see only.
        /// </summary>
        public void ClearPermissions() {
            PermissionFlags oldPermissions = _currentPermissions;
            // The reset goes to SeeOnly, not to the mode data's original permissions.
            _currentPermissions = PermissionFlags.SeeOnly;
            OnPermissionsChanged(oldPermissions, _currentPermissions);
        }

        /// <summary>
        /// Updates the UI according to the permissions that changed.
        /// </summary>
        private void OnPermissionsChanged(PermissionFlags oldPermissions, PermissionFlags newPermissions) {
            // The UI reacts only to flags that actually changed. The event below fires on every
            // call, even when nothing changed.
            if (PermissionDiffers(oldPermissions, newPermissions, PermissionFlags.ReturnToMap)) {
                DisplayHeader();
            }
            if (PermissionDiffers(oldPermissions, newPermissions, PermissionFlags.AddBuildings)) {
                if (HasPermissions(PermissionFlags.AddBuildings)) {
                    ShowUI(UI.BuildPanel, true);
                }
                else {
                    HideUI(UI.BuildPanel, false);
                }
            }
            if (_permissionsChangedEvent != null) {
                _permissionsChangedEvent();
            }
        }

        public bool BelongsToLoggedPlayer() {
            return false;
        }

        /// <summary>
        /// Returns true if the loaded shop is the one of the logged player.
        /// </summary>
        public bool IsLoggedPlayerOwnPerfShop() {
            // Reference equality against either save module's data, cast to object so no
            // overloaded equality is used.
            if ((object)SaveStrategy.Instance.GetModule<GCU3EditablePerformanceShopSaveModule>().PerfShopSaveData == PerformanceShopSaveData) {
                return true;
            }
            if ((object)SaveStrategy.Instance.GetModule<GCU3StaticPerformanceShopSaveModule>().PerfShopSaveData == PerformanceShopSaveData) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// By default both deposit and withdraw must be granted.
        /// </summary>
        public bool IsWarehouseOpened(PermissionFlags specificFlag = PermissionFlags.DepositToWarehouse | PermissionFlags.WithdrawFromWarehouse) {
            return HasPermissions(specificFlag);
        }

        #endregion

        #region Camera point blank range

        /// <summary>
        /// The coroutine managing the camera positionning and environnment elements enabling.
        /// </summary>
        /// <returns>Coroutine iterator.</returns>
        private IEnumerator WaitXSecondsCoroutine() {
            //This camera will remain active until free roam camera is first set active.
            UnityEngine.Camera camera = BaseSceneSingleton<CameraManager, SingletonNotAutoCreatable>.Instance.GetMainFrame().Camera;
            // The main camera is placed at the origin and kept active during the wait. The free
            // roam camera takes over later.
            camera.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            camera.gameObject.SetActive(true);
            camera.enabled = true;
            // Counts the real frame time until _waitingDelay seconds have passed; with 2 and 60
            // fps that is about 120 frames.
            for (float timer = 0f; timer < _waitingDelay; timer += Time.deltaTime) {
                yield return null;
            }
        }

        private void OnFlowReadyForIntroCamera() {
            UnplugFlowForIntroCamera();
        }

        private void UnplugFlowForIntroCamera() {
            if (BaseSceneSingleton<BaseUIFlowManager, SingletonNotAutoCreatable>.HasInstance) {
                BaseSceneSingleton<BaseUIFlowManager, SingletonNotAutoCreatable>.Instance.OnInit -= OnFlowReadyForIntroCamera;
            }
        }

        private void GiveBackCameraIntroPriority() {
        }

        private void OnCinematicIntroFinished() {
            GiveBackCameraIntroPriority();
        }

        #endregion
        #endregion


        #region Class initialization

        #region Members

        [SerializeField]
        private Grid _grid = new Grid();

        [SerializeField]
        private Drasario.Racing.Actor.VehicleActor.VehicleActor _vehiclePrefab;

        /// <summary>
        /// Bundle preloaded at the beggining, to prevent CDs upon the first build.
        /// </summary>
        [SerializeField]
        private bool _buildingBundlesPreload = true;

        [SerializeField]
        private Warehouse _warehouse;

        [SerializeField]
        private string _upgradeNotificationBundlePath;

        private ClubCamera _cameraFreeRoam;

        [SerializeField]
        private float _waitingDelay = 2;

        #region UI

        [Header("UI Menus")]

        [SerializeField]
        private UnityEngine.AddressableAssets.AssetReferenceGameObject _performanceShopMenuContainerPrefabAsset = null;

        [SerializeField]
        private UIHeaderMenu _headerUI;

        [SerializeField]
        private LegacyUIPerfShopGauthIconMenu _legacyPerfShopGauthIconMenu;

        [SerializeField]
        private UIBuildMenu _buildUI;

        #endregion

        [SerializeField]
        private List<GameObject> _introCameras = new List<GameObject>();
        [SerializeField]
        private MapPreviewModuleParameters _mapPreviewModuleParameters = null;
        [SerializeField]
        private OptionsMenuModuleParameters _optionsMenuModuleParameters = null;
        [SerializeField]
        private RaceSelectionMenusContainerModuleParameters _raceSelectionMenusContainerModuleParameters = null;
        [SerializeField]
        private VehicleInteriorViewMenuModuleParameters _vehicleInteriorViewMenuModuleParameters = null;

        [Header("Vehicle Selection")]
        [SerializeField]
        private VehicleSelectionMenuModuleParameters _raceVehicleSelectionMenuModuleParameters;
        [SerializeField]
        private VehiclePreviewModuleParameters _raceVehiclePreviewModuleParameters;
        [SerializeField]
        private PerformanceShopVehicleSelectionMenuModuleParameters _performanceShopVehicleSelectionMenuModuleParameters;
        [SerializeField]
        private VehiclePreviewModuleParameters _performanceShopVehiclePreviewModuleParameters;


        [Header("Vehicle creation")]
        [SerializeField]
        private GCU3VehicleActorAdditionalSettings _vehicleActorAdditionalSettings;


        [Header("Building and cameras")]
        [SerializeField]
        private BuildingPreviewModuleParameters _buildingPreviewModuleParameters;
        [SerializeField]
        private PerformanceShopQuickNavModuleParameters _quickNavParameters;
        [SerializeField]
        private FreeRoamCameraConfinmentModuleParameters _freeRoamCameraConfinmentParameters;

        [SerializeField]
        private EngineersManagementModuleParameters _engineersManagementParameters;
        [SerializeField]
        private EngineersPOIModuleParameters _engineersPOIParameters;
        [SerializeField]
        private ModalConfirmMenuModuleParameters _modalConfirmMenuModuleParameters;
        [SerializeField]
        private SkippableCinematicMenuModuleParameters _skippableCinematicMenuModuleParameters;
        [SerializeField]
        private RaceSelectionDataModuleParameters _raceSelectionDataModuleParameters = null;
        [SerializeField]
        private PerformanceShopBuildingUpgradeAnimationModuleSettings _upgradeAnimationModuleSettings = null;

        #endregion

        #region Events

        /// <summary>
        /// Started event.
        /// </summary>
        private ShopEvent _shopStartedEvent;
        /// <summary>
        /// Sequence changed event.
        /// </summary>
        private Sequencer.SequenceChangedEvent _sequenceChanged;
        /// <summary>
        /// Building updated event.
        /// </summary>
        private BuildingUpdatedEvent _buildingUpdatedEvent;
        /// <summary>
        /// Building selection changed event.
        /// </summary>
        private BuildingSelectionChangedEvent _buildingSelectionChangedEvent;
        /// <summary>
        /// Engineer hired event.
        /// </summary>
        private EngineerHiredEvent _engineerHiredEvent;
        /// <summary>
        /// Hold down has occured on an engineer.
        /// </summary>
        private HoldOnEngineerEvent _holdOnEngineerEvent;
        /// <summary>
        /// Hold on an vehicle.
        /// </summary>
        private HoldOnVehicleEvent _holdOnVehicleEvent;
        /// <summary>
        /// Hold on a building
        /// </summary>
        private HoldOnBuildingEvent _holdOnBuildingEvent;
        /// <summary>
        /// Hold on a GridCell event.
        /// </summary>
        private HoldOnCellEvent _holdOnCellEvent;
        /// <summary> 
        /// Tap occured on a GameObject.
        /// </summary>
        private TapOnObjectEvent _tapOnObjectsEvent;
        /// <summary>
        /// Tap on a GridCell event.
        /// </summary>
        private TapOnCellEvent _tapOnCellEvent;
        /// <summary>
        /// Permissions changed event.
        /// </summary>
        private Action _permissionsChangedEvent;
        /// <summary>
        /// Removed building event.
        /// </summary>
        private Action<IBuilding> _buildingDestroyedEvent;
        /// <summary>
        /// Vehicles changed event.
        /// </summary>
        private Action _currentVehiclesChangedEvent;
        /// <summary>
        /// Build asked but denied
        /// </summary>
        private Action<BuildingBlueprint> _buildAskedButDenied;
        /// <summary>
        /// Theme changed event.
        /// </summary>
        private Action _themeChangedEvent;

        // Other events
        private Action<IBuilding> _buildingAddedEvent;
        private Action<IBuilding> _buildingRemovedEvent;

        #endregion

        #region Private fields

        /// <summary>
        /// The last profile dowloaded for this PerfShop user.
        /// When null, it is owned by LocalPerformanceShopSaveModule or StaticPerfShopSaveModule (whereas it's a runtime reference).
        /// </summary>
        private GCU3PerformanceShopSaveData _performanceShopSaveData = null;

        /// <summary>
        /// The current permission flags.
        /// </summary>
        private PermissionFlags _currentPermissions;

        /// <summary>
        /// Dictionnary of all sequences, sorted by type.
        /// </summary>
        private Dictionary<Type, IPerformanceShopSequence> _sequencesByType = new Dictionary<Type, IPerformanceShopSequence>{
                                                                                { typeof(FreeRoamSequence), null },
                                                                                { typeof(CarDragSequence), null },
                                                                                { typeof(BuildingSelectedSequence), null },
                                                                                { typeof(BuildingPlacementSequence), null },
                                                                                { typeof(EngineerDragSequence), null },
                                                                                { typeof(FloorEditionSequence), null },
                                                                                { typeof(FurniturePlacementSequence), null }, 
                                                                                // The theme edition replaces the wall edition (used in the starting sequence)
                                                                                { typeof(ThemeEditionSequence), null },
                                                                                { typeof(EditionSequence), null },
                                                                                };

        /// <summary>
        /// The sequencer manger.
        /// </summary>
        private Sequencer _sequencer;

        /// <summary>
        /// List of all buildings spawned in the performance shop.
        /// </summary>
        private List<IBuilding> _buildings = new List<IBuilding>();

        /// <summary>
        /// List of all vehicle actors.
        /// </summary>
        private List<Drasario.Racing.Actor.VehicleActor.VehicleActor> _vehicleActors = new List<Drasario.Racing.Actor.VehicleActor.VehicleActor>();

        /// <summary>
        /// List of all engineers contracted to this performane shop. 
        /// This should mirror GCU3PlayerSaveModule.OwnedEngineers, and be completed whenever a new engineer is hired at the ES.
        /// </summary>
        private List<PerformanceEngineer> _residentEngineers = new List<PerformanceEngineer>();

        /// <summary>
        /// Dictionnary of all asset ref of resident engiener in the perf shop.
        /// </summary>
        private Dictionary<PerformanceEngineer, IAsyncRef> _residentEngineersRefDictionary = new Dictionary<PerformanceEngineer, IAsyncRef>();

        /// <summary>
        /// An A VENIR Engineer.
        /// </summary>
        private PerformanceEngineer _socialEngineer = null;
        private IAsyncRef _socialEngineerRef = null;

        /// <summary>
        /// The current displayed theme.
        /// </summary>
        private GameObject _theme = null;
        private IAsyncRef _themeAssetBunbleRef = null;

        /// <summary>
        /// The last few tapped objects
        /// </summary>
        private List<GameObject> _tappedObjects = new List<GameObject>(3);

        // for pinch entrance
        private float _curPinchDeltaMagnitude = 0.0f;
        private bool _pinchStarted = false;
        /// <summary>
        /// While false, a pinch is tracked but its magnitude is not summed.
        /// </summary>
        private bool _considerLeavingOnPinchOut = false;

        // on car drag
        private Drasario.Racing.Actor.VehicleActor.VehicleActor _touchedCar = null;
        private Vector2 _touchedCarTouchBeginPos = Vector2.zero;

        /// <summary>
        /// Hold the furnitures merged meshes.
        /// </summary>
        private FurnituresMergeMeshes _furnituresMergeMeshes = new FurnituresMergeMeshes();
        /// <summary>
        /// Hold the floor merged meshes.
        /// </summary>
        private FloorMergeMeshes _floorMergeMeshes = new FloorMergeMeshes();
        /// <summary>
        /// The buildings for which position was not restored.
        /// </summary>
        private List<IBuilding> _wronglyReconstructedBuildings;

        /// <summary>
        /// All preventer for UI trying to show due to an action in game
        /// </summary>
        private Dictionary<UI, Preventer<object>> _uiPreventers = new Dictionary<UI, Preventer<object>>();

        /// <summary>
        /// All building blueprint UIDs allowed for car build
        /// </summary>
        private HashSet<UniqueId> _allowedBuildingUIDsForCar = new HashSet<UniqueId>();

        private Drasario.GCU3.Game.Engineers.Zoning.GridZoningRestriction _gridZoningRestriction;

        /// <summary>
        /// When performing a workshop switch, the original workshop
        /// </summary>
        private BuildingWorkshop _workshopSwitchingOriginalBuilding;
        /// <summary>
        /// When perfoirming a workshop switch, the new workshop or faded actor
        /// </summary>
        private Transform _fadedActor;
        /// <summary>
        /// When performing a workshop switch, the original workshop or faded actor
        /// </summary>
        private Transform _workshopSwitchingOriginalBuildingFadedActor;
        /// <summary>
        /// Used to keep track of switch coroutine, for the destroy of the workshop when switching
        /// </summary>
        private CoroutineEx _switchCoroutine;

        /// <summary>
        /// Are we in edition mode (theme, furniture, flooring...)
        /// for now, used only to filter out sequence event in area trigger
        /// </summary>
        private bool _isInEdition = false;

        private LoadPerformanceShopOperation _shopLoadOperation;

        #endregion

        #region Delegates

        /// <summary>
        /// Defines the strucutre of an event called when the shop starts.
        /// </summary>
        public delegate void ShopEvent();
        /// <summary>
        /// Defines the strucutre of an event called when a new engineer is hired.
        /// </summary>
        /// <param name="newEngineer">The newly hired engineer.</param>
        public delegate void EngineerHiredEvent(PerformanceEngineer newEngineer);
        /// <summary>
        /// Defines the strucutre of an event called when a building is selected or deselected.
        /// </summary>
        /// <param name="building">The selected/deselected building.</param>
        /// <param name="selectionData">The selection data.</param>
        public delegate void BuildingSelectionChangedEvent(IBuilding building, SelectedSequenceData selectionData);
        /// <summary>
        /// Defines the strucutre of an event called when a building is updated.
        /// </summary>
        /// <param name="building">The updated building.</param>
        /// <param name="eventType">The event type.</param>
        public delegate void BuildingUpdatedEvent(IBuilding building, BuildingEventType eventType);
        /// <summary>
        /// Defines the strucutre of an event called when an engineer is holded down on.
        /// </summary>
        /// <param name="heldEngineer">The engineer that was held down on.</param>
        public delegate void HoldOnEngineerEvent(PerformanceEngineer heldEngineer);
        /// <summary>
        /// Defines the strucutre of an event called when the player holds down his finger over a car.
        /// </summary>
        /// <param name="heldVehicle">The car that was held down on.</param>
        /// <param name="holdPosition">The position of the hold</param>
        public delegate void HoldOnVehicleEvent(Drasario.Racing.Actor.VehicleActor.VehicleActor heldVehicle, Vector2 holdPosition);
        /// <summary>
        /// Defines the strucutre of an event called when an object is tapped on
        /// </summary>
        /// <param name="tappedObjects">The objects tapped by the ray. Objects are sorted from the closest to the more distant.</param>
        /// returns true if event has been seen and should not be treatd for a tap on a cell
        public delegate bool TapOnObjectEvent(List<GameObject> tappedObjects);

        /// <summary>
        /// Defines the strucutre of an event called when a building is held down on.
        /// </summary>
        /// <param name="heldBuilding">The held down building.</param>
        public delegate void HoldOnBuildingEvent(IBuilding heldBuilding);

        /// <summary>
        /// Defines the strucutre of an event called when an cell is held down on.
        /// </summary>
        /// <param name="heldCell">The held down gridcell.</param>
        public delegate void HoldOnCellEvent(GridCell heldCell);
        /// <summary>
        /// Defines the strucutre of an event called when a cell is tapped on.
        /// </summary>
        /// <param name="tappedCell">The tapped cell.</param>
        public delegate void TapOnCellEvent(GridCell tappedCell);
        #endregion

        #endregion


    }
}

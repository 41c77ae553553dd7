/*
 * Places, moves, selects and draws a building on the performance shop grid, keeping its position,
 * orientation, phase, rank and pending rewards in a GCU3BuildingSaveData object that the profile
 * properties read and write directly. After _OnInstanciation finds the blueprint and runs
 * Instantiated, graphics load through LoadBuildingGraphicsOperation and ReloadGraphics copies them
 * under the building, which then refreshes hotspots and engineer spots. Placement runs
 * TryConstruct, then MoveTo, then Drop, which writes the building into every grid cell it covers;
 * Lift and DestroyBuilding clear those cells again. Selection is driven from outside through
 * _StartSelection, RefreshSelection and EndSelection, with ChangeSelectionMode calling the virtual
 * activation hooks and raising SelectionChanged, while preventer sets can block selection and
 * movement. Phase changes reload graphics, recompute upgradability and the upgrade notification,
 * and notify listeners through events that never hold a handler twice.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Audio.FMOD;
using Drasario.Core.Game;
using Drasario.Core.FileSystem;
using Drasario.Game.Save;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Game.Engineers;
using Drasario.GCU3.UI;
using Drasario.GCU3.UI.PerformanceShop;

namespace Drasario.GCU3.Game.PerformanceShop
{
    /// <summary>
    /// Base class for all the buildings which can be placed in PerformanceShop.
    /// </summary>
    public abstract class IBuilding : AsyncRefContainer, IBoundsHolder, IEngineerDropHandler, IPausable
    {
        #region Inner Classes
        /// <summary>
        /// Selection modes known to buildings; GetBestSelectionMode returns Contextual when the
        /// shop grants SelectBuildings, and CanBeSelected(BuildingSelectionMode) accepts only this
        /// type or its subclasses.
        /// </summary>
        public class IBuildingSelectionMode : BuildingSelectionMode
        {
            protected IBuildingSelectionMode(int internalValue) : base(internalValue) { }
            /// <summary>
            /// Created once when the type is initialized, so every building compares against the
            /// same instance; its internal value is the hash code of the IBuildingSelectionMode
            /// type.
            /// </summary>
            public static readonly IBuildingSelectionMode Contextual = new IBuildingSelectionMode
                (typeof(IBuildingSelectionMode).GetHashCode());
        }
        #endregion
    
        #region Inspector variables
        [SerializeField] private float                                                                  _groundAltitude;
        [SerializeField] private Drasario.GCU3.UI.PerformanceShop.PerformanceShopBuildingMenuTypes          _menuType;
        public float GroundAltitude                                                                     { get => _groundAltitude; set => _groundAltitude = value; }
        /// <summary>
        /// Initialized in OnEnable, paused and resumed with the game, and destroyed then set to
        /// null in OnDestroy.
        /// </summary>
        [SerializeField] private BuildingAnimation                                                      _animation = new BuildingAnimation();
        public  BuildingAnimation Animation                                                             { get => _animation; set => _animation = value; }
        /// <summary>
        /// Unity writes serialized values straight into the field, so an inspector value of 0 stays
        /// 0; only the property setter raises low values, e.g. SnapPrecision = 0 or -3 stores 1.
        /// </summary>
        [SerializeField] private int                                                                    _snapPrecision = 1;
        public  int SnapPrecision                                                                       { get => _snapPrecision; set => _snapPrecision = Mathf.Max(value, 1); }
        /// <summary>
        /// As with SnapPrecision, the inspector value reaches the field directly; only code
        /// assignments pass through Clamp(-1f, 1f).
        /// </summary>
        [SerializeField] private Vector3                                                                _closeUpWantedAt = PerformanceShopHelper.DefaultCloseUpWantedAt;
        public Vector3 CloseUpWantedAt                                                                  { get => _closeUpWantedAt; set => _closeUpWantedAt = value.Clamp(-1f, 1f); }
        #endregion
        
        // -------------------------------------------------------------------------------------------------------------
        #region Variables

        #region Internal variables
        /// <summary>Translation from the center of <see cref="ProfileMainCell"/> to the pivot of this building.</summary>
        private Vector3                                                                                 _localTranslateFromMainCellCenter = Vector3.zero;
        /// <summary>Just a shortcut for <see cref="PerformanceShopGameMode.Current"/></summary>
        public  static PerformanceShopGameMode                                                          Shop => PerformanceShopGameMode.Current;
        
        /// <summary>Prevent <see cref="CanBeSelected()"/> to return Ok, all at once. Ex.: A popUp asking to disassemble
        /// the building</summary>
        private HashSet<object>                                                                         _selectionPreventers = new HashSet<object>();
        /// <summary>Prevent <see cref="CanBeMoved"/> to return Ok, all at once. Ex.: An upgrade is in progress on
        /// the building</summary>
        private HashSet<object>                                                                         _placementPreventers = new HashSet<object>();
        
        /// <summary>
        /// Set by OnGamePaused and cleared by OnGameResumed; it is not read anywhere in this class.
        /// </summary>
        protected bool                                                                                  _paused;
        
        /// <summary>
        /// True while selection data exists with a mode other than None; ChangeSelectionMode drops
        /// the data when switching to None, so this turns false then.
        /// </summary>
        public bool Selected                                                                            => CurrentSelectionMode != BuildingSelectionMode.None;
        /// <summary><see cref="BuildingSelectionMode.None"/> when there is no current selection data.</summary>
        public  BuildingSelectionMode CurrentSelectionMode                                              => CurrentSelectionData?.SelectionMode ?? BuildingSelectionMode.None;
        /// <summary>
        /// Passed by ref to the activation and deactivation hooks, which set its target, camera,
        /// navigation, print and UI flags; null when no selection is in progress.
        /// </summary>
        private SelectedSequenceData                                                                    _currentSelectionData = null;
        public  SelectedSequenceData CurrentSelectionData                                               { get => _currentSelectionData; private set => _currentSelectionData = value; }
        /// <summary>Its altitude is always y=0</summary>
        public  Vector3 Center                                                                          => _groundBounds.center;
        /// <summary>Official position of this building<br/>
        /// Orientation and PositionCell can be deduced from it</summary>
        public  Vector3 Pivot                                                                           => transform.position;
        /// <summary>Position of the Profile Cell referred in <see cref="ProfileMainCell"/> (in world value)</summary>
        public  Vector3 ProfileMainCellCenter                                                           => transform.TransformPoint(-_localTranslateFromMainCellCenter);
        /// <summary>
        /// Set in Instantiated to minus half a cell on x and z, the step from the main cell's
        /// center to its corner before rotation; a cell size of 2 gives (-1, 0, -1).
        /// </summary>
        protected Vector3 LocalTranslateFromMainCellCenter                                              => _localTranslateFromMainCellCenter;
        /// <summary>Bounds with only x & z coordinates of bounds center & size</summary>
        public  Bounds CurrentBounds                                                                    => _groundBounds;
        /// <summary>Contains a ref to <see cref="BuildingBlueprint"/>'s prices.</summary>
        public  BuildingUpgradabilityDatas UpgradabilityDatas                                           { get => _upgradabilityDatas; private set => _upgradabilityDatas = value; }
        /// <summary>The instantiated graphics of this building</summary>
        public  GameObject Graphics                                                                     => _childGraphics;
        /// <summary><see cref="LoadBuildingGraphicsOperation.FetchedObject"/></summary>
        public  GameObject CurrentGraphicsObject                                                        => _graphicsObject;
        /// <summary><see cref="_loadGraphicsOperation"/></summary>
        public  LoadBuildingGraphicsOperation CurrentLoadOperation                                      => _loadGraphicsOperation;
        /// <summary>Once set its instance will never change, FORCES <see cref="ProfileBlueprint"/> to be set <b>
        /// SAME UPDATE</b></summary>
        public  GCU3BuildingSaveData BuildingSaveData                                                   { get => _currentSaveData; protected set => _currentSaveData = value; }
        /// <inheritdoc cref="BuildingSaveData"/>
        public  UniqueId BuildingUId                                                                    => _currentSaveData.BlueprintUID;
        /// <summary>The origin of this building. Its coordinates are relatives to <see cref="Shop"/></summary>
        public  GridCell ProfileMainCell                                                                { get => Shop.Grid.Cell(BuildingSaveData.MainCellX, BuildingSaveData.MainCellZ); protected set { BuildingSaveData.MainCellX = value.x; BuildingSaveData.MainCellZ = value.z; } }
        /// <summary>
        /// Writes go straight into the save data, so placement methods that set it also change what
        /// is saved.
        /// </summary>
        public  BuildingOrientation ProfileOrientation                                                  { get => BuildingSaveData.Orientation; protected set => BuildingSaveData.Orientation = value; }
        /// <summary>
        /// Assigning the current phase does nothing; a different phase is stored first, then
        /// PhaseModified gets the previous value, so handlers read the new phase from ProfilePhase
        /// and the old one from the argument.
        /// </summary>
        public  BuildingPhase ProfilePhase                                                              { get => BuildingSaveData.Phase; set { if (value != BuildingSaveData.Phase) { var oldPhase = BuildingSaveData.Phase; BuildingSaveData.Phase = value; PhaseModified(oldPhase); } } }
        public  int ProfileUsageCount                                                                   { get => BuildingSaveData.UsageCount; protected set => BuildingSaveData.UsageCount = value; }
        /// <summary>Cached value of the result of <see cref="Catalogs.BuildingCatalog.TryGetBlueprintOfId"/>.
        /// Set once in <see cref="_OnInstanciation(GCU3BuildingSaveData)"/>.</summary>
        public  BuildingBlueprint ProfileBlueprint                                                      => _blueprint;
        /// <summary>Cache of current rank profile, shortcut to <see cref="BlueprintRanks"/>.</summary>
        public  BuildingBlueprintRank ProfileRankCommon                                                 { get => ProfileBlueprint.GetBlueprintRank(BuildingSaveData.Rank); private set => BuildingSaveData.Rank = value.RankIndex; }
        /// <summary> Serialized context for which pending rewards are pendings.</summary>
        public  string ProfilePendingRecreativeRewardsContext                                           { get => BuildingSaveData.PendingRecreativeRewardsContext; private set => BuildingSaveData.PendingRecreativeRewardsContext = value; }
        /// <summary> List of all hotspots in building prefab</summary>
        public  List<Transform> BuildingHotspots                                                        { get => _buildingHotspots; set => _buildingHotspots = value; }
        /// <summary>Provides informations about engineer's <see cref="IRuntimeSpot"/></summary>
        public  BuildingEngineerSpots EngineerSpots                                                     => _engineerSpots;
        /// <summary>Rewards that are offered to be collected</summary>
        public  List<RewardList> PendingRewards                                                         => _pendingRewards;
        /// <summary>This building is destroyed. <br/>
        /// Once set won't be used anymore for any purpose.</summary>
        public  bool IsDestroyed                                                                        => _destroyed;
        /// <summary>Type of UI to use</summary>
        public PerformanceShopBuildingMenuTypes MenuType                                                => _menuType;
        #endregion
    
        #region Internal events
        /// <summary>
        /// Backing delegates for the events below, raised with ?. so a building without listeners
        /// raises nothing; OnDestroy sets every one of them to null.
        /// </summary>
        private Action<IBuilding, BuildingEventType>                            _buildingUpdatedEvent;
        private Action<BuildingPhase, BuildingPhase>                            _phaseChangedEvent;
        private Action<IBuilding, SelectedSequenceData>                         _selectionChangedEvent;
        private Action<List<RewardList>>                                        _pendingRewardsChangedEvent;
        private Action<Bounds, Bounds>                                          _boundsRefreshedEvent;
        
        /// <summary>
        /// Each add accessor removes the handler before adding it, so subscribing the same handler
        /// twice still gives one call per raise, and one remove detaches it fully.
        /// </summary>
        [HideInInspector] public event Action<IBuilding, BuildingEventType>     BuildingUpdated         { add { _buildingUpdatedEvent -= value; _buildingUpdatedEvent += value; } remove { _buildingUpdatedEvent -= value; } }
        [HideInInspector] public event Action<BuildingPhase, BuildingPhase>     PhaseChanged            { add { _phaseChangedEvent -= value; _phaseChangedEvent += value; } remove { _phaseChangedEvent -= value; } }       // <NewPhase, OldPhase>
        [HideInInspector] public event Action<IBuilding, SelectedSequenceData>  SelectionChanged        { add { _selectionChangedEvent -= value; _selectionChangedEvent += value; } remove { _selectionChangedEvent -= value; } }
        [HideInInspector] public event Action<List<RewardList>>                 PendingRewardsChanged   { add { _pendingRewardsChangedEvent -= value; _pendingRewardsChangedEvent += value; } remove { _pendingRewardsChangedEvent -= value; } }
        [HideInInspector] public event Action<Bounds,Bounds>                    BoundsRefreshed         { add { _boundsRefreshedEvent -= value; _boundsRefreshedEvent += value; } remove { _boundsRefreshedEvent -= value; } }
        #endregion

        #region Internal variables
        /// <summary>
        /// Set by DestroyBuilding before the deletion events fire; PhaseModified checks it and
        /// ignores phase changes from then on.
        /// </summary>
        private bool                                                            _destroyed = false;
        /// <summary>
        /// Created the first time ChangeEngineerSpotsState receives Valid, which Drop sends; until
        /// then the ?. calls on it do nothing.
        /// </summary>
        private BuildingEngineerSpots                                           _engineerSpots;
        /// <summary>
        /// Null means nothing is pending; SetPendingRewards stores a list only when its total
        /// reward count is above zero.
        /// </summary>
        private List<RewardList>                                                _pendingRewards;
        
        // Shortcut
        /// <summary>Default contextual menu of the building, destroyed when the selection ends.</summary>
        private Core.UI.BaseUIHandler                                           _defaultMenu = null;
        /// <summary>Canvas group added along <see cref="_defaultMenu"/></summary>
        private CanvasGroup                                                     _defaultCanvasGroup = null;
        
        // Graphics
        /// <summary>The instantiated graphics GameObject</summary>
        private GameObject                                                      _childGraphics = null;
        /// <summary>
        /// Current graphics load; AskLoadGraphics replaces it on each call and keeps the previous
        /// one alive until the new one reports Done.
        /// </summary>
        private LoadBuildingGraphicsOperation                                   _loadGraphicsOperation;
        
        // Other
        /// <summary>Wallet of the player, retrieved in <see cref="Awake"/> when a game manager exists.</summary>
        private GCU3WalletSaveData                                              _walletProfile = null;
        
        // Optim.
        private GCU3BuildingSaveData                                            _currentSaveData;
        /// <summary>
        /// Created by the first RefreshUpgradability that finds save data, then refreshed in place
        /// on later calls.
        /// </summary>
        private BuildingUpgradabilityDatas                                      _upgradabilityDatas;
        /// <summary>
        /// Handle of the coroutine started by ChangeSelectionModeDelayed; stopped whenever another
        /// mode change is requested or the building is destroyed.
        /// </summary>
        private Coroutine                                                       _currentDelayedChangeSelection;

        /// <summary>
        /// Set in Instantiated and cleared by the next GraphicsChanged, so hotspots are collected
        /// once per instantiation, after graphics first change.
        /// </summary>
        private bool                                                            _shouldRefreshHotspots = false;
        /// <summary>
        /// Filled by TryGetBlueprintOfId in _OnInstanciation; its SizeX and SizeZ give the
        /// footprint used by placement, bounds and the generated collider.
        /// </summary>
        private BuildingBlueprint                                               _blueprint;
        
        /// <summary>
        /// Either a collider already on the object or a BoxCollider added in Instantiated; Contains
        /// reads its world bounds.
        /// </summary>
        protected Collider                                                      _collider;
        /// <summary>
        /// True only when Instantiated added the BoxCollider itself, so a later Instantiated call
        /// destroys that generated box and never a collider that was already on the object.
        /// </summary>
        private bool                                                            _autoCollider = false;
        /// <summary>
        /// Ground footprint in world space, flat on y; recomputed by ComputeInternalBounds through
        /// RefreshBounds.
        /// </summary>
        protected Bounds                                                        _groundBounds;
        /// <summary>
        /// Template object received from the load operation; ReloadGraphics instantiates a copy of
        /// it as _childGraphics.
        /// </summary>
        private GameObject                                                      _graphicsObject;
        
        // Editor things
        /// <summary>Unity's MeshRenderer list. Key is component, Value is unity's originals material of this component.<br/>
        /// Renderers contained are all the child's too.</summary>
        private Dictionary<Renderer, Material[]>                                _graphicsMaterials = new Dictionary<Renderer, Material[]>();

        /// <summary>
        /// Serialized, but RetrieveHotspots clears it and refills it with transforms whose names
        /// start with H_Furniture once graphics have loaded.
        /// </summary>
        [SerializeField] private List<Transform>                                _buildingHotspots = new List<Transform>();

        #region Upgrade notification
        /// <summary> Only one upgrade notification per IBuilding</summary>
        private IAsyncRef                                                       _upgradeNotificationAsyncRef;
        /// <summary>
        /// Component found on the instantiated notification prefab; non-null means a notification
        /// is shown.
        /// </summary>
        private UpgradeNotification                                             _currentUpgradeNotification;
        /// <summary>
        /// Coroutine loading the notification asset; RefreshUpgradeNotification starts a new one
        /// only when none is running.
        /// </summary>
        private CoroutineEx                                                     _upgradeNotificationLoadingCoroutine;
        #endregion
        
        /// <summary>
        /// Indexed with (int)orientation by MoveTo and MoveToGridCoords, so the orientation values
        /// 0 to 3 map in this order to 0, 90, 180 and 270 degrees about world up.
        /// </summary>
        public static readonly Quaternion[] Orientations = new[] { Quaternion.identity, // 0  WORLD
            Quaternion.AngleAxis(90, Vector3.up), // 1  TOP              CW_90
            Quaternion.AngleAxis(180, Vector3.up), // 2 UPSIDE_DOWN       CW_180
            Quaternion.AngleAxis(270, Vector3.up) }; // 3 BOTTOM - RIGHT  CW_270
        
        #endregion

        #endregion

        #region Static Methods
        /// <summary>
        /// Steps through the four orientations by integer value and wraps at both ends: clockwise
        /// from CW_270 (3) gives (3 + 1) % 4 = 0, and the other way from 0 gives CW_270; any other
        /// value just drops by one.
        /// </summary>
        public static BuildingOrientation CycleOrientation(BuildingOrientation orientation, RotationWay rotationWay)
        {
            if (rotationWay == RotationWay.ClockWise)
            {
                return (BuildingOrientation)(((int)orientation + 1) % 4);
            }

            var val    = (int)orientation;
            return val <= 0 ? BuildingOrientation.CW_270 : (BuildingOrientation)(val - 1);
        }
        #endregion
        
        // --------------------------------------------------------------------------------------------------
        #region Virtual Methods
        public virtual bool CanBeSelected()
        {
            // Both checks are needed: the best mode reflects shop permissions, while any
            // registered selection preventer blocks selection whatever the permissions are.
            return GetBestSelectionMode() != BuildingSelectionMode.None && _selectionPreventers.Count == 0;
        }
        
        public virtual bool CanBeSelected(BuildingSelectionMode specificMode)
        {
            // This passes only when specificMode's type is IBuildingSelectionMode or one of its
            // subclasses, so modes defined by subclasses of IBuildingSelectionMode are accepted here.
            return CanBeSelected() && typeof(IBuildingSelectionMode).IsAssignableFrom(specificMode.GetType());
        }
        
        public virtual bool CanBeMoved()
        {
            // Moving needs the MoveBuildings permission and an empty placement-preventer set,
            // whereas CanBeRotated looks only at the preventers.
            return Shop.HasPermissions(PermissionFlags.MoveBuildings)
                   &&  _placementPreventers.Count == 0;
        }
        
        public virtual bool CanBeRotated()
        {
            return _placementPreventers.Count == 0;
        }
        
        public virtual bool CanBeDisassembled()
        {
            return Shop.HasPermissions(PermissionFlags.DisassembleBuildings);
        }
        
        public virtual bool CanBeUpgraded()
        {
            return Shop.HasPermissions(PermissionFlags.UpgradeBuildings);
        }
        
        public virtual bool CanBeFastTracked()
        {
            return (Shop.HasPermissions(PermissionFlags.FastTrackBuildings));
        }
        
        public virtual bool CanBeCanceled()
        {
            return Shop.HasPermissions(PermissionFlags.CancelWorkInProgress);
        }
        
        public virtual bool CanConstructOnGridCoords(int x, int z, BuildingOrientation orientation)
        {
            return Shop.Grid.IsLocationBuildable(x, z, orientation, this);
        }
        /// <summary>
        /// Base buildings report that they need a builder; subclasses override this to say
        /// otherwise.
        /// </summary>
        public virtual bool RequiresBuilder()
        {
            return true;
        }
        /// <summary>
        /// Removes an unwanted Selectable first, then reads the player's wallet from the save
        /// module only when an IGameManager scene singleton exists; otherwise _walletProfile stays
        /// null.
        /// </summary>
        protected virtual void Awake()
        {
            SetSelectable();

            if (BaseSceneSingleton<IGameManager, SingletonNotAutoCreatable>.HasInstance)
            {
                _walletProfile = SaveStrategy.Instance.GetModule<GCU3PlayerSaveModule>().PlayerSaveData.Wallet;
            }
        }

        /// <summary>
        /// Registers with the pause manager so OnGamePaused and OnGameResumed get called; OnDestroy
        /// unregisters.
        /// </summary>
        protected virtual void Start()
        {
            PauseManager.Instance.RegisterPausable(this);
        }

        /// <summary>
        /// Runs on every enable, not only the first, so Animation.Init is called again whenever the
        /// object is reactivated.
        /// </summary>
        public void OnEnable()
        {
            Animation.Init(this);
        }
        
        /// <summary>
        /// Pauses the building animation along with the game; subclasses can extend this and read
        /// _paused.
        /// </summary>
        public virtual void OnGamePaused()
        {
            _paused = true;
            Animation.Pause(true);
        }
        
        public virtual void OnGameResumed()
        {
            _paused = false;
            Animation.Pause(false);
        }

        /// <summary>
        /// Releases everything the building holds: pause registration, graphics load, upgrade
        /// notification, animation, listeners, upgradability data, the save-data subscription, the
        /// graphics copy, menus, the delayed-selection coroutine and cached lists. Listeners are
        /// cleared before DeleteGraphics runs, so no GraphicsDeleted event reaches them during
        /// teardown.
        /// </summary>
        public override void OnDestroy()
        {
            base.OnDestroy();
            PauseManager.Instance.UnregisterPausable(this);
            
            // RefreshGraphics is detached before the operation is disposed, so the operation no
            // longer holds this building's handler.
            if (_loadGraphicsOperation != null)
            {
                _loadGraphicsOperation.GraphicsUpdated -= RefreshGraphics;
                _loadGraphicsOperation.Dispose();
                _loadGraphicsOperation = null;
            }
            DestroyUpgradeNotification();

            // Started through CoroutineManager rather than StartCoroutine, so it is stopped
            // through the same manager.
            if (_upgradeNotificationLoadingCoroutine != null)
            {
                CoroutineManager.Stop(_upgradeNotificationLoadingCoroutine);
                _upgradeNotificationLoadingCoroutine = null;
            }
        
            if (_walletProfile != null)
            {
                _walletProfile = null;
            }
            
            Animation.Destroy();
            Animation = null;
            
            _buildingUpdatedEvent = null;
            _phaseChangedEvent = null;
            _selectionChangedEvent = null;
            _pendingRewardsChangedEvent = null;
            _boundsRefreshedEvent = null;
            _blueprint = null;

            if (_upgradabilityDatas != null)
            {
                _upgradabilityDatas.Delete();
                _upgradabilityDatas = null;
            }

            if (_currentSaveData != null)
            {
                // Unsubscribing keeps the save data from calling OnRanksUnlocked on this destroyed
                // building.
                _currentSaveData.RanksUnlocked -= OnRanksUnlocked;
                _currentSaveData = null;
            }
        
            if (_graphicsObject != null)
            {
                _graphicsObject = null;
            }
        
            _loadGraphicsOperation = null;
            // Destroys the graphics copy; _childGraphics is not reset, but Unity makes a destroyed
            // object compare equal to null.
            DeleteGraphics();
            _collider = null;
            
            if (UpgradabilityDatas != null)
            {
                UpgradabilityDatas.Delete();
                UpgradabilityDatas = null;
            }

            _currentSelectionData = null;

            if (_selectionPreventers != null)
            {
                _selectionPreventers.Clear();
                _selectionPreventers = null;
            }
            
            if (_placementPreventers != null)
            {
                _placementPreventers.Clear();
                _placementPreventers = null;
            }
        
            // Optim version
            if (_defaultMenu != null)
            {
                Destroy(_defaultMenu);
                _defaultMenu = null;
            }

            if (_defaultCanvasGroup != null)
            {
                Destroy(_defaultCanvasGroup);
                _defaultCanvasGroup = null;
            }
            _engineerSpots?.Delete();
            _engineerSpots = null;

            // UI
            if (_currentDelayedChangeSelection != null)
            {
                // Stops a pending delayed selection change so it cannot run after teardown.
                StopCoroutine(_currentDelayedChangeSelection);
                _currentDelayedChangeSelection = null;
            }

            if (_graphicsMaterials != null)
            {
                _graphicsMaterials.Clear();
                _graphicsMaterials = null;
            }

            if (_buildingHotspots != null)
            {
                _buildingHotspots.Clear();
                _buildingHotspots = null;
            }
            
            if (_pendingRewards != null)
            {
                _pendingRewards.Clear();
                _pendingRewards = null;
            }
        }
        
        /// <summary>Will trigger <see cref="BuildingEventType.GraphicsDeleted"/> & 
        /// <see cref="BuildingEventType.GraphicsRefreshed"/> in the order<br/>
        /// No check of parameters stability.</summary>
        public void RefreshBlinking(Color color, float frequency, float colorMinRatio, float outlineRatio, bool startBlinking)
        {
            if (Graphics != null)
            {
                // With graphics present and startBlinking set, GraphicsDeleted is raised only if
                // someone listens, the material cache is cleared, and GraphicsRefreshed follows,
                // so listeners rebuild from the current graphics.
                if (startBlinking && _buildingUpdatedEvent != null)
                {
                    _buildingUpdatedEvent.Invoke(this, BuildingEventType.GraphicsDeleted);
                    _graphicsMaterials.Clear();
                }
                
                if (startBlinking)
                {
                    _buildingUpdatedEvent?.Invoke(this, BuildingEventType.GraphicsRefreshed);
                }
            }
            else if (CurrentLoadOperation != null)
            {
                // With no graphics yet but a load in progress, the same call is retried from
                // GraphicsUpdated once graphics arrive, using the arguments captured by the
                // lambda.
                CurrentLoadOperation.GraphicsUpdated += (graphicsObject) => { RefreshBlinking(color, frequency, colorMinRatio, outlineRatio, startBlinking); };
            }
        }

        /// <summary>Will trigger <see cref="BuildingEventType.GraphicsDeleted"/> & 
        /// <see cref="BuildingEventType.GraphicsRefreshed"/> in the order<br/></summary>
        public void CancelBlinking()
        {
            // Unity's bool conversion of GameObject is false for null or destroyed graphics; when
            // graphics exist, listeners get deleted then refreshed so they rebuild.
            if (Graphics)
            {
                _buildingUpdatedEvent?.Invoke(this, BuildingEventType.GraphicsDeleted);
                _buildingUpdatedEvent?.Invoke(this, BuildingEventType.GraphicsRefreshed);
            }
        }
        
        public virtual void DestroyBuilding(bool disassembled)
        {
            // Order matters: the object is deactivated and lifted off the grid so its cells are
            // freed, spots are invalidated, and _destroyed is set before GraphicsDeleted and
            // Deleted fire, so listeners see a destroyed building; Unity removes the object at the
            // end of the frame.
            gameObject.SetActive(false);
            Lift(null);
            ChangeEngineerSpotsState(EngineerPOIStatus.Invalid_Destroyed);
            _destroyed = true;
            _graphicsMaterials.Clear();
            _buildingUpdatedEvent?.Invoke(this, BuildingEventType.GraphicsDeleted);
            _buildingUpdatedEvent?.Invoke(this, BuildingEventType.Deleted);
            Destroy(gameObject);
        }
        
        /// <summary>Forcing the <see cref="SelectionMode"/>, provide <see cref="SelectedSequenceData.Mode"/> to
        /// signify a specifically tuned mode or make sure its <see cref="BuildingSelectionMode.None"/>.<br/>
        /// Changing its value cause a onChange event. Calling this method cause it too.</summary>
        public void _StartSelection(ref SelectedSequenceData selectedData, BuildingSelectionMode specificMode = null)
        {
            // Stored first because ChangeSelectionMode does nothing while CurrentSelectionData is
            // null.
            CurrentSelectionData = selectedData;
            
            // A null or None mode falls back to GetBestSelectionMode, e.g. Contextual when
            // SelectBuildings is granted; if the chosen mode equals the mode already on the data,
            // nothing changes and no event fires.
            var wantedMode = specificMode == null || specificMode == BuildingSelectionMode.None ? GetBestSelectionMode() : specificMode;
            ChangeSelectionMode(wantedMode);
            // Runs after the mode change and its SelectionChanged event; empty in this class.
            OnBuildingSelectionStarted();
        }
        
        public void RefreshSelection(ref SelectedSequenceData selectedData)
        {
            // Re-runs the activation hook on the stored selection data and refreshes it, without
            // deactivating first and without raising SelectionChanged.
            SelectionModeActivated(ref _currentSelectionData);
            CurrentSelectionData.RefreshMode();
        }

        /// <summary>If there's a menu awake (an UI selected), be hide and refresh of places where this
        /// <see cref="IBuilding"/> can receive a changed event of selection to be turned off.</summary>
        public void EndSelection()
        {
            // Only an active selection is switched to None and loses its default menu;
            // OnBuildingSelectionEnded runs even when nothing was selected.
            if (Selected)
            {
                ChangeSelectionMode(BuildingSelectionMode.None);
                RemoveDefaultCloseUpMenu();
            }
            OnBuildingSelectionEnded();
        }

        #region Preventers for SELECTION || PLACEMENT
        /// <summary>
        /// Any object can act as a token; selection stays blocked while at least one token is held,
        /// so each owner has to remove the token it added. Adding the same token twice keeps one
        /// entry.
        /// </summary>
        public void AddSelectionPreventer(object preventer)
        {
            if (!_selectionPreventers.Contains(preventer))
            {
                _selectionPreventers.Add(preventer);
            }
        }

        /// <summary>
        /// Returns false when the token was not registered.
        /// </summary>
        public bool RemoveSelectionPreventer(object preventer)
        {
            return _selectionPreventers.Remove(preventer);
        }

        public void AddPlacementPreventer(object preventer)
        {
            if (!_placementPreventers.Contains(preventer))
            {
                _placementPreventers.Add(preventer);
            }
        }

        public bool RemovePlacementPreventer(object preventer)
        {
            return _placementPreventers.Remove(preventer);
        }
        #endregion
        
        /// <summary>Add option for each condition which is correct</summary>
        public virtual void FillContextualOptions(ref List<BuildingSelectedSequence.ContextualEntry> contextualOptions)
        {
            if (ProfilePhase == BuildingPhase.Idle)
            {
                if (CanBeUpgraded())
                {
                    _ = UpgradabilityDatas.Upgradability;
                }

                CanBeDisassembled();
            }
            
            // Details is offered in every phase; MoveBuilding is offered only when CanBeMoved
            // allows it, with the OnlyWithMainDevice parameter.
            contextualOptions.Add(new BuildingSelectedSequence.ContextualEntry(BuildingContextualAction.Details, DetailsAsked, null, BuildingSelectedSequence.ContextualParameters.Default));
            if (CanBeMoved())
            {
                contextualOptions.Add( new BuildingSelectedSequence.ContextualEntry( BuildingContextualAction.MoveBuilding,MoveAsked, null, BuildingSelectedSequence.ContextualParameters.OnlyWithMainDevice ) );
            }
        }
        
        /// <summary>Adapt position of :<br/>
        ///  <see cref="GridCell"/> & orientation: We want that the object is centered in middle of its
        /// <see cref="CurrentBounds"/><br/>
        /// <see cref="CurrentBounds"/> to signify that location is correctly computed</summary>
        public void MoveToGridCoords(int x, int z, BuildingOrientation orientation)
        {
            // Rotation is set first because the main-cell offset is turned by it before being
            // added to the cell center. With cell size 2 the offset is (-1, 0, -1): orientation 0
            // puts the pivot at center + (-1, 0, -1), while 90 degrees turns the offset into (-1,
            // 0, 1).
            transform.localRotation = Orientations[(int)orientation];
            transform.position = Shop.Grid.GetCellCenterPosition(x, z) + transform.localRotation * _localTranslateFromMainCellCenter;
            // Bounds depend on the new transform, so they are recomputed only after it is set.
            RefreshBounds(orientation);
        }
        
        /// <summary>Safe way to recompute <see cref="mainCellX" /> and <see cref="mainCellZ" /> after a
        /// <see cref="newOrientation" /> is applied of current instance, so building isn't outside its actual
        /// border</summary>
        public void AdjustGridPositionWithRotation(BuildingOrientation oldOrientation, BuildingOrientation newOrientation,
            ref int mainCellX, ref int mainCellZ)
        {
            int buildingSizeX = ProfileBlueprint.SizeX;
            int buildingSizeZ = ProfileBlueprint.SizeZ;
        
            // Need a positive value: Consider building surface as a square in any case
            int sign = Math.Min(buildingSizeX - 1, buildingSizeZ - 1);

            // No change on buildings which are at 1x1
            if (sign <= 0)
            {
                // Any blueprint with a side of one cell gets 0 here, e.g. 4x1 gives min(3, 0) = 0,
                // and the main cell is left unchanged.
                return;
            }
        
            // What's the differential to keep building in the grid[z, X] knowing that final occupied rectangle
            // will have its border at (X - 1) & (z - 1)
            switch (oldOrientation)
            {
                // The old orientation's shift is undone, then the new one's is applied. For a 3x2
                // blueprint, sign = min(2, 1) = 1: going from CW_90 to CW_180, z first drops by 1,
                // then x and z rise by 1, a net move of x + 1.
                case BuildingOrientation.CW_90:  mainCellZ -= sign;        break;
                case BuildingOrientation.CW_180: mainCellX -= sign; mainCellZ -= sign;  break;
                case BuildingOrientation.CW_270: mainCellX -= sign;        break;
            }
        
            switch (newOrientation) // = Re - adding
            {
                case BuildingOrientation.CW_90:  mainCellZ += sign;        break;
                case BuildingOrientation.CW_180: mainCellX += sign; mainCellZ += sign;  break;
                case BuildingOrientation.CW_270: mainCellX += sign;        break;
            }
        }
        
        /// <summary>Relocate the building on a specified place and orientation directly Unity "parent" element
        /// is ignored<br/>
        /// Position correction due to size to adapt it is computed automatically<br/></summary>
        public void MoveTo(GridCell mainCell, BuildingOrientation orientation)
        {
            // Automatically sets the parent to its grid parent
            transform.parent = mainCell.Transform;
        
            // model of rotation behind this is the same as in " MoveToGridCoords() "
            transform.localRotation = Orientations[(int)orientation];
            // The local position is the rotated main-cell offset, so the pivot is placed relative
            // to the cell transform the building was just parented to and follows that cell.
            transform.localPosition = transform.localRotation * _localTranslateFromMainCellCenter;
            
            RefreshBounds(orientation);
        }
        
        /// <summary>If possible, place an instance of <see cref="IBuilding"/> <b>on <see cref="mainCell"/></b>
        /// according to <see cref="orientation"/><br/>
        ///  IBuilding won't move to this position if the building can't be constructed there</summary>
        public void TryConstruct(GridCell mainCell, BuildingOrientation orientation, bool saveProfile = true,
            Action<bool> constructionSuccess = null)
        {
            // Check if this location is correct
            if (CanConstructOnGridCoords(mainCell.x, mainCell.z, orientation))
            {
                // Order matters: move the transform, record cell and orientation in the save data,
                // then Drop writes occupancy from those recorded values, so Drop has to come after
                // the profile fields are set.
                MoveTo(mainCell, orientation);
                ProfileMainCell = mainCell;
                ProfileOrientation = orientation;
            
                Drop();
                
                // A disassembled building is still placed and written onto the grid, but the
                // callback is not invoked, so ConstructFromProfile keeps reporting true.
                if (ProfilePhase == BuildingPhase.Disassembled)
                {
                    return;
                }

                constructionSuccess?.Invoke(true);
            }
            else
            {
                constructionSuccess?.Invoke(false);
            }
        }
        
        public virtual void Lift(Transform liftParent)
        {
            // Only a building deployed in the shop holds cells; any other skips to making its
            // engineer spots inaccessible.
            if (ProfilePhase.IsDeployedInShop())
            {
                // Check if this building is occupying cells
                for (int localX = 0; localX < ProfileBlueprint.SizeX; localX++)
                {
                    for (int localZ = 0; localZ < ProfileBlueprint.SizeZ; localZ++)
                    {
                        // We use the local coordinates because the building can be rotated!
                        GridCell currentCell = ProfileMainCell.Grid.GetCellFromLocalPositionAndOrientation(ProfileMainCell.x,
                                               ProfileMainCell.z, localX, localZ, ProfileOrientation);

                        // Cells off the grid come back null and are skipped; a cell held by
                        // another building is left untouched and only logged.
                        if (currentCell != null)
                        {
                            if (currentCell.Occupant == this)
                            {
                                currentCell.Occupant = null;
                            }
                            else if (currentCell.Occupant != null)
                            {
                                Debug.Log($"Lifting a building ({this}) from a spot [{currentCell.x}, {currentCell.z}] that's not occupied by it ! Currently occupied by {currentCell.Occupant}");
                            }
                        }
                    }
                }
            }

            // Spots are marked inaccessible even when no cells were freed.
            ChangeEngineerSpotsState(EngineerPOIStatus.Invalid_Inaccessible);
        }
        
        public bool Contains(Vector3 position)
        {
            // Tests against the collider's world-space bounds box rather than its exact shape;
            // _collider is only set once Instantiated has run.
            return _collider.bounds.Contains(position);
        }

        /// <summary>Sets the save data of this building, retrieves its blueprint then initializes it.</summary>
        public void _OnInstanciation(GCU3BuildingSaveData buildingProfile)
        {
            // The save data is stored before the lookup, so it is kept even when the lookup fails;
            // on failure Instantiated is skipped, leaving no graphics, collider or upgradability
            // data.
            _currentSaveData = buildingProfile;
            if (!BaseSceneSingleton<DatabaseManager, SingletonNotAutoCreatable>.Instance.GetCatalog<BuildingCatalog>().TryGetBlueprintOfId(_currentSaveData.BlueprintUID, out _blueprint))
            {
                IDrasarioLogger.LogError<GCU3Tags.PerformanceShop.Building>(GetType().Name, $"Couldn't retrieve building of id {_currentSaveData.BlueprintUID}. Building won't be initialized", null);
                return;
            }
            Instantiated();
        }

        /// <summary>Constructs the building from its profile and restores its pending rewards.</summary>
        public bool _SpawnFromProfile()
        {
            bool success = ConstructFromProfile();
            // Pending rewards are restored only after a successful construction and when a context
            // string is stored.
            if (success && ProfilePendingRecreativeRewardsContext != string.Empty)
            {
                List<RewardList> pendingRewards = PerformanceShopHelper.RetrieveBuildingPendingRewards(Shop.PerformanceShopSaveData, ProfilePendingRecreativeRewardsContext);
                // The shop save data holds nothing for this context, so the stored context is
                // cleared.
                if (pendingRewards.Count == 0)
                {
                    ProfilePendingRecreativeRewardsContext = string.Empty;
                    return success;
                }

                // OnRewardsObtained keeps the lists only if one has substantial rewards; if it
                // stores nothing, _pendingRewards stays null and the context is cleared as well.
                OnRewardsObtained(true, pendingRewards);
                if (_pendingRewards == null)
                {
                    ProfilePendingRecreativeRewardsContext = string.Empty;
                }
            }
            return success;
        }

        /// <summary>
        /// Base rule: Contextual when the shop grants SelectBuildings, otherwise None; subclasses
        /// can return their own IBuildingSelectionMode values.
        /// </summary>
        public virtual BuildingSelectionMode GetBestSelectionMode()
        {
            if (Shop.HasPermissions(PermissionFlags.SelectBuildings))
            {
                return IBuildingSelectionMode.Contextual;
            }
            return BuildingSelectionMode.None;
        }

        public virtual void ForceSelection()
        {
            // Asks the selection sequence to select this building with no specific mode; does
            // nothing when already selected or when CanBeSelected refuses.
            if (!Selected && CanBeSelected())
            {
                Shop.GetSequence<BuildingSelectedSequence>().Select(this, null);
            }
        }

        public virtual void TryForceSelection(BuildingSelectionMode wantedMode)
        {
            // Unlike ForceSelection, also re-selects an already selected building when its current
            // mode differs from the wanted one, provided the wanted mode is accepted.
            if (CurrentSelectionMode != wantedMode && CanBeSelected(wantedMode))
            {
                Shop.GetSequence<BuildingSelectedSequence>().Select(this, wantedMode);
            }
        }

        public virtual void PopulateWithFreeSpots(ref List<IEngineerRuntimeSpot> eligibleFreeSpots)
        {
            // Appends this building's eligible engineer spots to the caller's list; before any
            // spots exist the list is left as it is.
            _engineerSpots?.RetrieveEligibleSpots(ref eligibleFreeSpots);
        }

        public virtual void CollectPendingRewards()
        {
            // Collecting only drops the pending list and raises PendingRewardsChanged with null;
            // ChangeSelectionMode calls this each time a mode is entered.
            if (Shop.HasPermissions(PermissionFlags.CollectPendingRewards) && _pendingRewards != null)
            {
                SetPendingRewards(null);
            }
        }

        public bool IsCurrentlyLocked()
        {
            // GetComponentInChildren also checks this object and, by default, only active objects,
            // so an inactive lock effector does not count.
            return GetComponentInChildren<BuildingRankLockEffector>() != null;
        }

        protected virtual void Instantiated()
        {
            // Graphics
            _localTranslateFromMainCellCenter.Set((Shop.Grid.CellSize * -0.5f), 0, (Shop.Grid.CellSize * -0.5f));
            _shouldRefreshHotspots = true;
            AskLoadGraphics();

            // Update collider
            if (_autoCollider && _collider != null)
            {
                Destroy(_collider);
                _autoCollider = false;
            }
            // A collider already on the object is preferred; a box is generated only when there is
            // none.
            _collider = gameObject.GetComponent<Collider>();

            if (_collider == null)
            {
                _autoCollider = true;
                _collider = gameObject.AddComponent<BoxCollider>();
                
                float cellSize = Shop.Grid.CellSize;// To reference shop method in a shorter version
            
                // Compute B.C extends
                float xUnitPeriodic = ProfileBlueprint.SizeX * cellSize;
                // The box spans the footprint from the pivot corner: a 3x2 blueprint with cell
                // size 2 gives center (3, 0, 2) and size (6, 0.2, 4) in local space.
                float zUnitPeriodic = ProfileBlueprint.SizeZ * cellSize;
                ((BoxCollider)_collider).center = new Vector3(xUnitPeriodic * 0.5f, 0, zUnitPeriodic * 0.5f);
                ((BoxCollider)_collider).size = new Vector3(xUnitPeriodic, 0.2f, zUnitPeriodic);
            }

            RefreshUpgradability();
            // Subscribed here and removed in OnDestroy; unlocking ranks recomputes upgradability.
            _currentSaveData.RanksUnlocked += OnRanksUnlocked;
            // Hide mesh print by default
            
            Transform print = transform.FindChildRecursively("Print");
            // The Print child, if found, starts hidden.
            if (print != null)
            {
                print.gameObject.SetActive(false);
            }
        }

        /// <summary>Constructs the building at the cell and orientation stored in its profile.</summary>
        protected virtual bool ConstructFromProfile()
        {
            bool success = true;
            // The callback runs synchronously inside TryConstruct, so success is final when
            // returned: an unbuildable location sets it to false, while a Disassembled phase skips
            // the callback and leaves it true.
            TryConstruct(ProfileMainCell, ProfileOrientation, false, (immediateSuccess) => 
            {
                success = immediateSuccess;
            });
            return success;
        }
        
        protected virtual void PhaseModified(BuildingPhase oldPhase)
        {
            // Ignored once destroyed; otherwise graphics reload for the new phase, upgradability
            // and the notification are recomputed, and PhaseChanged fires with the new phase first
            // and the old one second.
            if (!_destroyed)
            {
                AskLoadGraphics();
                RefreshUpgradability();
                _phaseChangedEvent?.Invoke(ProfilePhase, oldPhase);
                
                // Leaving a construction phase announces readiness and puts hooked furniture back,
                // deferred to the graphics load's Done event when a load exists.
                if (oldPhase.IsUnderConstruction())
                {
                    if (_loadGraphicsOperation != null)
                    {
                        _loadGraphicsOperation.Done += (a) =>
                        {
                            _buildingUpdatedEvent?.Invoke(this, BuildingEventType.ReadyAfterConstruction);
                            ShowHookedFurnitures();
                        };
                    }
                    else
                    {
                        _buildingUpdatedEvent?.Invoke(this, BuildingEventType.ReadyAfterConstruction);
                        ShowHookedFurnitures();
                    }
                }
            }
        }

        protected virtual void GraphicsChanged()
        {
            // Called by ReloadGraphics whenever graphics were deleted or created; hotspots are
            // searched only on the first call after Instantiated, while engineer spots are
            // refreshed on every call while the building is deployed.
            if (_shouldRefreshHotspots)
            {
                RetrieveHotspots();
                _shouldRefreshHotspots = false;
            }
            if (ProfilePhase.IsDeployedInShop())
            {
                RefreshBuildingEngineerSpots();
            }
        }

        protected virtual void UpgradeJobStarted()
        {
            // Hooked furniture is hidden and parked under the grid while an upgrade runs;
            // PhaseModified shows it again when the building leaves its construction phase.
            HideHookedFurnitures();
        }
        
        /// <summary>Compute position of <see cref="GridCell" /> depending on <see cref="BuildingOrientation" /> &
        /// <see cref="CellSize" /> & <see cref="ProfileBlueprint" /></summary>
        /// <param name="orientation">
        /// Precise this IBuilding<br/>
        /// CW_90 And CW_270 Have to check the <see cref="BuildingBlueprint"/> for real length and depth values.</param>
        protected virtual void ComputeInternalBounds(BuildingOrientation orientation)
        {
            // The center is the local footprint middle moved into world space, so rotation is
            // already included; the size swaps x and z for quarter turns. For a 3x2 blueprint with
            // cell size 1, Normal or CW_180 gives (3, 0.05, 2) and CW_90 or CW_270 gives (2, 0.05,
            // 3).
            float cellSize = Shop.Grid.CellSize;
            float xUnitPeriodic = ProfileBlueprint.SizeX * cellSize;
            float zUnitPeriodic = ProfileBlueprint.SizeZ * cellSize;

            // Prepare the bounds (center location + extends)
            Vector3 boundsCenter = new Vector3(xUnitPeriodic * 0.5f, 0, zUnitPeriodic * 0.5f);
            // point center in world coord: 
            _groundBounds.center = transform.TransformPoint(boundsCenter);
            
            // Check the orientation of the building & compute its different global boundaries against it
            if (orientation == BuildingOrientation.Normal || orientation == BuildingOrientation.CW_180)
            {
                _groundBounds.size = new Vector3(xUnitPeriodic, 0.05f, zUnitPeriodic);
            }
            else
            {
                _groundBounds.size = new Vector3(zUnitPeriodic, 0.05f, xUnitPeriodic);
            }

            var children = new List<IBuilding>();
            transform.GetComponentsInChildrenExclusively(ref children); // Prevent Spots Locator to be considered as building
            // Nested buildings move with this transform, so each one recomputes its bounds using
            // its own stored orientation.
            for (var i = 0; i < children.Count; i++)
            {
                children[i].RefreshBounds(children[i].ProfileOrientation);
            }
        }
        
        protected virtual BuildingPhase ComputeMostRationalPhase()
        {
            // The base rule returns Idle; subclasses override it.
            return BuildingPhase.Idle;
        }
        
        protected virtual void RefreshBuildingEngineerSpots()
        {
            _engineerSpots?.RefreshSpots(this);
        }

        protected virtual void ChangeEngineerSpotsState(EngineerPOIStatus newStatus)
        {
            // Spots are created on the first Valid state, which comes from the first Drop, and are
            // filled before being marked; earlier state changes are ignored.
            if (_engineerSpots == null && newStatus == EngineerPOIStatus.Valid)
            {
                _engineerSpots = new BuildingEngineerSpots();
                RefreshBuildingEngineerSpots();
            }
            _engineerSpots?.SetValidState(newStatus);
        }
        
        /// <summary>New selection state after being activated.<br/>
        /// Must set <see cref="SelectedSequenceData.SelectedTargetTransform"/> to allow mouse hover (unity own)
        /// to see you as a target<br/>
        /// For custom type of building, implement something in <see cref="SelectionModeActivated"/></summary>
        protected virtual void SelectionModeActivated(ref SelectedSequenceData selectionData)
        {
            // Contextual selection targets this transform, uses the comfort-zone camera, keeps
            // navigation open and asks for the building print; other modes are left to overrides.
            if (selectionData.SelectionMode == IBuildingSelectionMode.Contextual)
            {
                
                selectionData.SelectedTargetTransform = transform;
                                
                selectionData.CameraPolicy = SelectionCameraPolicy.PutInComfortZone;
                selectionData.NavigationPolicy = SelectionNavigationPolicy.Open;
                selectionData.BuildingPrintNeeded = true;
                
            }
        }
        
        /// <summary>New selection state before being deleted is state was : ...<br/>
        /// <paramref name="selectionData"/>(because is only something graphical)</summary>
        protected virtual void SelectionModeDeactivated(ref SelectedSequenceData selectionData)
        {
            // Resets the fields contextual mode uses, plus ContextualUINeeded and ActivateCloseUp,
            // so the next mode starts from neutral values.
            if (selectionData.SelectionMode == IBuildingSelectionMode.Contextual)
            {
                selectionData.SelectedTargetTransform = null;
                selectionData.ContextualUINeeded = false;
                selectionData.CameraPolicy = SelectionCameraPolicy.None;
                selectionData.ActivateCloseUp = false;
                selectionData.BuildingPrintNeeded = false;
            }
        }

        /// <summary>Notifies the building was constructed or relocated, then
        /// <see cref="EndSelection"/> this instance of <see cref="IBuilding"/>.</summary>
        protected virtual void ConstructionSuccessful()
        {
            // A ReDeploying phase means the building was relocated and gives RedeploymentComplete;
            // any other phase reports ConstructionComplete.
            BuildingEventType type = ProfilePhase == BuildingPhase.ReDeploying ? BuildingEventType.RedeploymentComplete : BuildingEventType.ConstructionComplete;
            _buildingUpdatedEvent?.Invoke(this, type);
            EndSelection();
        }
        
        /// <summary>Removes the building if it had no rank yet, otherwise goes back to the previous rank.</summary>
        protected virtual void ConstructionCanceled()
        {
            // Remove building if it had no rank yet
            if (_currentSaveData.Rank == 0)
            {
                // A building still at rank 0 is removed; the second argument is false only when it
                // was redeploying.
                Shop._RemoveBuilding(this, ProfilePhase != BuildingPhase.ReDeploying);
            }
            else
            {
                // Otherwise the previous rank is restored through the ProfileRankCommon setter,
                // which stores its RankIndex, e.g. rank 3 goes back to rank 2.
                ProfileRankCommon = ProfileBlueprint.GetBlueprintRank(_currentSaveData.Rank - 1);
            }
        }

        /// <summary>Marks every cell covered by this building as occupied by it.</summary>
        protected virtual void Drop()
        {
            // Unlike Lift, Drop does not null-check cells, so it expects a location already
            // checked by CanConstructOnGridCoords, as TryConstruct does.
            for (int localX = 0; localX < ProfileBlueprint.SizeX; localX++)
            {
                for (int localZ = 0; localZ < ProfileBlueprint.SizeZ; localZ++)
                {
                    // We use the local coordinates because the building can be rotated!
                    GridCell currentCell = ProfileMainCell.Grid.GetCellFromLocalPositionAndOrientation(ProfileMainCell.x, ProfileMainCell.z, localX, localZ, ProfileOrientation);
                    currentCell.Occupant = this;
                }
            }
            // The first placement creates the engineer spots here.
            ChangeEngineerSpotsState(EngineerPOIStatus.Valid);
        }
        
        protected virtual string UpgradeText()
        {
            // Formats UpgradabilityDatas.PurchasePrices with large-space separators; the data
            // exists only after RefreshUpgradability has created it.
            return FormatHelper.FormatPrice(UpgradabilityDatas.PurchasePrices, FormatHelper.ConsumablesSeparator.LargeSpace, FormatHelper.ConsumablesFormatting.Default);
        }
        
        protected virtual void DetailsAsked() { }
        
        protected virtual void MoveAsked()
        {
            // Stop any pending departing sequence
            while (Shop.Sequencer.PeekSequence != Shop.GetSequence<FreeRoamSequence>() )
            {
                Shop.Sequencer.PopSequence();
            }
            
            var placementSequence = Shop.GetSequence<BuildingPlacementSequence>();
            placementSequence.InitBeforeStart(this);
            Shop.Sequencer.PushSequence(placementSequence);
        }
        
        protected virtual void Disassemble()
        {
            // Removes the building through the shop with false as second argument, the same value
            // ConstructionCanceled uses for a redeploying rank 0 building.
            Shop._RemoveBuilding(this, false);
        }
        
        /// <summary>Implement this method and return the type of Selectable your building needs.</summary>
        protected virtual Type GetWantedSelectableType()
        {
            return typeof(Type);
        }
        
        /// <summary>Removes the current selectable of this building if it isn't of the wanted type</summary>
        protected virtual void SetSelectable()
        {
            // Keeps a Selectable whose type is the wanted type or derives from it; any other is
            // removed with DestroyImmediate, so it is already gone when the rest of Awake runs.
            // With the base return value of typeof(Type), any Selectable present is removed.
            var sel = GetComponent<Selectable>();
            var  type = GetWantedSelectableType();

            if (sel != null)
            {
                if (sel.GetType() == type || sel.GetType().IsSubclassOf(type))
                {
                    return; 
                }
            
                DestroyImmediate(sel);
            }
        }
        
        /// <summary>Use this to setup a <see cref="IBuilding.CurrentMenu"/> anyhow in
        /// <see cref="SetupCloseUpMenu()"/>. Substance don't have to
        /// manage data references itself</summary>
        protected virtual void SetupCloseUpMenuContext(Drasario.Core.UI.BaseUIHandler handler)
        {
            if (handler != null)
            {
                _ = handler.MenuContext;
            }
        }
        
        /// <summary>Override this to cancel a <see cref="SetupCloseUpMenuContext(Drasario.Core.UI.BaseUIHandler)"/> anyhow in
        /// <see cref="SetupCloseUpMenu()"/>.<br/>
        /// Substance don't have to manage data references itself nor remove its add to <see cref="IBuilding.CurrentMenu"/></summary>
        /// <param name="handler"><see cref="IBuilding.CurrentMenu"/></param>
        protected virtual void RemoveCurrentMenuContext(Drasario.Core.UI.BaseUIHandler handler) { }
        
        /// <remarks>Set up anyhow if there's no specific <see cref="IBuilding.CurrentMenu"/> using:
        /// <see cref="SetupCloseUpMenuContext(Drasario.Core.UI.BaseUIHandler)"/></remarks>
        protected virtual void SetupDefaultCloseUpMenu()
        {
            // Components are added only when missing, and the menu context is set up only while
            // MenuContext is still null, so repeated calls do not rebuild it.
            if (_defaultCanvasGroup == null)
            {
                _defaultCanvasGroup = gameObject.AddComponent<CanvasGroup>();
            }

            if (_defaultMenu == null)
            {
                _defaultMenu = gameObject.AddComponent<Core.UI.BaseUIHandler>();
            }

            if (_defaultMenu.MenuContext == null)
            {
                SetupCloseUpMenuContext(_defaultMenu);
            }
        }

        /// <summary>Destroys <see cref="_defaultMenu"/> and <see cref="_defaultCanvasGroup"/> if they exist.</summary>
        protected virtual void RemoveDefaultCloseUpMenu()
        {
            // DestroyImmediate removes the components now; the fields keep their references, but
            // destroyed Unity objects compare equal to null, so the next setup adds fresh ones.
            if (_defaultMenu != null)
            {
                DestroyImmediate(_defaultMenu);
            }
            
            if (_defaultCanvasGroup != null)
            {
                DestroyImmediate(_defaultCanvasGroup);
            }
        }

        /// <summary>Changes the selection mode after a delay, cancelling any pending delayed change.</summary>
        /// <param name="wantedMode">The selection mode to apply</param>
        /// <param name="delay">Delay in seconds before the change</param>
        protected void ChangeSelectionModeDelayed(BuildingSelectionMode wantedMode, float delay)
        {
            // Only one delayed change is pending at a time: a new request cancels the previous
            // one, and ChangeSelectionMode cancels it too, so an immediate change overrides a
            // scheduled one.
            CancelCurrentDelayedChangeSelection();
            _currentDelayedChangeSelection = StartCoroutine(DelayedChangeSelectionMode(wantedMode, delay));
        }

        /// <summary>Stops <see cref="_currentDelayedChangeSelection"/> if it exists.</summary>
        private void CancelCurrentDelayedChangeSelection()
        {
            if (_currentDelayedChangeSelection != null)
            {
                StopCoroutine(_currentDelayedChangeSelection);
                _currentDelayedChangeSelection = null;
            }
        }

        /// <summary>Deactivates the current mode, activates the wanted one then calls <see cref="SelectionChanged"/>.</summary>
        /// <seealso cref="SelectionModeActivated"/>
        protected void ChangeSelectionMode(BuildingSelectionMode wantedMode)
        {
            CancelCurrentDelayedChangeSelection();

            // Without selection data, or when the wanted mode is already active, nothing happens
            // and no event fires.
            if (CurrentSelectionData != null && wantedMode != CurrentSelectionData.SelectionMode)
            {
                if (CurrentSelectionData.SelectionMode != BuildingSelectionMode.None)
                {
                    // The old mode is deactivated before SelectionMode is overwritten, so the hook
                    // can still tell which mode it is tearing down.
                    SelectionModeDeactivated(ref _currentSelectionData);
                }

                CurrentSelectionData.SelectionMode = wantedMode;
            
                // Now Apply / Start the new mode
                if (wantedMode != BuildingSelectionMode.None)
                {
                    // Entering a mode first collects pending rewards, then the activation hook
                    // fills the data before RefreshMode applies it; a close-up camera policy also
                    // plays the menu-open sound.
                    CollectPendingRewards();
                    SelectionModeActivated(ref _currentSelectionData);
                    CurrentSelectionData.RefreshMode();
                    if (CurrentSelectionData.CameraPolicy == SelectionCameraPolicy.CloseUp)
                    {
                        UISoundManagerFMOD.Instance.PlayUIAction(Core.Audio.UISoundAction.MENU_OPEN_S);
                    }
                }
                else
                {
                    // Leaving to None refreshes the data once more with the deactivated values and
                    // then drops it, so the event below passes null.
                    CurrentSelectionData.RefreshMode();
                    CurrentSelectionData = null;
                }
            
                _selectionChangedEvent?.Invoke(this, CurrentSelectionData);
            }
        }

        /// <summary>Returns the resident <see cref="PerformanceEngineer"/> closest to this building</summary>
        protected PerformanceEngineer FindClosestFreeEngineer()
        {
            // Scans every engineer in Shop.ResidentEngineers by squared distance, which orders
            // them the same as distance without a square root; ties keep the first engineer found,
            // and an empty collection returns null.
            PerformanceEngineer closest = null;
            float closestSqrDistance = float.MaxValue;
            foreach (var engineer in Shop.ResidentEngineers)
            {
                float sqrDistance = engineer.transform.position.SqrDistance(transform.position);
                if (sqrDistance < closestSqrDistance)
                {
                    closest = engineer;
                    closestSqrDistance = sqrDistance;
                }
            }
            return closest;
        }
        #endregion

        public void RefreshBounds(BuildingOrientation orientation)
        {
            // Captured before recomputing so BoundsRefreshed receives the old and new bounds, in
            // that order.
            var oldBounds = CurrentBounds;
            ComputeInternalBounds(orientation);
            _boundsRefreshedEvent?.Invoke(oldBounds, CurrentBounds);
        }
        
        protected virtual void OnBuildingSelectionStarted()
        {
        }
        
        protected virtual void OnBuildingSelectionEnded()
        {
        }

        protected void SetPendingRewards(List<RewardList> rewardList)
        {
            // Null clears and notifies only if something was pending. A non-empty list notifies
            // only when its lists hold at least one reward in total: lists with 0 and 3 rewards
            // give 3 and are accepted, while two empty lists change nothing. The first accepted
            // list is stored by reference and later ones are appended to it.
            bool changeFound = false;
            
            if (rewardList == null)
            {
                changeFound = _pendingRewards != null;
                _pendingRewards = null;
            }
            else if (rewardList.Count > 0)
            {
                int rewardCount = 0;
                for (int i = 0; i < rewardList.Count; i++)
                {
                    rewardCount += rewardList[i].Rewards.Count;
                }

                if (rewardCount > 0)
                {
                    changeFound = true;
                    
                    if (_pendingRewards == null)
                    {
                        _pendingRewards = rewardList;
                    }
                    else
                    {
                        _pendingRewards.AddRange(rewardList);
                    }
                }
            }
            
            if (changeFound)
            {
                _pendingRewardsChangedEvent?.Invoke(_pendingRewards);
            }
        }
        
        #region Load Graphics
        
        /// <summary>Starts a new graphics loading operation; the previous one is disposed once the new one is done.</summary>
        public void AskLoadGraphics()
        {
            // The previous operation stays alive until the new one is Done, so its loaded content
            // remains while the replacement loads; handlers are attached before Execute so updates
            // raised during it are received.
            LoadBuildingGraphicsOperation oldOperation = null;
            if (_loadGraphicsOperation != null)
            {
                oldOperation = _loadGraphicsOperation;
            }
            _loadGraphicsOperation = new LoadBuildingGraphicsOperation(this);                
            _loadGraphicsOperation.GraphicsUpdated  += RefreshGraphics;
            _loadGraphicsOperation.Done                 += i =>
            {
                oldOperation?.Dispose();
                oldOperation = null;
            };
            
            _loadGraphicsOperation.Execute();
        }
        
        private void RefreshGraphics(GameObject graphicsObject)
        {
            // Only a different fetched object triggers a reload; receiving the same template again
            // does nothing.
            if (graphicsObject != CurrentGraphicsObject)
            {
                int refreshDone = 0;
            
                if (CurrentGraphicsObject != null)
                {
                    _graphicsObject = null;
                }
                _graphicsObject = graphicsObject;
                
                if (refreshDone == 0)
                {
                    ReloadGraphics();
                }
            }
        }

        /// <returns>True if graphics existed and were deleted</returns>
        protected virtual bool DeleteGraphics()
        {
            // Listeners hear GraphicsDeleted while the old copy still exists, then it is destroyed
            // at once; with nothing to delete it returns false and raises nothing.
            if (_childGraphics != null)
            {
                _buildingUpdatedEvent?.Invoke(this, BuildingEventType.GraphicsDeleted);
                DestroyImmediate(_childGraphics);
                return true;
            }
            
            return false;
        }

        /// <summary>Redo totaly the graphics (including useless delete if none exists), because something has changed in
        /// datas, furnitures or whatever in <see cref="IBuilding"/></summary>
        public void ReloadGraphics()
        {
            // The old copy is removed first, then a copy of the current template is parented with
            // its local transform kept, so it sits relative to the building's pivot.
            // GraphicsChanged and GraphicsCreated run whenever something was deleted or created,
            // even if only deleted.
            bool refresh = true;
            bool changed = DeleteGraphics();
            
            if (CurrentGraphicsObject != null)
            {
                _childGraphics = Instantiate(CurrentGraphicsObject);
                _childGraphics.transform.SetParent(transform, false);
                changed |= refresh;
            }

            if (changed)
            {
                GraphicsChanged();
                _buildingUpdatedEvent?.Invoke(this, BuildingEventType.GraphicsCreated);
            }
        }
        #endregion
        #region Upgrades
        /// <summary>Compute if upgradable, show notification of upgrade if yes</summary>
        private void RefreshUpgradability()
        {
            // Skipped without an active shop; otherwise the data is created from the save data on
            // first use and refreshed afterwards, then the notification is updated.
            if (Shop != null)
            {
                if (UpgradabilityDatas != null)
                {
                    UpgradabilityDatas.Refresh(Shop.PerformanceShopSaveData);
                }
                else if (_currentSaveData != null)
                {
                    UpgradabilityDatas = new BuildingUpgradabilityDatas(_currentSaveData, Shop.PerformanceShopSaveData);
                }

                RefreshUpgradeNotification();
            }
        }

        private void RefreshUpgradeNotification()
        {
            // The notification shows only when upgrading is permitted and possible, the rank is
            // not locked and no construction phase is active; any failing condition hides it.
            bool show = CanBeUpgraded() && UpgradabilityDatas.Upgradability == BuildingUpgradability.Possible
                                             && !PerformanceShopHelper.IsRankLockedOnBuilding(ProfileRankCommon, _currentSaveData) && !ProfilePhase.IsUnderConstruction();
            
            var isNotificationShown = _currentUpgradeNotification != null;
            // Acts only when the wanted state differs from the shown one, and a load already in
            // progress is not restarted.
            if (show != isNotificationShown)
            {
                if (!show)
                {
                    DestroyUpgradeNotification();
                }
                else
                {
                    if (_upgradeNotificationLoadingCoroutine == null || _upgradeNotificationLoadingCoroutine.IsDone)
                    {
                        _upgradeNotificationLoadingCoroutine = CoroutineManager.Start(InstantiateUpgradeNotification());   
                    }
                }
            }
        }
        
        private void DestroyUpgradeNotification()
        {
            // Destroys the instance, then releases the asset reference with Unref; both fields are
            // reset so a later load starts clean.
            if (_currentUpgradeNotification != null)
            {
                Destroy(_currentUpgradeNotification.gameObject);
                _currentUpgradeNotification = null;
            }
            
            if (_upgradeNotificationAsyncRef != null)
            {
                _upgradeNotificationAsyncRef.Unref();
                _upgradeNotificationAsyncRef = null;
            }
        }
        
        private IEnumerator InstantiateUpgradeNotification()
        {
            // An empty bundle path means no notification is loaded.
            if (Shop.UpgradeNotificationBundlePath != string.Empty)
            {
                var newRef = new IAsyncRef();
                newRef.FilePath = Shop.UpgradeNotificationBundlePath;
                yield return newRef.LoadAsync();

                if (newRef.Resource != null)
                {
                    // Any notification shown meanwhile is destroyed before the new one replaces
                    // it, keeping one per building.
                    DestroyUpgradeNotification();
                    _upgradeNotificationAsyncRef = newRef;
                    var loadedUpgradeNotificationGO = _upgradeNotificationAsyncRef.InstantiateAsset<GameObject>();
                    _currentUpgradeNotification = loadedUpgradeNotificationGO.GetComponent<UpgradeNotification>();

                    if (_currentUpgradeNotification != null)
                    {
                        _currentUpgradeNotification.Attach(this, UpgradeAsked);
                    }
                    else
                    {
                        // A prefab without UpgradeNotification is destroyed again, while the asset
                        // reference stays held until DestroyUpgradeNotification runs.
                        Destroy(loadedUpgradeNotificationGO);
                    }
                }
            }
        }

        protected void UpgradeAsked()
        {
        }
        
        private void DisassembleAsked()
        {
            var id = ProfileBlueprint.GetLocalizedName();
        }
        #endregion

        #region Hotspots
        private void RetrieveHotspots()
        {
            // Rebuilds the list from the whole hierarchy under this building, including the
            // graphics copy and any nested objects.
            BuildingHotspots.Clear();
            GetHotspotsRecursive(transform);
        }

        private void GetHotspotsRecursive(Transform root)
        {
            // Depth-first: a matching transform is added before its own children are searched, so
            // nested hotspots follow their parent in the list.
            if (root.name.StartsWith("H_Furniture"))
            {
                BuildingHotspots.Add(root);
            }
            if (root.childCount != 0)
            {
                for (int i = 0; i < root.childCount; ++i)
                {
                    GetHotspotsRecursive(root.GetChild(i));
                }
            }
        }

        private void HideHookedFurnitures()
        {
            // Each furniture hooked on this building gets this building as merge preventer, is
            // reparented to the grid transform and is deactivated.
            foreach (var furniture in Shop.GetCurrentFurnitures())
            {
                if (furniture.ProfileHookedOnHotspot && furniture.BuildingHookedOn == this)
                {
                    furniture.AddMergePreventer(this);
                    furniture.transform.SetParent(Shop.Grid.Transform);
                    furniture.gameObject.SetActive(false);
                }
            }
        }

        private void ShowHookedFurnitures()
        {
            // Furniture is placed again on the hotspot with the same name, using its stored
            // orientation; without a matching hotspot it is shown where it was. Either way it is
            // reactivated and the merge preventer added by HideHookedFurnitures is removed.
            foreach (var furniture in Shop.GetCurrentFurnitures())
            {
                if (furniture.ProfileHookedOnHotspot && furniture.BuildingHookedOn == this)
                {
                    // Reconstruct furniture on its hotspot
                    foreach (var hotspot in _buildingHotspots)
                    {
                        if (hotspot.name == furniture.HotspotName)
                        {
                            furniture.SetPositionAccordingToOrientation(hotspot.position, furniture.ProfileOrientation);
                            furniture.TryConstructFurniture(true, furniture.ProfileOrientation, this, hotspot.name);
                            break;
                        }
                    }

                    // Show it again
                    furniture.gameObject.SetActive(true);
                    furniture.RemoveMergePreventer(this);
                }
            }
        }
        #endregion
        #region couroutines

        /// <param name="delay">If delay is not greater than 0, the mode is changed immediately</param>
        private IEnumerator DelayedChangeSelectionMode(BuildingSelectionMode wantedMode, float delay = 0)
        {
            // With a delay of 0 or less there is no yield, so the change runs inside the
            // StartCoroutine call itself.
            if (delay > 0)
            {
                yield return new WaitForSeconds(delay);
            }
            ChangeSelectionMode(wantedMode);
        }
        #endregion

        private void OnRewardsObtained(bool success, List<RewardList> rewards)
        {
            // The rewards are stored only if at least one list has substantial rewards; otherwise
            // nothing changes and no event fires.
            if (rewards.Exists(rewardList => rewardList.HasSubstantialRewards()))
            {
                SetPendingRewards(rewards);
            }
        }

        private void OnPlayerLevelChanged(uint newLevel)
        {
            RefreshUpgradability();
        }
        
        private void OnRanksUnlocked()
        {
            RefreshUpgradability();
        }

        public virtual bool OnEngineerDropped(PerformanceEngineer dropCandidate)
        {
            // Base buildings refuse dropped engineers by returning false; subclasses override this
            // to accept them.
            return false;
        }

        public void SetFakeBuildingPhase(BuildingPhase phase)
        {
            // Runs the phase-change work for a phase without keeping it: the save data holds the
            // fake phase only while PhaseModified runs, then the real phase is put back. Passing
            // the current phase returns early.
            var oldPhase = _currentSaveData.Phase;
            if (phase == oldPhase)
            {
                return;
            }

            _currentSaveData.Phase = phase;
            PhaseModified(oldPhase);
            _currentSaveData.Phase = oldPhase;
        }

        public void RestaureRealBuildingPhase()
        {
            // Calls PhaseModified with the stored phase as the old phase, redoing graphics and
            // upgradability for the real phase; PhaseChanged then reports that same phase as both
            // new and old.
            PhaseModified(_currentSaveData.Phase);
        }
    }
}

/*
 * Runs the shop state in which one building is selected. Select stores the building and either
 * restarts the running sequence or pushes this one onto the sequencer. StartSequence then has the
 * building fill a SelectedSequenceData object and subscribes to that object's RefreshFromData.
 * Each refresh reconciles the contextual menu, the camera policy and close-up, the building print,
 * the statistics-related policies and the unmerged actor with the data, then tells
 * SelectionChanged listeners. Close-up mode changes materials, listens for pinches, hides two
 * panels and blocks free-roam camera motion until DeactivateCloseUp undoes each step. When a
 * refresh finds the mode None and the sequence is not already stopping, the sequence pops itself,
 * and ClearSequence removes the subscriptions and deletes the data.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Core.UI;
using Drasario.Core.Game;
using Drasario.Core.Inputs;
using Drasario.GCU3;
using Drasario.GCU3.Game.Actor;
using Drasario.GCU3.Game.PerformanceShop;
using Drasario.GCU3.UI.PerformanceShop;
using Drasario.GCU3.GameModes;

using Drasario.Common;
using Drasario.Game.Actor;
using Drasario.Core.Audio;
using Drasario.Racing.Actor;

/// <summary>
/// Represent the situation when a building (furniture) is selected :
/// - put the camera in a position where the user has a clear view on the building
/// - help him to navigate in the space (i.e. select another building, drag a car, an engineer or a building)
/// - show the menu of the building and its contextual options
/// </summary>
 
 
[AddComponentMenu("")]
public class BuildingSelectedSequence : IPerformanceShopSequence
{
	// Properties
	public Vector3 ContextualUIAnchorRatio
    {
        get { return _contextualUIAnchorRatio; } 
        set { _contextualUIAnchorRatio = value; } 
    }
	public Vector3 ContextualUIAnchorOffset
    {
        get { return _contextualUIAnchorOffset; } 
        set { _contextualUIAnchorOffset = value; } 
    }
    public string MaterialsLabelForCloseUpNM
    {
        get { return _materialsLabelForCloseUpNM; }
        set { _materialsLabelForCloseUpNM = value; }
    }
    public string BuildingPrintName
    {
        get { return _buildingPrintName; }
        set { _buildingPrintName = value; }
    }
    public bool KeepStatisticsMenuWorldInstantiated
    {
        get { return _keepStatisticsMenuWorldInstantiated; } 
        set { _keepStatisticsMenuWorldInstantiated = value; } 
    }
    public bool KeepNameAndBrandUIInstantiated
    {
        get { return _keepNameAndBrandUIInstantiated; }
        set { _keepNameAndBrandUIInstantiated = value; }
    }
    public CameraComfortZone CloseComfortZone
    {
        get { return _closeComfortZone; }
    }
    public CameraComfortZone FarComfortZone
    {
        get { return _farComfortZone; }
    }
    public AudioClip AudioOnSelection
    {
        get { return _audioOnSelection; }
        set { _audioOnSelection = value; }
    }
    public AudioClip AudioOnZoomIn
    {
        get { return _audioOnZoomIn; }
        set { _audioOnZoomIn = value; }
    }
    public AudioClip AudioOnZoomOut
    {
        get { return _audioOnZoomOut; }
        set { _audioOnZoomOut = value; }
    }
    public bool AdaptCloseUpForwardToRotation
    {
        get { return _adaptCloseUpForwardToRotation; }
        set { _adaptCloseUpForwardToRotation = value; }
    }
    public float CameraMinDistanceRatioWhenContextual
    {
        get { return _cameraMinDistanceRatioWhenContextual; }
        set { _cameraMinDistanceRatioWhenContextual = value; }
    }
    [HideInInspector]
    public bool LeaveBuildingAtLastPosition
    {
        get { return _leaveBuildingAtLastPosition; }
        set { _leaveBuildingAtLastPosition = value; }
    }
    [HideInInspector]
    public IBuilding Selected
    {
        get { return _selected; }
    }
    [HideInInspector]
    public SelectedSequenceData SelectionData
    {
        get { return _currentSelectionData; }
    }

    [SerializeField] private Vector3 _contextualUIAnchorRatio = Vector3.zero;
    [SerializeField] private Vector3 _contextualUIAnchorOffset = Vector3.zero;
    /// <summary>
    /// Substring matched against material names in EnableGraphicsQuality; only materials whose name
    /// contains it get the normal-map keyword switched on during close-up.
    /// </summary>
    [SerializeField] private string _materialsLabelForCloseUpNM = "Garage";
    /// <summary>
    /// Name of the child searched recursively under the selected building when the selection data
    /// asks for a building print.
    /// </summary>
    [SerializeField] private string _buildingPrintName = "Print";
    [SerializeField] private bool _keepStatisticsMenuWorldInstantiated = true;
    [SerializeField] private bool _keepNameAndBrandUIInstantiated = true;
    [SerializeField] private CameraComfortZone _closeComfortZone = new CameraComfortZone();
    [SerializeField] private CameraComfortZone _farComfortZone = new CameraComfortZone();
    [SerializeField] private AudioClip _audioOnSelection = null;
    [SerializeField] private AudioClip _audioOnZoomIn = null;
    [SerializeField] private AudioClip _audioOnZoomOut = null;
    /// <summary>
    /// When true, the first close-up look direction is rotated by the building's profile
    /// orientation (see UpdateCloseCameraLookAt).
    /// </summary>
    [SerializeField] private bool _adaptCloseUpForwardToRotation = true;
    [SerializeField] private float _cameraMinDistanceRatioWhenContextual = .4f;

    /// <summary>
    /// Set by InitBeforeStart; most methods below dereference it without a null check, so a
    /// building must be assigned whenever the sequence runs.
    /// </summary>
    private IBuilding _selected;
    /// <summary>
    /// The selected building cast to the close-up interface, or null when it does not implement it.
    /// DeactivateCloseUp clears it, and RefreshCamera takes it again.
    /// </summary>
    private ICameraCloseUpBuilding _cameraCloseUpBuildingSelected;
    /// <summary>
    /// Set just before ClearSequence calls EndSelection on a building that still has a mode; while
    /// true, RefreshFromSelectionData does not pop the sequence. StartSequence resets it.
    /// </summary>
    private bool _stoppingWhileStillSelected;
    private bool _leaveBuildingAtLastPosition;
    /// <summary>
    /// Pinch delta summed since the pinch began, while leaving on pinch-out is still considered;
    /// reset when the pinch ends, when the camera leaves max distance, and in DeactivateCloseUp.
    /// </summary>
    private float _curPinchDeltaMagnitude;
    private bool _pinchStarted;
    /// <summary>
    /// Decided when a pinch begins: true unless the close-up camera is active and not yet at its
    /// maximum distance.
    /// </summary>
    private bool _considerLeavingOnPinchOut;
    private SelectedSequenceData _currentSelectionData;
    private SelectionCameraPolicy _currentCameraPolicy;
    private Camera _currentSelectionCamera;
    /// <summary>
    /// False until the first close-up look-at, which uses the data's wanted direction; later
    /// look-ats keep the camera's current forward.
    /// </summary>
    private bool _closeUpCameraInitialized;
    /// <summary>
    /// Guards ActivateCloseUp so its subscriptions and preventers are added once per activation.
    /// </summary>
    private bool _closeUpActive;
    private SelectionStatisticsPolicy _currentStatisticsPolicy;
    private SelectionNameAndBrandPolicy _currentNameAndBrandPolicy;
    private IncompatibleVehiclePolicy _currentIncompatibleVehiclePolicy;
    /// <summary>
    /// Non-null exactly while a print child was found and activated for the current selection.
    /// </summary>
    private Transform _buildingPrint;
    private VehicleActor _unmergedActor;
    private IMenu _buildingMenu;
    private Action<IBuilding, SelectedSequenceData> _selectionChangedEvent;
    private BuildingSelectionMode _currentSelectionMode = BuildingSelectionMode.None;
    private SelectionNavigationPolicy _currentNavigationPolicy = SelectionNavigationPolicy.Locked;
    /// <summary>
    /// Filled by the selected building through FillContextualOptions; entries are deleted here on
    /// destroy.
    /// </summary>
    private List<ContextualEntry> _currentContextualOptions = new List<ContextualEntry>();
    private Preventer<SelectionCameraPolicy> _cameraPoliciesToSkip = new Preventer<SelectionCameraPolicy>();

    // Events
    [HideInInspector] public event Action<IBuilding, SelectedSequenceData> SelectionChanged
    {
        // Removing before adding keeps a handler registered at most once, so subscribing the same
        // handler twice still gives one call per invocation.
        add { _selectionChangedEvent -= value; _selectionChangedEvent += value; }
        remove { _selectionChangedEvent -= value; }
    }

    //Protected Methods
    protected override void OnDestroy()
    {
        // Teardown releases the selection data, the camera-policy preventer and every contextual
        // entry before the base class is destroyed.
        _selected = null;

        if(_currentSelectionData != null)
        {
            _currentSelectionData.Delete();
            _currentSelectionData = null;
        }
        if(_cameraPoliciesToSkip != null)
        {
            ((IPreventer<SelectionCameraPolicy>)_cameraPoliciesToSkip).Delete();
            _cameraPoliciesToSkip = null;
        }

        if (_currentContextualOptions != null)
        {
            // Deleting an entry nulls its callbacks, so nothing can run them after this point.
            foreach (var e in _currentContextualOptions)
            {
                if (e != null)
                    e.Delete();
            }
            _currentContextualOptions.Clear();
            _currentContextualOptions = null;
        }

        _currentSelectionCamera = null;
        _buildingPrint = null;
        _unmergedActor = null;
        _buildingMenu = null;
        _cameraPoliciesToSkip = null;
        _selectionChangedEvent = null;
        DestroyContextualMenu();

        base.OnDestroy();
    }

    //Public Methods
    public override void StartSequence()
    {
        base.StartSequence();

        // A missing or unselectable building pops the sequence before anything is subscribed;
        // ClearSequence then returns early because no selection data exists.
        if(_selected == null || _selected.CanBeSelected() == false)
        {
            SelfPopSequence();
            return;
        }
        
        _stoppingWhileStillSelected = false; 
        _closeUpCameraInitialized = false;
        _closeUpActive = false;
        // A fresh data object for each start. Subscribing before _StartSelection routes any
        // refresh raised during the start to RefreshFromSelectionData.
        _currentSelectionData = new SelectedSequenceData();
        _currentSelectionData.RefreshFromData += OnRefreshModeAsked;

        // The data is passed by ref so the building can assign it. The mode is None unless Select
        // passed a specific one, because ClearSequence resets it.
        _selected._StartSelection( ref _currentSelectionData, _currentSelectionMode);
        _selected.PhaseChanged += OnBuildingPhaseChanged;
        _selected.BuildingUpdated += OnBuildingUpdated;

        if (BaseSceneSingleton<UISoundManager, SingletonNotAutoCreatable>.HasInstance)
            BaseSceneSingleton<UISoundManager, SingletonNotAutoCreatable>.Instance.PlayUISound(AudioOnSelection);
        else
            IDrasarioLogger.LogWarning<GCU3Tags>(GetType().Name, "No audio manager. May replace the code to use FMOD instead.");


        // The cursor is hidden with this sequence as its owner key; StopSequence shows it again
        // with the same key.
        Shop.CameraFreeRoam.Cursor?.SetVisible(false, this);
        Shop.PermissionsChanged += OnPermissionsChanged;
    }

    private void ClearSequence()
    {
        // Returning when no data exists turns a second call into a no-op, as happens when Select
        // clears and the sequence later stops.
        if (_currentSelectionData == null)
            return;

        _selected.PhaseChanged -= OnBuildingPhaseChanged;
        _selected.BuildingUpdated -= OnBuildingUpdated;

        // EndSelection is called only while a mode is active, and the stopping flag is set first
        // so the resulting refresh does not pop the sequence again.
        if (_currentSelectionData.SelectionMode != BuildingSelectionMode.None)
        {
            _stoppingWhileStillSelected = true;
            _selected.EndSelection();
        }

        _currentSelectionData.RefreshFromData -= OnRefreshModeAsked;
        // Listeners get a null building with the data still alive, since the data is deleted only
        // afterwards.
        _selectionChangedEvent?.Invoke(null, _currentSelectionData);
        _considerLeavingOnPinchOut = false;
        _currentSelectionData.Delete();
        _currentSelectionData = null;
        _currentSelectionMode = BuildingSelectionMode.None;
        
        if(Shop != null)
            Shop.PermissionsChanged -= OnPermissionsChanged;
    }
    
    public override void StopSequence()
    {
        // The selection is cleared before the cursor is restored and the base sequence stops.
        ClearSequence();
        Shop.CameraFreeRoam.Cursor?.SetVisible(true, this);
        base.StopSequence();
    }
    
    public void Select(IBuilding newSelected, BuildingSelectionMode specificMode = null)
    {
        // A running sequence is restarted in place on the new building; otherwise the building is
        // stored and the sequence is pushed.
        if(SequenceRunning)
        {
            // Unsubscribing first keeps refreshes raised while the old selection is torn down away
            // from RefreshFromSelectionData.
            if(_currentSelectionData != null)
                _currentSelectionData.RefreshFromData -= OnRefreshModeAsked;
            // Runs while _selected still refers to the old building, so the old building's
            // close-up view, materials and handlers are reset.
            DeactivateCloseUp();
            ClearSequence();
            InitBeforeStart(newSelected, specificMode);
            StartSequence();
        }
        else
        {
            // If this sequence is already on top, it is not pushed again, so reselecting the same
            // building only re-initialises it.
            InitBeforeStart(newSelected, specificMode);

            //We want to reselect sometimes (ex: when we drag a car from a building, and the mouse is still hovering the same building.
            //  We want to reselect the building, to come back to the current selection)
            if (this.Equals(Shop.Sequencer.PeekSequence) == false)
                Shop.Sequencer.PushSequence(this);
        }
    }

    public override void UpdateSequence()
    {
        // Checked every frame: a building that can no longer be selected ends its own selection,
        // and the menu refresh is skipped for that frame.
        if (_selected.CanBeSelected() == false)
        {
            _selected.EndSelection();
            return;
        }

        // The current list itself is passed, so the reference comparison in RefreshContextualMenu
        // finds them equal and the menu is left as it is.
        RefreshContextualMenu(ref _currentContextualOptions);
    }

    public ContextualEntry FindContextualEntry(BuildingContextualAction contextualAction)
    {
        // Returns the first entry with that action, or null when none matches.
        return _currentContextualOptions.Find((entry) => { return entry._action == contextualAction; });
    }

    public bool ShouldSkipCameraPolicy(SelectionCameraPolicy cameraPolicy)
    {
        // Returns false at once for an empty preventer; otherwise the answer is whether the policy
        // is held in it.
        if (((IPreventer<SelectionCameraPolicy>)_cameraPoliciesToSkip).IsEmpty())
            return false;

        return ((IPreventer<SelectionCameraPolicy>)_cameraPoliciesToSkip).Contains(cameraPolicy);
    }

    public void AddCameraPolicyToSkip(SelectionCameraPolicy cameraPolicy)
    {
        _cameraPoliciesToSkip.Add(cameraPolicy);
    }

    public void RemoveCameraPolicyToSkip(SelectionCameraPolicy cameraPolicy)
    {
        _cameraPoliciesToSkip.Remove(cameraPolicy);
    }

    //Private Methods
    private void InitBeforeStart(IBuilding selected, BuildingSelectionMode specificMode)
    {
        // The quick-navigation indexes are updated with the incoming building before _selected
        // changes. The game mode manager instance is accessed without a presence check.
        if(BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.CurrentGameMode.TryGetFirstModuleOfType(out PerformanceShopQuickNavModule quickNav))
            quickNav.UpdateIndexes(selected);

        _selected = selected;
        _cameraCloseUpBuildingSelected = _selected as ICameraCloseUpBuilding;

        // A null mode keeps the current one, which is None after ClearSequence.
        if (specificMode != null)
            _currentSelectionMode = specificMode;
    }

    public void RefreshCamera()
    {
        // Retaken because DeactivateCloseUp clears the cached close-up reference.
        _cameraCloseUpBuildingSelected = _selected as ICameraCloseUpBuilding;
        // With no mode active the camera policy falls back to None, whatever the data holds.
        var neededCameraPolicy = _currentSelectionMode != BuildingSelectionMode.None ?
            _currentSelectionData.CameraPolicy : SelectionCameraPolicy.None;
        if (ShouldSkipCameraPolicy(neededCameraPolicy) == false)
            ApplyCameraPolicy(_currentCameraPolicy, neededCameraPolicy);

        // Close-up follows the data flag only while a mode is active; any other case deactivates
        // it.
        if (_currentSelectionMode != BuildingSelectionMode.None && _currentSelectionData.ActivateCloseUp)
            ActivateCloseUp();
        else
            DeactivateCloseUp();
    }

    private void RefreshFromSelectionData()
    {
        // The mode is copied first because every later step tests it against None.
        _currentSelectionMode = _currentSelectionData.SelectionMode;

        // The menu is built only when a mode is active, the building has a menu type and the shop
        // grants the contextual-UI permission; otherwise the menu is hidden and the options are
        // cleared.
        if (_currentSelectionMode != BuildingSelectionMode.None &&
            _selected.MenuType != PerformanceShopBuildingMenuTypes.None &&
            Shop.HasPermissions(PermissionFlags.ShowSelectionContextualUI))
        {
            _selected.FillContextualOptions(ref _currentContextualOptions);
            ConstructContextualMenu();
        }
        else
        {
            DestroyContextualMenu();
            _currentContextualOptions.Clear();
        }

        // The camera is refreshed before the statistics policies are applied, and the close-up
        // behaviours read _currentCameraPolicy afterwards.
        RefreshCamera();

        bool neededBuildingPrint = _currentSelectionMode != BuildingSelectionMode.None && _currentSelectionData.BuildingPrintNeeded;
        bool hasCurrentBuildingPrint = _buildingPrint != null;
        // Acts only on a change. For example, needed true with no print: the child is searched for
        // and activated; if it is not found, the field stays null and the next refresh searches
        // again.
        if (neededBuildingPrint != hasCurrentBuildingPrint)
        {
            if(neededBuildingPrint)
            {
                _buildingPrint = _selected.transform.FindChildRecursively(BuildingPrintName, true);
                if (_buildingPrint != null)
                    _buildingPrint.gameObject.SetActive(true);
            }
            else if (_buildingPrint != null)
            {
                _buildingPrint.gameObject.SetActive(false);
                _buildingPrint = null;
            }
        }
        
        // The statistics, name and brand, and incompatible vehicle policies are all None
        // whenever the data has no statistics actor, even when a mode is active.
        var neededStatisticsPolicy = (_currentSelectionMode != BuildingSelectionMode.None && _currentSelectionData.StatisticsUIActor != null) ?
            _currentSelectionData.StatisticsPolicy : SelectionStatisticsPolicy.None;
        // The Apply methods called for these three policies only record the new value.
        if(neededStatisticsPolicy != _currentStatisticsPolicy)
        {
            ApplyStatisticsPolicy(_currentStatisticsPolicy, neededStatisticsPolicy);
        }



        var neededNameAndBrandPolicy = (_currentSelectionMode != BuildingSelectionMode.None && _currentSelectionData.StatisticsUIActor != null) ?
            _currentSelectionData.NameAndBrandPolicy : SelectionNameAndBrandPolicy.None;
        if(neededNameAndBrandPolicy != _currentNameAndBrandPolicy)
        {
            ApplyNameAndBrandPolicy(_currentNameAndBrandPolicy, neededNameAndBrandPolicy);
        }

        var neededIncompatibleVehiclePolicy = (_currentSelectionMode != BuildingSelectionMode.None && _currentSelectionData.StatisticsUIActor != null) ?
            _currentSelectionData.IncompatibleVehiclePolicy : IncompatibleVehiclePolicy.None;
        if(neededIncompatibleVehiclePolicy != _currentIncompatibleVehiclePolicy)
        {
            ApplyIncompatibleVehiclePolicy(_currentIncompatibleVehiclePolicy, neededIncompatibleVehiclePolicy);
        }

        // Unmerging requires the selected building to be a BuildingCarDock; the cast below throws
        // for any other building type.
        bool neededUnmergeActor = _currentSelectionMode != BuildingSelectionMode.None && _currentSelectionData.UnmergeActor;
        bool hasCurrentUnmergeActor = _unmergedActor != null;
        if (neededUnmergeActor != hasCurrentUnmergeActor)
        {
            if (neededUnmergeActor)
            {
                _unmergedActor = ((BuildingCarDock)_selected).DockedActor;
            }
            else
            {
                _unmergedActor = null;
            }
        }

        // Listeners are told only after the menu, camera, print and policies match the data.
        _selectionChangedEvent?.Invoke(_selected, _currentSelectionData);

        // When a refresh arrives while ClearSequence is ending the selection, this pop is skipped,
        // so the sequence is not popped twice.
        if (_stoppingWhileStillSelected == false)
        {
            if(_currentSelectionMode == BuildingSelectionMode.None)
            {
                //Poping at the end of the frame could allow one-time up-down movements of the camera
                //In such case, the wanted behavior shall be to set back the camera where it was before
                //Ex : go to trash with a car -> do not put it where you wanted = do not verify before dropping/destroying ; also, return with trash by going on furniture => the wanted furniture shall not be dragged on return to building
                SelfPopSequence();
                return;
            }
        }
    }
    
    private void ActivateCloseUp()
    {
        // A second call returns here, so pinch and update handlers are never added twice.
        if (_closeUpActive)
            return;
        _closeUpActive = true;
        // Without the close-up interface only a warning is logged, and the remaining close-up
        // steps still run.
        if(_cameraCloseUpBuildingSelected != null)
            _cameraCloseUpBuildingSelected.SetCloseUpViewActive(true);
        else
            IDrasarioLogger.LogWarning<GCU3Tags.UI>(GetType().Name, 
                string.Format("Building of type {0} should implements {1}.", _selected.GetType().Name, typeof(ICameraCloseUpBuilding)));
        

        // Materials are switched before the update handler below takes over re-applying them when
        // graphics change.
        EnableGraphicsQuality(true);
        _selected.BuildingUpdated += OnBuildingUpdatedWhileCloseUp;
        // Pinches are listened to only during close-up; DeactivateCloseUp removes the handler.
        BaseSceneSingleton<TouchDeviceInputManager, SingletonNotAutoCreatable>.Instance.PinchedEvent += OnPinch;
        Shop.HideUI(UI.BuildPanel, fade: false);
        Shop.HideUI(UI.Warehouse, fade: false);

        EnableCloseUpBehaviors();

        if (BaseSceneSingleton<UISoundManager, SingletonNotAutoCreatable>.HasInstance)
            BaseSceneSingleton<UISoundManager, SingletonNotAutoCreatable>.Instance.PlayUISound(AudioOnZoomIn);
        else
            IDrasarioLogger.LogWarning<GCU3Tags.UI>(GetType().Name, "No UISoundManager found. Code should be replaced to use fmod.");
        
        // Free-roam camera motion is blocked with this sequence as the key; DeactivateCloseUp
        // removes the same key.
        Shop.CameraFreeRoam.AddMotionPreventer(this);
    }

    private void DeactivateCloseUp()
    {
        // No guard here: each call runs the full teardown. Removing handlers that were never added
        // leaves the delegates unchanged.
        if(_cameraCloseUpBuildingSelected != null)
        {
            _cameraCloseUpBuildingSelected.SetCloseUpViewActive(false);
            // The close-up reference is cleared here; RefreshCamera takes it again from the
            // selected building before it is used.
            _cameraCloseUpBuildingSelected = null;
        }

        AdjustCameraAndCursor();

        if (BaseSceneSingleton<UISoundManager, SingletonNotAutoCreatable>.HasInstance)
            BaseSceneSingleton<UISoundManager, SingletonNotAutoCreatable>.Instance.PlayUISound(AudioOnZoomOut);
        else
            IDrasarioLogger.LogWarning<GCU3Tags.UI>(GetType().Name, "No UISoundManager found. Code should be replaced to use fmod.");
        

        DisableCloseUpBehaviors();
        Shop.ShowUI(UI.BuildPanel, fade: false);
        Shop.ShowUI(UI.Warehouse, fade: false);
        _selected.BuildingUpdated -= OnBuildingUpdatedWhileCloseUp;
        if (BaseSceneSingleton<TouchDeviceInputManager, SingletonNotAutoCreatable>.HasInstance)
            BaseSceneSingleton<TouchDeviceInputManager, SingletonNotAutoCreatable>.Instance.PinchedEvent -= OnPinch;
        EnableGraphicsQuality(false);

        // The pinch state is reset so a later close-up starts with no accumulated delta.
        _pinchStarted = false;
        _curPinchDeltaMagnitude = 0f;
        
        Shop.CameraFreeRoam.RemoveMotionPreventer(this);
        // The flag is cleared last, so ActivateCloseUp can run again.
        _closeUpActive = false;
    }

    private void AdjustCameraAndCursor()
    {
        // Returns at once when no shop exists; otherwise it only looks up the shop's cursor
        // selection module.
        if (Shop == null)
            return;
        Shop.TryGetFirstModuleOfType(out CursorSelectionModule<IBuilding> cursorSelectionModule);
    }

    private void EnableCloseUpBehaviors()
    {
        // Only car docks have close-up behaviours. Each one gets the dock's transform follower
        // when the current camera policy is CloseUp, and null otherwise.
        BuildingCarDock dock = _selected as BuildingCarDock;
        if (dock != null)
        { 
            foreach (var behavior in dock.gameObject.GetComponentsInChildren<ICloseUpBehavior>())
                behavior.StartCloseUp(_currentCameraPolicy == SelectionCameraPolicy.CloseUp ? dock.CameraCloseUpTransformFollower : null);
        }
    }
    private void DisableCloseUpBehaviors()
    {
        BuildingCarDock dock = _selected as BuildingCarDock;
        if (dock != null)
        {
            foreach (var behavior in dock.gameObject.GetComponentsInChildren<ICloseUpBehavior>())
                behavior.EndCloseUp(false);
        }
    }

    private void EnableGraphicsQuality(bool enable)
    {
        // Records materials already handled, so a material shared by several renderers is switched
        // once. For example, two renderers sharing one matching material: the second lookup finds
        // the key and skips it.
        Dictionary<Material, bool> modifiedMaterials = new Dictionary<Material, bool>();

        foreach (var renderer in _selected.gameObject.GetComponentsInChildren<Renderer>())
        {
            // sharedMaterials are the material assets themselves, so the keyword change reaches
            // every renderer that uses the same material.
            foreach (var m in renderer.sharedMaterials)
            {
                if (m != null && modifiedMaterials.ContainsKey(m) == false && m.name.Contains(MaterialsLabelForCloseUpNM))
                {
                    modifiedMaterials[m] = enable;

                    if (enable)
                        m.EnableKeyword("_NORMALMAP");
                    else
                        m.DisableKeyword("_NORMALMAP");
                }
            }
        }
    }

    /// <summary>
    /// Apply the camera policy of the selection.
    /// </summary>
    /// <param name="currentCameraPolicy"></param>
    /// <param name="nextCameraPolicy"></param>
    private void ApplyCameraPolicy(SelectionCameraPolicy currentCameraPolicy, SelectionCameraPolicy nextCameraPolicy)
    {
        // Only CloseUp does any work: it hands the building's outer and inner orbital limit
        // components to the close-up camera. Either component may be absent from the building.
        switch(nextCameraPolicy)
        {
            case SelectionCameraPolicy.CloseUp:
                if (_cameraCloseUpBuildingSelected != null)
                {
                    OrbitalCamLimitsExtern externLimits = _selected.GetComponentInChildren<OrbitalCamLimitsExtern>();
                    _cameraCloseUpBuildingSelected.CameraCloseUp.SetCamLimitsExtern(externLimits);
                    OrbitalCamLimitsIntern internLimits = _selected.GetComponentInChildren<OrbitalCamLimitsIntern>();
                    _cameraCloseUpBuildingSelected.CameraCloseUp.SetCamLimitsIntern(internLimits);
                }
                break;

            case SelectionCameraPolicy.PutInComfortZone:
                break;

            case SelectionCameraPolicy.Specific:
                break;
        }

        _currentSelectionCamera = null;
        // PutInComfortZone is stored as None, so, for example, OnPinch treats that state like any
        // non-close-up policy.
        _currentCameraPolicy = nextCameraPolicy == SelectionCameraPolicy.PutInComfortZone ? SelectionCameraPolicy.None : nextCameraPolicy;
    }

    private void UpdateCloseCameraLookAt()
    {
        // Assumes the close-up reference is set.
        CameraCloseUp cam = _cameraCloseUpBuildingSelected.CameraCloseUp;
        Vector3 worldLookAt;
        float distanceRatio = _currentSelectionData.CloseUpWantedDistanceRatio;

        if (_closeUpCameraInitialized)
            worldLookAt = cam.transform.forward;
        else
        {
            worldLookAt = _currentSelectionData.CloseUpWantedAt;
            // The wanted direction is expressed relative to the building's profile and is rotated
            // by the orientation entry indexed by ProfileOrientation.
            if (AdaptCloseUpForwardToRotation)
                worldLookAt = IBuilding.Orientations[(int)_selected.ProfileOrientation] * worldLookAt;
            _closeUpCameraInitialized = true;
        }

        // With no target transform in the data, the camera is left unchanged, although the
        // initialised flag is already set.
        if(_currentSelectionData.SelectedTargetTransform != null)
            cam.LookAtTarget(_currentSelectionData.SelectedTargetTransform, worldLookAt, distanceRatio);
    }

    private void ConstructContextualMenu()
    {
        // Each menu type shows its own UI panel without fading; the result is cast to
        // BaseUIHandler to reach its menu context.
        switch (_selected.MenuType)
        {
            case PerformanceShopBuildingMenuTypes.None:
                return;
            case PerformanceShopBuildingMenuTypes.PerformanceWorkshop:
                _buildingMenu = Shop.ShowUI(UI.Workshop, false);
                TrySetupMenuContextBuilding(((BaseUIHandler)_buildingMenu).MenuContext);
                break;

            case PerformanceShopBuildingMenuTypes.CloseUpCarParking:
                _buildingMenu = Shop.ShowUI(UI.ParkingCar, false);
                TrySetupMenuContextBuilding(((BaseUIHandler)_buildingMenu).MenuContext);
                break;
        }
    }

    private bool TrySetupMenuContextBuilding(MenuContext menuContext)
    {
        // Reads the context from _buildingMenu; both callers pass that same context. Returns true
        // only when the context can take a close-up building.
        if (((BaseUIHandler)_buildingMenu).MenuContext is IPerformanceShopCameraCloseUpMenuContext shopCloseUpMenuContext)
        {
            shopCloseUpMenuContext.SetupBuilding(_selected);
            return true;
        }
        return false;
    }

    private void DestroyContextualMenu()
    {
        // Hides the shown menu and forgets it, so a later call does nothing.
        if (_buildingMenu != null)
        {
            _buildingMenu.Hide();
            _buildingMenu = null;
        }
    }

    private void RefreshContextualMenu(ref List<ContextualEntry> contextualOptions)
    {
        // Compared by reference: only a different list object rebuilds the menu.
        if(contextualOptions != _currentContextualOptions)
        {
            DestroyContextualMenu();
            _currentContextualOptions = contextualOptions;
            ConstructContextualMenu();
        }
    }

    private void ApplyStatisticsPolicy(SelectionStatisticsPolicy currentStatisticsPolicy, SelectionStatisticsPolicy neededStatisticsPolicy)
    {
        // Only records the policy; no UI change is made here.
        if (currentStatisticsPolicy != neededStatisticsPolicy)
        {
            _currentStatisticsPolicy = neededStatisticsPolicy;
        }
    }

    private void ApplyNameAndBrandPolicy(SelectionNameAndBrandPolicy currentNameAndBrandPolicy, SelectionNameAndBrandPolicy neededNameAndBrandPolicy)
    {
        if (currentNameAndBrandPolicy != neededNameAndBrandPolicy)
            _currentNameAndBrandPolicy = neededNameAndBrandPolicy;
    }
    
    private void ApplyIncompatibleVehiclePolicy(IncompatibleVehiclePolicy currentIncompatibleVehiclePolicy, IncompatibleVehiclePolicy neededIncompatibleVehiclePolicy)
    {
        if(currentIncompatibleVehiclePolicy != neededIncompatibleVehiclePolicy)
        {
            _currentIncompatibleVehiclePolicy = neededIncompatibleVehiclePolicy;
        }
    }
    
    private void ApplyNavigationPolicy(SelectionNavigationPolicy currentNavigationPolicy, SelectionNavigationPolicy neededNavigationPolicy)
    {
        // The handlers of the old policy are removed before those of the new one are added, so
        // taps go to one policy at a time. For example, Open to Back removes four handlers and
        // adds OnBackNavObjectsTap.
        if(currentNavigationPolicy != neededNavigationPolicy)
        {
            switch(currentNavigationPolicy)
            {
                case SelectionNavigationPolicy.Open:
                    Shop.TapOnObjects -= OnOpenNavObjectsTap;
                    Shop.HoldOnEngineer -= OnOpenNavEngineerHeld;
                    Shop.HoldOnVehicle -= OnOpenNavVehicleHeld;
                    Shop.HoldOnBuilding -= OnOpenNavBuildingHeld;
                    break;

                case SelectionNavigationPolicy.Back_OutsideSelfCar:
                    Shop.TapOnObjects -= OnBackOutsideSelfCarObjectsTap;
                    break;

                case SelectionNavigationPolicy.Back:
                    Shop.TapOnObjects -= OnBackNavObjectsTap;
                    break;
            }

            switch(neededNavigationPolicy)
            {
                case SelectionNavigationPolicy.Open:
                    Shop.TapOnObjects += OnOpenNavObjectsTap;
                    Shop.HoldOnEngineer += OnOpenNavEngineerHeld;
                    Shop.HoldOnVehicle += OnOpenNavVehicleHeld;
                    Shop.HoldOnBuilding += OnOpenNavBuildingHeld;
                    break;

                case SelectionNavigationPolicy.Back_OutsideSelfCar:
                    Shop.TapOnObjects += OnBackOutsideSelfCarObjectsTap;
                    break;

                case SelectionNavigationPolicy.Back:
                    Shop.TapOnObjects += OnBackNavObjectsTap;
                    break;

            }

            // Recorded only after the subscriptions match, so the next call removes the right set.
            _currentNavigationPolicy = neededNavigationPolicy;
        }
    }

    //Event handlers
    private void OnRefreshModeAsked()
    {
        RefreshFromSelectionData();
    }
    private void OnBackAsked()
    {
        // Without the unselect permission, back does nothing.
        if (Shop.HasPermissions(PermissionFlags.UnselectBuildings))
        {
            if (_currentSelectionData.HandleBackFunction != null)
            {
                // The data's handler may keep the selection open by returning true; false, or no
                // handler at all, ends the selection.
                if (_currentSelectionData.HandleBackFunction() == false) // false if we want to close the building menu
                    _selected.EndSelection();
            }
            else _selected.EndSelection();
        }
    }

    private void OnPinch(Pinch pinch)
    {
        // At the start of a pinch the sequence decides whether this gesture may count toward
        // leaving: outside close-up always, in close-up only when the camera is already fully
        // zoomed out.
        if (pinch.phase == Pinch.PinchPhase.Began)
        {
            _pinchStarted = true;
            _considerLeavingOnPinchOut = _currentCameraPolicy == SelectionCameraPolicy.CloseUp ?
                _cameraCloseUpBuildingSelected.CameraCloseUp.IsAtMaxDistance : true;
        }
        else if (_pinchStarted)
        {
            // A pinch seen without a Began phase is ignored because _pinchStarted is false.
            if(pinch.phase == Pinch.PinchPhase.Ended)
            {
                _pinchStarted = false;
                _curPinchDeltaMagnitude = 0f;
            }
            else if (_considerLeavingOnPinchOut)
            {
                _curPinchDeltaMagnitude += pinch.deltaMagnitude;
                // Once the close-up camera moves in from max distance, the sum is dropped and this
                // pinch no longer counts.
                if (_currentCameraPolicy == SelectionCameraPolicy.CloseUp && _cameraCloseUpBuildingSelected.CameraCloseUp.IsAtMaxDistance == false)
                {
                    _curPinchDeltaMagnitude = 0f;
                    _considerLeavingOnPinchOut = false;
                }
            }
        }
    }

    private void OnBuildingUpdatedWhileCloseUp(IBuilding refreshedBuilding, BuildingEventType eventType)
    {
        // Graphics being deleted restores the materials, and refreshed or created graphics get
        // the close-up keyword again, because renderers and materials may have changed.
        if(eventType == BuildingEventType.GraphicsDeleted)
        {
            EnableGraphicsQuality(false);
        }
        else if(eventType == BuildingEventType.GraphicsRefreshed ||
            eventType == BuildingEventType.GraphicsCreated)
        {
            EnableGraphicsQuality(true);
        }
    }

    private void OnBuildingPhaseChanged(BuildingPhase newPhase, BuildingPhase oldPhase)
    {
        // Refreshes only while the building reports itself selected; the data is passed by ref so
        // the building can update it.
        if (_selected.Selected)
            _selected.RefreshSelection(ref _currentSelectionData);
    }

    private void OnPermissionsChanged()
    {
        // Permission changes can alter what the selection may show, so a selected building
        // refreshes its data.
        if (_selected.Selected)
            _selected.RefreshSelection(ref _currentSelectionData);
    }

    private void OnBuildingUpdated(IBuilding refreshedBuilding, BuildingEventType eventType)
    {
        // A deleted building ends its own selection; other event types are handled elsewhere or
        // ignored.
        if(eventType == BuildingEventType.Deleted)
            _selected.EndSelection();
    }

    //Contextual management
    private void OnContextualAction(BuildingContextualAction action)
    {
        // The first entry with the action runs; a missing entry or a callback nulled by Delete is
        // skipped.
        var option = _currentContextualOptions.Find((entry) => { return entry._action == action; });
        if(option != null)
        {
            if (option._callback != null)
                option._callback();
        }
    }

    private bool OnOpenNavObjectsTap(List<GameObject> tappedObjects)
    {
        // The return value tells the caller whether the tap was consumed. Priority: upgrade
        // notification, furniture, any building, then the dock of a tapped vehicle.
        if (Shop.HasPermissions(PermissionFlags.UnselectBuildings))
        {
            //build upgrade notification isn't handled by the furniture system so they have to be handled first
            GameObject tapObject = tappedObjects.Find(tapObject => tapObject.GetComponentInParent<UpgradeNotification>() != null);
            if (tapObject != null)
            {
                bool upgradeHandled = tapObject.GetComponentInParent<UpgradeNotification>().NotifyUpgrade();
                if (upgradeHandled) { return true; }
            }

            // Check for a buildingFurniture first, so we prevent unintentional selections
            tapObject = tappedObjects.Find((tapObject) => { return tapObject.GetComponentInParent<BuildingFurniture>() != null; });

            // if we couldn't find a furniture, look for a IBuilding
            if (tapObject == null)
                tapObject = tappedObjects.Find((tapObject) => { return tapObject.GetComponentInParent<IBuilding>() != null; });

            // Without a building, a tapped vehicle leads to the dock it currently sits in, if it
            // has one.
            IBuilding openNavBuilding = tapObject == null ? null : tapObject.GetComponentInParent<IBuilding>();
            if (openNavBuilding == null)
            {
                // look for a actor
                tapObject = tappedObjects.Find((tapObject) => { return tapObject.GetComponentInParent<VehicleActor>() != null; });
                BuildingCarDockActorModule carDockActorModule;

                if (tapObject != null &&
                    ((IActor)tapObject.GetComponentInParent<VehicleActor>()).TryGetFirstModule(out carDockActorModule))
                    openNavBuilding = carDockActorModule.CurrentDock;
            }

            //We found a building and want to select it
            if (openNavBuilding != null && openNavBuilding.CanBeSelected())
            {
                // Another building is selected through Select; the same building restarts its
                // selection with a null mode and is refreshed at once.
                if (openNavBuilding != _selected)
                {
                    Select(openNavBuilding);
                    return true;
                }
                else //already selected => need to reset selection data
                {
                    _selected._StartSelection(ref _currentSelectionData, null);
                    RefreshFromSelectionData();
                    return true;
                }
            }
            else _selected.EndSelection();
        }
        return false;
    }

    private void OnOpenNavEngineerHeld(PerformanceEngineer heldEngineer)
    {
        // Engineer dragging is pushed on top, so this sequence stays underneath; the vehicle and
        // building drags below replace it.
        if (heldEngineer.CanBeMoved())
        {
            var dragging = Shop.GetSequence<EngineerDragSequence>();
            dragging.InitBeforeStart(heldEngineer);
            SelfPushSequence(dragging);
        }
    }
    
    private void OnOpenNavVehicleHeld(VehicleActor heldVehicle, Vector2 touchPosition)
    {
        // Vehicles without a dock module are ignored.
        if (((IActor)heldVehicle).TryGetFirstModule(out BuildingCarDockActorModule dockModule) == false)
            return;
        BuildingCarDock actorDock = dockModule.CurrentDock;
        if (actorDock != null && actorDock.CanVehicleBeGrabbed())
        {
            var dragging = Shop.GetSequence<CarDragSequence>();
            // This drag replaces the sequence first and is initialised afterwards, while the
            // building placement below is initialised before the replace.
            SelfReplaceSequence(dragging);
            dragging.InitBeforeStart(heldVehicle, CarDragControlStyle.Touch, touchPosition, true);
        }
    }
    
    private void OnOpenNavBuildingHeld(IBuilding heldBuilding)
    {
        if(heldBuilding.CanBeMoved())
        {
            var dragging = Shop.GetSequence<BuildingPlacementSequence>();
            dragging.InitBeforeStart(heldBuilding);
            SelfReplaceSequence(dragging);
        }
    }

    private bool OnBackOutsideSelfCarObjectsTap(List<GameObject> tappedObjects)
    {
        // A tap anywhere outside the docked car acts as back and consumes the tap; a tap on it, or
        // no docked car, is left to the caller.
        if(Selected is BuildingCarDock carDock && 
            carDock.DockedActor != null && 
            IsActorAmongstObjects(carDock.DockedActor, tappedObjects,false) == false)
        {
            OnBackAsked();
            return true;
        }
        return false;
    }

    private bool OnBackNavObjectsTap(List<GameObject> tappedObjects)
    {
        // The reverse of the method above: a tap on the docked car is not consumed, and any other
        // tap goes back.
        if (Selected is BuildingCarDock carDock &&
            carDock.DockedActor != null &&
            IsActorAmongstObjects(carDock.DockedActor, tappedObjects, true) == true)
        {
            return false;
        }

        OnBackAsked();
        return true;
    }



    private bool IsActorAmongstObjects(IActor actor, 
                                        List<GameObject> tappedObjects, 
                                        bool onlyConsiderInteractiveStuff)
    {
        //if other checks to be done, they would be appended into this variable
        List<GameObject> actorInteractivechildren = null;

        // With the list null, the first tapped object whose parent actor is this actor returns
        // true. For example, tapping a car's wheel child returns true for that car.
        for (int i=0; i < tappedObjects.Count; i++)
        {
            if(tappedObjects[i].GetComponentInParent<IActor>() == actor) //One GameObject in the array is part of the actor
            {
                if(actorInteractivechildren == null)
                    return true;

                if (actorInteractivechildren.Contains(tappedObjects[i]))
                    return true;
            }
        }
        return false;
    }

    private void OnDeviceDetached(InputDevice device)
    {
        // A detached device triggers a full refresh against the current data.
        RefreshFromSelectionData();
    }

    public class ContextualEntry : IDeletable
    {
        /// <summary>
        /// Callbacks are public fields read by the sequence; Delete nulls them so stale entries do
        /// nothing.
        /// </summary>
        public BuildingContextualAction _action;
        public Action _callback;
        public Func<string> _textCallback;
        private ContextualParameters _parameters;

        public ContextualEntry(BuildingContextualAction action, Action callback, Func<string> textCallback = null, ContextualParameters parameters = ContextualParameters.Default)
        {
            _action = action;
            _callback = callback;
            _textCallback = textCallback;
            _parameters = parameters;
        }

        public void Delete()
        {
            _callback = null;
            _textCallback = null;
        }

        public bool HasParameter(ContextualParameters parameter)
        {
            // Bitwise test. For example, parameters 3 (UpdateText and OnlyWithMainDevice): 3 & 1 =
            // 1, so HasParameter(UpdateText) is true. Default, being 0, always tests true.
            return (_parameters & parameter) == parameter;
        }
    }

    /// <summary>
    /// Values are powers of two so they combine with bitwise OR.
    /// </summary>
    [Flags]
    public enum ContextualParameters
    {
        Default = 0,
        UpdateText = 1,
        OnlyWithMainDevice = 2,
    }
}

/*
 * Drives the placement of one furniture piece in the performance shop, whether it is built from a
 * preview, deployed from a disassembled state or moved. InitBeforeStart must run before
 * StartSequence: it stores the furniture and the free-roam camera, and prepares the placement menu
 * that StartSequence shows. StartSequence lifts the furniture, gathers free hotspots matching its
 * size and makes a first snap. Each UpdateSequence then projects the cursor or mouse onto the
 * grid, and TryMoveFurniture snaps the piece to a nearby hotspot or a buildable cell, or lets it
 * float as invalid. A tap or the menu's Validate asks the furniture to construct itself; on
 * success PlacementOK is raised, the sequence pops and the shop is saved, while StopSequence
 * reverts any placement that ended with neither success nor a user cancel.
 */
using Cinemachine;
using Drasario.Common;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using Drasario.Core;
using Drasario.Core.Game;
using Drasario.Core.Inputs;
using Drasario.Core.Audio.FMOD;
using Drasario.Core.FileSystem;
using Drasario.Game;
using Drasario.Game.UI;
using Drasario.UI;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Save;
using Drasario.GCU3.Game.PerformanceShop;
using Drasario.GCU3.GameModes;
using Drasario.GCU3.GameModes.PerformanceShop;
using Drasario.GCU3.UI.PerformanceShop;

namespace Drasario.GCU3.Game.PerformanceShop
{
    /// <summary>
    /// An empty menu path keeps this class out of Unity's Add Component menu. One placement is held
    /// at a time: _selected, the target cells and the hotspot are set by StartSequence and the snap
    /// methods, and reset by StopSequence.
    /// </summary>
    [AddComponentMenu("")]
    public class FurniturePlacementSequence : IPerformanceShopSequence
    {
        #region Serializable

     // --------------------
        // INSPECTOR
        // --------------------


        [SerializeField, HideInInspector] private float _liftHeight = 0.1f;

        /// <summary>
        /// Exposed as PlacementHelper; DisplayHelperGrid walks the grid only when this is set.
        /// </summary>
        [SerializeField, HideInInspector] private GameObject _placementHelperGrid;
        /// <summary>
        /// Step, in cells, between the cells DisplayHelperGrid visits along each axis; the property
        /// setter clamps it to at least 1 so that loop always advances.
        /// </summary>
        [SerializeField, HideInInspector] private int _placementHelperSize = 10;
        [SerializeField, HideInInspector] private float _searchSqrRadius = 60f;

        /// <summary>
        /// Blink color while the furniture sits where it cannot be built; RefreshBlinking picks
        /// between this and _validColor from _canConstruct.
        /// </summary>
        [SerializeField, HideInInspector] private Color _invalidColor = Color.red;
        [SerializeField, HideInInspector] private Color _validColor = Color.green;
        /// <summary>
        /// These three values are passed unchanged to BuildingFurniture.RefreshBlinking on every
        /// refresh.
        /// </summary>
        [SerializeField, HideInInspector] private float _blinkingFrequency = 2f;
        [SerializeField, HideInInspector] private float _blinkingColorMinRatio = 0.3f;
        [SerializeField, HideInInspector] private float _blinkingOutlineRatio = 0.5f;

        /// <summary>
        /// Name of the child searched recursively under the furniture and shown while it is
        /// grid-snapped, hidden while on a hotspot or following freely.
        /// </summary>
        [SerializeField, HideInInspector] private String _buildingPrintName = "Print";

        /// <summary>
        /// When true, StartSequence creates a PlacementUIAnchor object, and that object's presence
        /// makes TryRotate pivot around it instead of the building center.
        /// </summary>
        [SerializeField, HideInInspector] private bool _displayPlacementUI = true;
        /// <summary>
        /// Fraction of the furniture bounds' extents, from the bounds center, that TryRotate uses
        /// to locate the point kept fixed by a UIAnchor rotation; PlacementUIAnchorOffset is added
        /// after the orbit.
        /// </summary>
        [SerializeField, HideInInspector] private Vector3 _placementUIAnchorRatio = Vector3.zero;
        [SerializeField, HideInInspector] private Vector3 _placementUIAnchorOffset = Vector3.zero;

        [SerializeField, HideInInspector] private float _screenBorderRatioMinFollow = 0.35f;
        [SerializeField, HideInInspector] private float _screenBorderRatioMaxFollow = 0.425f;
        [SerializeField, HideInInspector] private float _cameraFollowSpeedMinDistance = 5f;
        [SerializeField, HideInInspector] private float _cameraFollowSpeedMaxDistance = 15f;

        #endregion

        #region Events

#pragma warning disable CS0109

        /// <summary>
        /// Subscribers are stored in _placementOKEvent and invoked from OnTryConstructResult with
        /// the furniture and its intention once construction succeeds.
        /// </summary>
        [HideInInspector]
        new public event Action<BuildingFurniture, PlacementIntention> PlacementOK
        {
            // Removing before adding keeps a handler from being registered twice: subscribing the
            // same delegate twice still yields one call per success.
            add { _placementOKEvent -= value; _placementOKEvent += value; }
            remove { _placementOKEvent -= value; }
        }

#pragma warning restore CS0109

        #endregion

        #region Input

        // ------------------------
        // When drag and drop start
        // ------------------------
        private Vector3 _currentWorldPosition = Vector3.zero;
        /// <summary>
        /// Chosen per start by GetPlacementIntention; it decides between destroying and restoring
        /// the furniture on cancel, and whether hooked furnitures get merge preventers.
        /// </summary>
        private PlacementIntention _placementIntention = PlacementIntention.Move;
        /// <summary>
        /// True while the current target accepts the furniture; FollowPosition forces it false, a
        /// hotspot snap forces it true, and it selects the blink color.
        /// </summary>
        private bool _canConstruct = true;
        /// <summary>
        /// TryMoveFurniture resets this to true every frame; StopDrag combines it with the
        /// bought-grid check to enable the Rotate button.
        /// </summary>
        private bool _canRotate = true;

        // -------------------
        // When drag and drop
        // -------------------
        private int _gripCellX = -1;
        /// <summary>
        /// Grid cell under the grip, together with _gripCellX; -1 means the furniture is on a
        /// hotspot or following freely, so the next grid check sees any cell as a change and snaps.
        /// </summary>
        private int _gripCellZ = -1;

        // -----------------
        // On cancel, valid
        // -----------------
        private int _newMainCellX = -1;
        /// <summary>
        /// Main cell of the last grid snap, together with _newMainCellX; TryConstruct and rotation
        /// read it, and StopSequence resets both to -1.
        /// </summary>
        private int _newMainCellZ = -1;

        // -------------------------------------
        // When drag and dropping / nearby zones
        // -------------------------------------

        private float _hotspotSnapThreshold = 1f;

        // -------------------
        // For print removing
        // -------------------
        private List<GameObject> _helperObjects = new List<GameObject>();


        /// <summary>
        /// Furniture being placed; set by InitBeforeStart and nulled by StopSequence, or by
        /// TryCancel after it destroys a new piece.
        /// </summary>
        private BuildingFurniture _selected;
        /// <summary>
        /// Building owning _currentHotspot, found by Snap(Transform) and passed to
        /// TryConstructFurniture for hotspot placement.
        /// </summary>
        private IBuilding _currentBuilding;
        /// <summary>
        /// Non-null only while snapped on a hotspot; grid snaps and FollowPosition clear it, which
        /// is how TryConstruct and TryRotateAndSnap tell the modes apart.
        /// </summary>
        private Transform _currentHotspot;
        /// <summary>
        /// Hotspot-to-button map; TryMoveFurniture tests its keys for snapping and StopSequence
        /// destroys each button's game object.
        /// </summary>
        private Dictionary<Transform, Button> _nearbyHotspotsAvailable = new Dictionary<Transform, Button>();
        /// <summary>
        /// Free hotspots of matching size found by StartSequence, each keyed to the building it
        /// belongs to.
        /// </summary>
        private Dictionary<Transform, IBuilding> _hotspotsAvailables = new Dictionary<Transform, IBuilding>();
        /// <summary>
        /// Gets this sequence as a motion preventer between StartDrag and StopDrag.
        /// </summary>
        private ClubCamera _freeRoamCamera;
        /// <summary>
        /// Guards StartDrag and StopDrag so each adds or removes the camera preventer only once.
        /// </summary>
        private bool _dragging = false;
        /// <summary>
        /// Set by FollowPosition and reset at the start of each TryMoveFurniture; it allows
        /// rotation in StopDrag and makes TryRotateAndSnap re-follow _currentWorldPosition.
        /// </summary>
        private bool _isFollowingFinger = false;
        private bool _lastInputWasStick = false;
        /// <summary>
        /// None while placing; UserCancel or Success marks a handled end, so StopSequence skips its
        /// own TryCancel.
        /// </summary>
        private PlacementEndType _placementEndAction;
        /// <summary>
        /// Orientation the furniture will be built with; FirstSnap starts it at Normal for new
        /// pieces or at the saved orientation for moves, and TryRotate cycles it.
        /// </summary>
        private BuildingOrientation _newOrientation = BuildingOrientation.Normal;
        /// <summary>
        /// Cached print child, found lazily by DisplayPrint and deactivated and forgotten by
        /// DestroyPrint.
        /// </summary>
        private Transform _buildingPrint;
        /// <summary>
        /// Empty object under the shop, placed above the furniture's bounds; its existence selects
        /// the UIAnchor rotation pivot.
        /// </summary>
        private GameObject _placementUIOrigin;
        private UIBuildingPlacement _placementUI;
        private FurnitureBlueprintExtension _furnitureBlueprintExtension;
        /// <summary>
        /// World position at the last successful snap, or at the start grip; free following begins
        /// only once the grip is more than one snap threshold away from it.
        /// </summary>
        private Vector3 _furnitureLastWorldPosition;
        /// <summary>
        /// Menu taken from the PerformanceShopMenuContainerModule; it is initialized with this
        /// sequence in InitBeforeStart, shown in StartSequence and hidden in StopSequence.
        /// </summary>
        private FurniturePlacementMenu _furniturePlacementMenu;
        private GCU3.UI.ICursor _cursor;



        #endregion

        #region Properties

        /// <summary>
        /// Distance added along the furniture's up axis after every grid or hotspot snap; the
        /// default is 0.1.
        /// </summary>
        public float LiftHeight { get => _liftHeight; set => _liftHeight = value; }

        [HideInInspector]
        public UIBuildingPlacement PlacementUI => _placementUI;

        public GameObject PlacementHelper { get => _placementHelperGrid; set => _placementHelperGrid = value; }
        public int PlacementHelperSize { get => _placementHelperSize; set => _placementHelperSize = Mathf.Max(1, value); }
        public float SearchSqrRadius { get => _searchSqrRadius; set => _searchSqrRadius = value; }

        public float BlinkingFrequency { get => _blinkingFrequency; set => _blinkingFrequency = value; }
        public float BlinkingColorMinRatio { get => _blinkingColorMinRatio; set => _blinkingColorMinRatio = value; }
        public float BlinkingOutlineRatio { get => _blinkingOutlineRatio; set => _blinkingOutlineRatio = value; }
        public Color ValidColor { get => _validColor; set => _validColor = value; }
        public Color InvalidColor { get => _invalidColor; set => _invalidColor = value; }

        public String BuildingPrintName { get => _buildingPrintName; set => _buildingPrintName = value; }

        public bool DisplayPlacementUI { get => _displayPlacementUI; set => _displayPlacementUI = value; }
        public Vector3 PlacementUIAnchorRatio { get => _placementUIAnchorRatio; set => _placementUIAnchorRatio = value; }
        public Vector3 PlacementUIAnchorOffset { get => _placementUIAnchorOffset; set => _placementUIAnchorOffset = value; }

        public float ScreenBorderRatioMinFollow { get => _screenBorderRatioMinFollow; set => _screenBorderRatioMinFollow = value; }
        public float ScreenBorderRatioMaxFollow { get => _screenBorderRatioMaxFollow; set => _screenBorderRatioMaxFollow = value; }
        public float CameraFollowSpeedMinDistance { get => _cameraFollowSpeedMinDistance; set => _cameraFollowSpeedMinDistance = value; }
        public float CameraFollowSpeedMaxDistance { get => _cameraFollowSpeedMaxDistance; set => _cameraFollowSpeedMaxDistance = value; }

        /// <summary>
        /// Exposes the furniture as IBuilding; null between StopSequence and the next
        /// InitBeforeStart.
        /// </summary>
        public IBuilding Selected => _selected;
        public int GripCellX => _gripCellX;
        public int GripCellZ => _gripCellZ;
        [HideInInspector]
        public PlacementEndType PlacementEndAction { get => _placementEndAction; private set => _placementEndAction = value; }
        [HideInInspector]
        public PlacementIntention PlacementIntention => _placementIntention;
        public bool CanConstruct => _canConstruct;

        #endregion

        #region Events



        private Action<BuildingFurniture, PlacementIntention> _placementOKEvent = null;

        #endregion

        #region Deinitialization

        /// <summary>
        /// Drops every reference and clears the hotspot maps and helper list before the base
        /// teardown runs.
        /// </summary>
        protected override void OnDestroy()
        {
            _placementHelperGrid = null;

            _selected = null;
            _currentBuilding = null;
            _currentHotspot = null;

            _freeRoamCamera = null;

            _helperObjects?.Clear();
            _helperObjects = null;

            _buildingPrint = null;

            _placementUIOrigin = null;
            _placementUI = null;

            _furnitureBlueprintExtension = null;

            _placementOKEvent = null;

            _nearbyHotspotsAvailable?.Clear();
            _nearbyHotspotsAvailable = null;
            _hotspotsAvailables?.Clear();
            _hotspotsAvailables = null;

            base.OnDestroy();
        }

        #endregion

        #region Start / Stop

        /// <summary>
        /// Must run before StartSequence: it stores the furniture and camera, then looks up the
        /// menu container module in the current game mode. If the module is not found it logs and
        /// returns, leaving _furniturePlacementMenu as it was.
        /// </summary>
        public void InitBeforeStart(BuildingFurniture selected)
        {
            _selected = selected;
            _freeRoamCamera = Shop.CameraFreeRoam;

            PerformanceShopMenuContainerModule container;
            if
            (
                !GameModeManager.Instance.CurrentGameMode.TryGetFirstModuleOfType<PerformanceShopMenuContainerModule>
                    (
                        out container
                    )
            )
            {
                IDrasarioLogger.LogError<GameTags.Module>(GetType().Name, "Couldn't retrieve PerformanceShopMenuContainerModule");
                return;
            }
            _furniturePlacementMenu = container.PrefabInstance.FurniturePlacementMenu;
            _furniturePlacementMenu.Initialize(this);
        }

        /// <summary>
        /// Tears down the current placement, cancelling it if no end was recorded, and starts over
        /// with another furniture on the same sequence object.
        /// </summary>
        public void Restart(BuildingFurniture selected)
        {
            StopSequence();
            InitBeforeStart(selected);
            StartSequence();
        }

        public override void StartSequence()
        {
            base.StartSequence();

            // The cursor comes from the shop's selection module; StartSequence fades it out, and
            // StopSequence moves it onto the furniture and fades it in.
            if (Shop.TryGetFirstModuleOfType<CursorSelectionModule<IBuilding>>(out var selectionModule))
            {
                _cursor = selectionModule.Cursor;                
            }

            _furniturePlacementMenu.Show();
            // From here on, any tap validates through OnTap until StopSequence unsubscribes.
            TouchDeviceInputManager.Instance.TapEvent += OnTap;

            _placementIntention = GetPlacementIntention(_selected);

            // These returns happen after the menu is shown and OnTap is attached; StopSequence
            // undoes both.
            if (_selected == null || (_placementIntention == PlacementIntention.Move && !_selected.CanBeMoved()))
            {
                Debug.LogWarning("Cannot start a FurniturePlacementSequence with no furniture selected, or with a furniture that cannot be moved.");
                return;
            }
 
            // Reset here so a Success or UserCancel from an earlier run, such as before a Restart,
            // does not carry into this placement.
            PlacementEndAction = PlacementEndType.None;
            // Init merge IDs of the other furnitures
            if (_placementIntention == PlacementIntention.Move)
            {
                List<BuildingFurniture> furnitures = Shop.GetCurrentFurnitures();
                foreach (BuildingFurniture furniture in furnitures)
                {
                    // Furnitures hooked on the moved one get this sequence as a merge preventer
                    // for the whole move; StopSequence removes it using the same test.
                    if (furniture != _selected && furniture.BuildingHookedOn == _selected)
                    {
                        furniture.AddMergePreventer(this);
                    }
                }
                // PlayerMobileSound: pickup furniture
                UISoundManagerFMOD.Instance.PlayUIAction(Core.Audio.UISoundAction.BuildingPickup);
            }

            _isFollowingFinger = false;
            // The piece itself also gets a preventer. It is removed on success and on a move
            // cancel, but not for a new piece that TryCancel destroys.
            _selected.AddMergePreventer(this);

            Vector3 gripPosition;
            // Center position for joystick or keyboard, touch position otherwise
            if (((IInputManager)InputManager.Instance).HasMainDevice)
            {
                // With a main device the grip is the screen center projected onto the grid;
                // otherwise it is the first touch.
                gripPosition = Shop.Grid.ScreenPointToWorldPositionOnGrid(new Vector2(Screen.width * 0.5f, Screen.height * 0.5f));                  
            }
            else
            {
                gripPosition = Shop.Grid.ScreenPointToWorldPositionOnGrid(TouchDeviceInputManager.GetTouchPosition(0));
            }
            // Seeds the follow threshold, so the first frames of TryMoveFurniture measure movement
            // from the grip.
            _furnitureLastWorldPosition = gripPosition;
            // The blueprint is looked up by the furniture's profile id. A failed lookup returns
            // without stopping, unlike a blueprint without a furniture extension below, which
            // stops the sequence.
            if (!DatabaseManager.Instance.GetCatalog<BuildingCatalog>().TryGetBlueprintOfId((_selected.ProfileBlueprint.UniqueId), out BuildingBlueprint blueprint))
            {
                IDrasarioLogger.LogError<GCU3Tags.PerformanceShop>(GetType().Name, $"Couldn't retrieve Blueprint of id {_selected.ProfileBlueprint.UniqueId}");
                return;
            }
            if ((blueprint as BuildingBlueprintRanked).FurnitureExtension == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.PerformanceShop.Sequence>(GetType().Name, $"Couldn't retrieve FurnitureBlueprintExtension in bleuprint of id {(blueprint as BuildingBlueprintRanked).UniqueId}");
                StopSequence();
                return;
            }

            // Kept for the whole placement; its CanBeAssignedOnGrid and CanBeAssignedOnHotspot
            // flags steer FirstSnap and TryMoveFurniture.
            _furnitureBlueprintExtension = (blueprint as BuildingBlueprintRanked).FurnitureExtension;

            // Collect nearby hotspots
            if (_furnitureBlueprintExtension.CanBeAssignedOnHotspot)
            {
                _hotspotsAvailables.Clear();
                List<BuildingFurniture> allFurnitures = Shop.GetCurrentFurnitures();
                bool found = false;
                foreach (IBuilding building in Shop.CurrentBuildings)
                {
                    foreach (Transform hotspot in building.BuildingHotspots)
                    {
                        // A hotspot qualifies only when its name contains the text of
                        // FurnitureSize.ToString(), so the size a hotspot accepts is read from its
                        // name.
                        if (hotspot != null && hotspot.name.IndexOf(_furnitureBlueprintExtension.FurnitureSize.ToString()) != -1)
                        {                // Test if there is already furniture assigned on it
                            foreach (BuildingFurniture furnitureAssigned in allFurnitures)
                            {
                                // A hotspot counts as taken when another furniture is parented to
                                // it; the selected piece never blocks, so a moved piece's own
                                // hotspot stays available.
                                if (furnitureAssigned.transform.parent == hotspot && furnitureAssigned != _selected)
                                {
                                    found = true;
                                    // A transform has one parent, so a matched furniture is
                                    // dropped from the list to shorten later scans; the break
                                    // right after keeps the foreach from continuing over the
                                    // modified list.
                                    allFurnitures.Remove(furnitureAssigned);
                                    break;
                                }
                            }
                            if (!found)
                            {
                                _hotspotsAvailables.Add(hotspot, building);
                            }
                            // Reset for each hotspot, so one taken hotspot does not mark the next
                            // as taken.
                            found = false;
                        }
                    }
                }
            }

            // Display the grid (or not) and the helpers
            if (_furnitureBlueprintExtension.CanBeAssignedOnGrid)
            {
                // Grid-capable furniture shows the helper grid and its print before the first
                // snap.
                DisplayHelperGrid();
            }


            if (DisplayPlacementUI)
            {
                // Parented with worldPositionStays false, so it starts at the shop's origin; Snap
                // and FollowPosition later place it above the furniture.
                _placementUIOrigin = new GameObject("PlacementUIAnchor");
                _placementUIOrigin.transform.SetParent(Shop.transform, false);
            }

            // Start snap
            FirstSnap(gripPosition);

            // FirstSnap runs first; StartDrag then stores the grip cell, overwriting the -1 that a
            // hotspot snap leaves.
            StartDrag(gripPosition);

            (_cursor as GearClubCommon.UI.CursorNavigator).FadeOut();
        }

        /// <summary>
        /// Order matters: the cursor is moved onto the furniture before _selected is cleared,
        /// dragging stops before helpers and UI are destroyed, and TryCancel runs before hooked
        /// preventers are removed and references reset.
        /// </summary>
        public override void StopSequence()
        {
            _furniturePlacementMenu.Hide();
            TouchDeviceInputManager.Instance.TapEvent -= OnTap;
            SetCursorPositionToBuilding();


            if (_dragging)
            {
                StopDrag();
            }
            DestroyHelpers();

            if (_placementUI != null)
            {
                _placementUI.PlacementButtonClicked -= OnPlacementAction;
                UnityEngine.Object.Destroy(_placementUI.gameObject);
            }

            if (_placementUIOrigin != null)
            {
                UnityEngine.Object.Destroy(_placementUIOrigin.gameObject);
            }
            if (_nearbyHotspotsAvailable.Count != 0)
            {
                foreach (Button hotspotZone in _nearbyHotspotsAvailable.Values)
                {
                    UnityEngine.Object.Destroy(hotspotZone.gameObject);
                }
                _nearbyHotspotsAvailable.Clear();
            }

            // None means neither OnTryConstructResult nor a user cancel ended the placement, as in
            // a Restart, so the furniture is reverted: new pieces are destroyed and moved ones
            // rebuilt where they were.
            if (PlacementEndAction == PlacementEndType.None)
            {
                TryCancel();
            }

            // After a new piece is cancelled, _selected is already null, and only Move added
            // preventers to hooked furnitures, so this loop runs only for moves.
            if (_selected != null && _placementIntention == PlacementIntention.Move)
            {
                foreach (BuildingFurniture furniture in Shop.GetCurrentFurnitures())
                {
                    if (furniture != _selected && furniture.BuildingHookedOn == _selected)
                    {
                        furniture.RemoveMergePreventer(this);
                    }
                }
            }

            // Re-initialize
            _selected = null;
            _currentHotspot = null;
            _currentBuilding = null;
            _freeRoamCamera = null;

            _furnitureBlueprintExtension = null;

            // -1 marks that there is no grid target for the next placement.
            _newMainCellX = -1;
            _newMainCellZ = -1;

            _canConstruct = true;
            _canRotate = true;
            _newOrientation = BuildingOrientation.Normal;

            if (_nearbyHotspotsAvailable.Count != 0)
            {
                foreach (Button hotspotZone in _nearbyHotspotsAvailable.Values)
                {
                    UnityEngine.Object.Destroy(hotspotZone.gameObject);
                }
                _nearbyHotspotsAvailable.Clear();
            }
            _hotspotsAvailables.Clear();

            (_cursor as GearClubCommon.UI.CursorNavigator).FadeIn(true);

            _cursor = null;

            base.StopSequence();
        }

        /// <summary>
        /// Pausing only ends the drag, which releases the camera and re-evaluates the Rotate
        /// button; the snap state is kept.
        /// </summary>
        public override void PauseSequence()
        {
            StopDrag();
        }

        public override void UpdateSequence()
        {
            Vector2 touchPosition = Vector2.zero;        

            // With a main device the navigation cursor drives placement; otherwise the mouse
            // position is read.
            if (((IInputManager)InputManager.Instance).HasMainDevice)
            {
                touchPosition = _cursor.GetCursorScreenPosition();   
            }
            else
            {
                touchPosition = UnityEngine.Input.mousePosition;
            }

            Vector3 gripPosition = Vector3.zero;     

            gripPosition = Shop.Grid.ScreenPointToWorldPositionOnGrid(touchPosition);            

            // A position that maps to no cell skips the whole frame, leaving the furniture where
            // it was.
            if (!Shop.Grid.GetCoordinatesOnGrid(gripPosition, out int gripCellX, out int gripCellZ, 1))
            {
                IDrasarioLogger.LogError<GCU3Tags.PerformanceShop.Sequence>(GetType().Name, $"No grid pos was found for position on Grid {gripPosition}");
                return;
            }
            TryCameraFollow(touchPosition);
            // TryMoveFurniture receives the world point rather than the cell, and computes the
            // cell itself.
            TryMoveFurniture(gripPosition);
        }

        /// <summary>
        /// Maps the phase to an intention: Preview gives Construction, Disassembled gives
        /// Deployment, and any other phase gives Move. Null also maps to Move, so StartSequence's
        /// null check still catches it.
        /// </summary>
        private PlacementIntention GetPlacementIntention(BuildingFurniture furniture)
        {
            if (furniture == null)
            {
                return PlacementIntention.Move;
            }

            switch (furniture.ProfilePhase)
            {
                case BuildingPhase.Preview:
                    return PlacementIntention.Construction;
                case BuildingPhase.Disassembled:
                    return PlacementIntention.Deployment;
                default:
                    return PlacementIntention.Move;
            }
        }

        #endregion

        #region Placement operations

        /// <summary>
        /// Records the grip cell and blocks camera motion while dragging; the Rotate button stays
        /// disabled until StopDrag.
        /// </summary>
        private void StartDrag(Vector3 gripPosition)
        {
            if (!_dragging)
            {
                Shop.Grid.GetCoordinatesOnGrid(gripPosition, out _gripCellX, out _gripCellZ,1);
                _dragging = true;

                if (_freeRoamCamera != null)
                {
                    _freeRoamCamera.AddMotionPreventer(this);
                }

                if (_placementUI != null)
                {
                    _placementUI.SetButtonEnabled(PlacementAction.Rotate, false);
                }            
            }
        }

        private void StopDrag()
        {
            if (_dragging)
            {
                _dragging = false;

                if (_freeRoamCamera != null)
                {
                    _freeRoamCamera.RemoveMotionPreventer(this);
                }               

                if (_placementUI != null)
                {
                    // Rotation is re-enabled only if the furniture stands on a bought grid
                    // position or is following freely, and the last move left _canRotate true.
                    bool enableRotButton = Shop.Grid.IsWorldPositionOnBoughtGrid(_selected.transform.position) || _isFollowingFinger;
                    enableRotButton &= _canRotate;
                    _placementUI.SetButtonEnabled(PlacementAction.Rotate, enableRotButton);
                }

            }
        }

        /// <summary>
        /// Places the furniture for the first frame. New pieces (IsErection) start in Normal
        /// orientation, centered on the grip cell if they can go on the grid, otherwise following
        /// the grip. Moved pieces keep their orientation, are lifted, and snap back to their own
        /// hotspot or main cell.
        /// </summary>
        private void FirstSnap(Vector3 positionOnGrid)
        {
            if (_placementIntention.IsErection())
            {
                _newOrientation = BuildingOrientation.Normal;

                if (_furnitureBlueprintExtension.CanBeAssignedOnGrid)
                {
                    Shop.Grid.GetCoordinatesOnGrid(positionOnGrid, out _gripCellX, out _gripCellZ,1);
                    // Centers the footprint on the grip using integer division: SizeX 3 and grip
                    // cell 10 give main cell 10 - 1 = 9, and SizeX 4 gives 8.
                    int mainCellX = _gripCellX - _selected.ProfileBlueprint.SizeX / 2;
                    int mainCellZ = _gripCellZ - _selected.ProfileBlueprint.SizeZ / 2;

                    Snap(mainCellX, mainCellZ, true);
                }
                else if(_furnitureBlueprintExtension.CanBeAssignedOnHotspot)
                {
                    FollowPosition(positionOnGrid);               
                }
                else
                {
                    Debug.LogWarning("This furniture can't be placed on grid nor on a hotspot. You should fix that in the BuildingCatalog.");
                }
            }
            else
            {             
                _newOrientation = _selected.ProfileOrientation;
                // Lift is given the shop transform before the piece snaps back to its saved
                // position.
                _selected.Lift(Shop.transform);
                if (_selected.ProfileHookedOnHotspot)
                {
                    Snap(_selected.Hotspot, true);
                }
                else
                {
                    Snap(_selected.ProfileMainCell.x, _selected.ProfileMainCell.z, true);
                }
            }
        }

        /// <summary>
        /// Grid snap: stores the main cell, shows the print, leaves hotspot mode, moves the
        /// furniture and raises it by LiftHeight. Blinking is refreshed only when buildability
        /// flips or on request, so dragging across cells of equal validity does not restart it on
        /// each cell.
        /// </summary>
        private void Snap(int mainCellX, int mainCellZ, bool forceRefreshBlinking = false)
        {
            if (_selected != null)
            {
                _newMainCellX = mainCellX;
                _newMainCellZ = mainCellZ;

                DisplayPrint();

                _currentHotspot = null;
                _selected.MoveToGridCoords(_newMainCellX, _newMainCellZ, _newOrientation);

                // Translate works in local space by default, so the lift follows the furniture's
                // own up axis.
                _selected.gameObject.transform.Translate(Vector3.up * LiftHeight);

                bool canConstruct = _selected.CanConstructOnGridCoords(_newMainCellX, _newMainCellZ, _newOrientation);
                bool constructibilityChanged = _canConstruct != canConstruct;
                if (constructibilityChanged || forceRefreshBlinking)
                {
                    _canConstruct = canConstruct;
                    RefreshBlinking(forceRefreshBlinking);
                }
            }
        }

        /// <summary>
        /// Hotspot snap: hotspot placement always counts as valid. Grip cells go to -1 and the
        /// print is hidden, then the piece is positioned on the hotspot with the current
        /// orientation, lifted, and Validate is enabled.
        /// </summary>
        private void Snap(Transform hotSpot, bool forceRefreshBlinking = false)
        {
            if (Shop == null || hotSpot == null || _selected == null)
            {
                return;
            }

            _currentHotspot = hotSpot;
            _gripCellX = -1;
            _gripCellZ = -1;

            DestroyPrint();

            // Finds the owning building for TryConstruct; the break exits only the inner loop, so
            // the scan over buildings continues.
            foreach (IBuilding building in Shop.CurrentBuildings)
            {
                foreach (Transform hotspotChild in building.BuildingHotspots)
                {
                    if (hotspotChild == hotSpot)
                    {
                        _currentBuilding = building;
                        break;
                    }
                }
            }

            _canConstruct = true;
            RefreshBlinking(forceRefreshBlinking);


            _selected.SetPositionAccordingToOrientation(_currentHotspot.position, _newOrientation);

            _selected.gameObject.transform.Translate(Vector3.up * LiftHeight);

            if (_placementUI != null)
            {
                _placementUI.SetButtonEnabled(PlacementAction.Validate, true);
            }
            if (_placementUIOrigin != null)
            {
                // The anchor sits one bounds-height above the bounds center: a center at y 1 with
                // height 2 gives y 3.
                _placementUIOrigin.transform.position = _selected.CurrentBounds.center + Vector3.up * _selected.CurrentBounds.size.y;
            }
        }

        /// <summary>
        /// Picks a target each frame, in priority order hotspot, then grid, then free follow. A
        /// different hotspot within _hotspotSnapThreshold wins, and staying in range of the current
        /// hotspot keeps it. Otherwise a buildable cell snaps when it differs from the grip cell,
        /// or holds when it equals it. With neither, the furniture follows only once the grip is
        /// beyond the threshold.
        /// </summary>
        private void TryMoveFurniture(Vector3 worldPosition)
        {
            bool snapOnHotspot = false;
            bool snapOnGrid = false;
            // Reset every frame; FollowPosition sets following back to true when it runs.
            _canRotate = true;
            _isFollowingFinger = false;

            if (_furnitureBlueprintExtension.CanBeAssignedOnHotspot)
            {
                foreach (Transform hotspot in _nearbyHotspotsAvailable.Keys)
                {
                    // Skipping the current hotspot avoids re-snapping and refreshing blinking
                    // every frame while the grip rests on it.
                    if (_currentHotspot != hotspot && (hotspot.position - worldPosition).sqrMagnitude < _hotspotSnapThreshold * _hotspotSnapThreshold)
                    {
                        Snap(hotspot);
                        snapOnHotspot = true;
                        break;
                    }
                }
                if (!snapOnHotspot && _currentHotspot != null)
                {
                    // Second hotspot check in case we want to switch only between nearby ones when pressing buttons
                    if ((_currentHotspot.position - worldPosition).sqrMagnitude < _hotspotSnapThreshold * _hotspotSnapThreshold)
                    {
                        snapOnHotspot = true;
                    }
                }
            }

            // Second chance to snap on grid if we couldn't snap on hotspot
            if (_furnitureBlueprintExtension.CanBeAssignedOnGrid && !snapOnHotspot)
            {
                Shop.Grid.GetCoordinatesOnGrid(worldPosition, out int gripCellX, out int gripCellZ, 1);

                // Buildability is tested for the grip cell, with the current orientation and the
                // selected furniture passed in.
                bool locationBuildable = Shop.Grid.IsLocationBuildable(gripCellX, gripCellZ, _newOrientation, _selected);
                if ((gripCellX != _gripCellX || gripCellZ != _gripCellZ) && locationBuildable)
                {
                    _gripCellX = gripCellX;
                    _gripCellZ = gripCellZ;

                    // Here the grip cell itself is passed as the main cell, unlike FirstSnap,
                    // which offsets it by half the size.
                    Snap(_gripCellX, _gripCellZ);

                    snapOnGrid = true;
                }
                // If not snapped because we haven't switched between nearby hotspots when pressing buttons
                if (gripCellX == _gripCellX && gripCellZ == _gripCellZ && locationBuildable)
                {
                    snapOnGrid = true;
                }
            }

            // If not queued to be set on grid nor on hotspot : follow the grip
            if (!snapOnGrid && !snapOnHotspot)
            {
                // Example: with the last snap at (0,0,0), a grip at (0.8,0,0.5) gives 0.89, not
                // above 1, so the piece stays; a grip at (1.2,0,0) gives 1.44 and it follows. The
                // reference is not updated while following.
                float squaredDistance = (worldPosition - _furnitureLastWorldPosition).sqrMagnitude;
                if (squaredDistance > _hotspotSnapThreshold * _hotspotSnapThreshold)
                {
                    FollowPosition(worldPosition);
                    return;
                }
            }
            else
            {
                // Every frame spent on a hotspot or cell moves the follow reference to the grip.
                _furnitureLastWorldPosition = worldPosition;
            }
        }

        /// <summary>
        /// Free movement: no hotspot, no grip cell and no print. The placement is marked
        /// unbuildable, blinking takes the invalid color without restarting, and the point is kept
        /// for rotation. The piece moves only if the point is on the grid, and Validate is then
        /// disabled because _canConstruct is false.
        /// </summary>
        private void FollowPosition(Vector3 position)
        {
            _currentHotspot = null;
            _currentWorldPosition = position;
            _gripCellX = -1;
            _gripCellZ = -1;

            DestroyPrint();

            _canConstruct = false;
            _canRotate = true;
            _isFollowingFinger = true;
            RefreshBlinking(false);



            if (Shop != null && Shop.Grid != null && Shop.Grid.IsWorldPositionOnGrid(position) && _selected != null)
            {
                _selected.SetPositionAccordingToOrientation(position, _newOrientation);

                if (_placementUIOrigin != null)
                {
                    _placementUIOrigin.transform.position = _selected.CurrentBounds.center + Vector3.up * _selected.CurrentBounds.size.y;
                }

                if (_placementUI != null)
                {
                    _placementUI.SetButtonEnabled(PlacementAction.Validate, _canConstruct);
                }
            }
        }

        private void TryCameraFollow(Vector2 touchPosition)
        {
        }

        /// <summary>
        /// Projects the furniture center through the free-roam camera and moves the cursor sight
        /// there; it needs _selected and _cursor, so StopSequence calls it before clearing them.
        /// </summary>
        private void SetCursorPositionToBuilding()
        {
            if (_selected == null || Shop == null) return;
            if (_cursor == null) return;
            var screenPosition = Shop.CameraFreeRoam.Camera.WorldToScreenPoint(_selected.Center);
            var cursorNav = _cursor as GearClubCommon.UI.CursorNavigator;
            cursorNav.ForceSightPosition(cursorNav.GetCursorPositionFromScreenPoint(screenPosition));
        }

        /// <summary>
        /// Visits cells from XMin and ZMin in steps of PlacementHelperSize, reading
        /// ProfilePurchased without keeping it: with XMin 0, XMax 20 and step 10, x takes 0 and 10.
        /// The print is shown whether or not PlacementHelper is set.
        /// </summary>
        private void DisplayHelperGrid()
        {
            if (PlacementHelper != null)
            {
                Grid grid = Shop.Grid;

                for (int i = grid.XMin; i < grid.XMax; i += PlacementHelperSize)
                {
                    for (int j = grid.ZMin; j < grid.ZMax; j += PlacementHelperSize)
                    {
                        _ = grid.Cell(i, j).ProfilePurchased;
                    }
                }
            }

            // Display print
            DisplayPrint();
        }

        /// <summary>
        /// Hides the print, destroys each helper object at once with DestroyImmediate, then empties
        /// the list.
        /// </summary>
        private void DestroyHelpers()
        {
            DestroyPrint();

            _helperObjects.ForEach((helper) =>
            {
                UnityEngine.Object.DestroyImmediate(helper);
            });
            _helperObjects.Clear();
        }

        /// <summary>
        /// The recursive search runs only while no print is cached, so repeated grid snaps reuse
        /// it; if no child matches, the search repeats on every call.
        /// </summary>
        private void DisplayPrint()
        {
            if (_buildingPrint == null)
            {
                _buildingPrint = _selected.transform.FindChildRecursively(BuildingPrintName);
                if (_buildingPrint != null)
                {
                    _buildingPrint.gameObject.SetActive(true);
                }
            }
        }

        /// <summary>
        /// Deactivates the print rather than destroying it, so a later DisplayPrint finds and
        /// re-shows the same child.
        /// </summary>
        private void DestroyPrint()
        {
            if (_buildingPrint != null)
            {
                _buildingPrint.gameObject.SetActive(false);
                _buildingPrint = null;
            }
        }

        /// <summary>
        /// The color follows _canConstruct at the time of the call, so callers update that flag
        /// first.
        /// </summary>
        private void RefreshBlinking(bool startBlinking)
        {
            if (_selected != null)
            {
                _selected.RefreshBlinking(_canConstruct ? ValidColor : InvalidColor, BlinkingFrequency, BlinkingColorMinRatio, BlinkingOutlineRatio, startBlinking);
            }
        }

        private void CancelBlinking()
        {
            if (_selected != null)
            {
                _selected.CancelBlinking();
            }
        }

        #endregion

        #region Actions

        /// <summary>
        /// On a hotspot, the hotspot's name and building are sent. Otherwise the last grid main
        /// cell is re-checked and sent as a cell; while following freely, _newMainCellX/Z still
        /// hold the last grid snap, or -1. The outcome arrives through OnTryConstructResult.
        /// </summary>
        private void TryConstruct()
        {
            if (_currentHotspot != null && _currentBuilding != null)
            {
                _selected.TryConstructFurniture(true, _newOrientation, _currentBuilding, _currentHotspot.name, null, OnTryConstructResult);
            }
            else
            {
                if (_selected.CanConstructOnGridCoords(_newMainCellX, _newMainCellZ, _newOrientation))
                {
                    _selected.TryConstructFurniture(false, _newOrientation, null, "", Shop.Grid.Cell(_newMainCellX, _newMainCellZ), OnTryConstructResult);
                }
                else
                {
                    // PlayerMobileSound: Cannot place
                    UISoundManagerFMOD.Instance.PlayUIAction(Core.Audio.UISoundAction.UIError);
                }
            }
        }

        /// <summary>
        /// Returns false only when nothing is selected. New pieces are destroyed. Moved pieces are
        /// rebuilt at their saved hotspot or main cell with their saved orientation and no result
        /// callback, then stop blinking and drop this sequence's merge preventer.
        /// </summary>
        private bool TryCancel()
        {
            if (_selected == null)
            {
                return false;
            }

            if (_placementIntention.IsErection())
            {
                CancelBlinking();
                _selected.DestroyBuilding(false);
                _selected = null;
            }
            else
            {
                if (_selected.ProfileHookedOnHotspot)
                {
                    // The text before the first '/' of ProfileHotspotID is parsed as the UniqueId
                    // of the owning building.
                    string[] split = _selected.ProfileHotspotID.Split('/');

                    _selected.TryConstructFurniture(true, _selected.ProfileOrientation, Shop.FindBuildingByUID(UniqueId.Parse(split[0])), _selected.Hotspot.name, null);
                    _newOrientation = _selected.ProfileOrientation;
                    // The orientation is restored before Snap, so the hotspot pose matches the
                    // rebuilt furniture.
                    Snap(_selected.Hotspot);
                }
                else
                {
                    _selected.TryConstructFurniture(false, _selected.ProfileOrientation, null, "", _selected.ProfileMainCell);
                }

                CancelBlinking();
                _selected.RemoveMergePreventer(this);
            }

            return true;
        }

        /// <summary>
        /// Rotate the furniture and snap it again at its current location
        /// </summary>
        /// <param name="rotationWay">Clockwise or counter clockwise</param>
        private void TryRotateAndSnap(RotationWay rotationWay)
        {
            if (!TryRotate(rotationWay))
            {
                return;
            }

            // Re-applies the mode the furniture was already in, so the new orientation shows at
            // the same hotspot, free point or main cell.
            if (_currentHotspot != null)
            {
                Snap(_currentHotspot);
            }
            else if (_isFollowingFinger)
            {
                FollowPosition(_currentWorldPosition);
            }
            else
            {
                Snap(_newMainCellX, _newMainCellZ);
            }
        }


        /// <summary>
        /// Cycle the orientation and adjust the main cell around the rotation pivot
        /// </summary>
        /// <param name="rotationWay"></param>
        private bool TryRotate(RotationWay rotationWay)
        {
            BuildingOrientation lastOrientation = _newOrientation;
            _newOrientation = IBuilding.CycleOrientation(_newOrientation, rotationWay);
            // -90 degrees for clockwise and +90 for counterclockwise around the up axis; only the
            // UIAnchor pivot uses the angle.
            float angle = -90f;
            if (rotationWay == RotationWay.CounterClockWise)
            {
                angle = 90f;
            }


            // Compute new cell indexes according to rotation way
            RotationPivot pivot = GetRotationPivot();

            switch (pivot)
            {
                case RotationPivot.BuildingCenter:
                    // With the building-center pivot, the furniture adjusts the main cell itself
                    // from the old and new orientations.
                    _selected.AdjustGridPositionWithRotation(lastOrientation, _newOrientation, ref _newMainCellX, ref _newMainCellZ);
                    break;
                case RotationPivot.UIAnchor:
                    // Predicts where the anchor point lands after rotation. The ratio is turned by
                    // the angle, scaled by the bounds extents and added to the bounds center; that
                    // point is orbited by -angle around the main cell's center, then the offset is
                    // added. With the default zero ratio it is just the bounds center, orbited.
                    Vector3 uiPivotShifted = (_selected.CurrentBounds.center + (PlacementUIAnchorRatio.Rotate(Vector3.up, angle)).Multiply(_selected.CurrentBounds.extents)).OrbitAround(Shop.Grid.GetCellCenterPosition(_newMainCellX, _newMainCellZ), Vector3.up, -angle) + PlacementUIAnchorOffset;
                    // The main cell shifts by the opposite of the anchor's predicted shift, so the
                    // anchor stays where _placementUIOrigin is now; the result is written straight
                    // into _newMainCellX/Z.
                    Shop.Grid.GetCoordinatesOnGrid(Shop.Grid.GetCellCenterPosition(_newMainCellX, _newMainCellZ) - (uiPivotShifted - _placementUIOrigin.transform.position), out _newMainCellX, out _newMainCellZ,1);
                    break;
            }

            // Always true, so TryRotateAndSnap always re-snaps.
            return true;
        }

        /// <summary>
        /// The anchor exists only when DisplayPlacementUI was true at StartSequence, and
        /// StopSequence destroys it.
        /// </summary>
        private RotationPivot GetRotationPivot()
        {
            // if there is a UI placement anchor, rotate around it
            if (_placementUIOrigin != null)
            {
                return RotationPivot.UIAnchor;
            }
            // else rotate around the grid snapped position
            return RotationPivot.BuildingCenter;
        }
        #endregion

        #region Event management

        /// <summary>
        /// Entry point for menu actions and for taps; Rotate and RotateClockWise both turn
        /// clockwise.
        /// </summary>
        public void OnPlacementAction(PlacementAction action)
        {
            switch (action)
            {
                case PlacementAction.Validate: TryConstruct(); break;
                case PlacementAction.Cancel:
                    {
                        // A moved piece going back plays the same drop and construct sounds as a
                        // success, while a cancelled new piece plays the cancel sound. UserCancel
                        // keeps StopSequence from cancelling a second time; the sequence is not
                        // popped here.
                        if (TryCancel())
                        {
                            // PlayerMobileSound: Placement canceled
                            if (_placementIntention == PlacementIntention.Move)
                            {
                                // Put back the item
                                UISoundManagerFMOD.Instance.PlayUIAction(Core.Audio.UISoundAction.BuildingDrop);
                                UISoundManagerFMOD.Instance.PlayUIAction(Core.Audio.UISoundAction.BuildingConstruct);
                            }
                            else
                            {
                                UISoundManagerFMOD.Instance.PlayUIAction(Core.Audio.UISoundAction.BuildingCancel);
                            }

                            PlacementEndAction = PlacementEndType.UserCancel;
                        }
                        break;
                    }
                case PlacementAction.Rotate:
                case PlacementAction.RotateClockWise:
                    TryRotateAndSnap(RotationWay.ClockWise);
                    break;
                case PlacementAction.RotateCounterClockWise:
                    TryRotateAndSnap(RotationWay.CounterClockWise);
                    break;
                default: Debug.LogError("Should not be here!"); break;
            }
        }

        /// <summary>
        /// Success runs in order: sounds, PlacementOK with the still-set furniture, blinking and
        /// merge preventer cleared, Success recorded, sequence popped, then both shop save modules
        /// saved. Failure only plays the error sound and leaves the placement running.
        /// </summary>
        private void OnTryConstructResult(bool success)
        {
            if (success)
            {
                // PlayerMobileSound: Placement confirmed
                UISoundManagerFMOD.Instance.PlayUIAction(Core.Audio.UISoundAction.BuildingDrop);
                UISoundManagerFMOD.Instance.PlayUIAction(Core.Audio.UISoundAction.BuildingConstruct);

                _placementOKEvent?.Invoke(_selected, _placementIntention);
                CancelBlinking();
                _selected.RemoveMergePreventer(this);
                // StopSequence runs TryCancel only while this is None, so setting it before the
                // pop keeps the built furniture in place if the pop stops the sequence.
                PlacementEndAction = PlacementEndType.Success;
                base.SelfPopSequence();

                GCU3SaveStrategy.Instance.GetModule<GCU3EditablePerformanceShopSaveModule>().TrySave();
                GCU3SaveStrategy.Instance.GetModule<GCU3StaticPerformanceShopSaveModule>().TrySave();
            }
            else
            {
                // PlayerMobileSound: Cannot place
                UISoundManagerFMOD.Instance.PlayUIAction(Core.Audio.UISoundAction.UIError);
            }
        }

        /// <summary>
        /// Any tap, wherever it lands, validates and then ends the drag; a failed construction
        /// leaves the sequence running with the drag ended.
        /// </summary>
        private void OnTap(Vector2 position)
        {
            OnPlacementAction(PlacementAction.Validate);
            StopDrag();
        }

        #endregion
    }
}

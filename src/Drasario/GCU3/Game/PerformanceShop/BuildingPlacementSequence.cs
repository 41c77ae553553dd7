/*
 * Drives the interactive placement of one selected shop building on the grid, whether it is being
 * moved, built from a preview or deployed from a disassembled state. InitBeforeStart binds the
 * building and the placement menu, and StartSequence then lifts or pre-positions the building.
 * Each UpdateSequence projects the cursor, or the mouse when there is no main device, onto the
 * grid and snaps the building there, clamping its footprint inside the grid and updating the valid
 * or invalid blink color. Menu actions and taps go through OnPlacementAction, which validates,
 * cancels, stores or rotates; a successful construction raises PlacementOK and saves. StopSequence
 * tears down the helpers, cancels the placement if nothing ended it, and resets the shared grip,
 * orientation and selection state.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core.Audio;
using Drasario.Core.Audio.FMOD;
using Drasario.Core.FileSystem;
using Drasario.Core.Game;
using Drasario.Core.Inputs;
using Drasario.Core.UI;
using Drasario.Game;
using Drasario.Game.Save;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game;
using Drasario.GCU3.Game.PerformanceShop;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.GameModes.PerformanceShop;
using Drasario.GCU3.Save;
using Drasario.GCU3.UI;
using Drasario.UI;
using UnityEngine;
using UnityEngine.UI;
using Vector3Extensions = Drasario.Common.Vector3Extensions;

namespace Drasario.GCU3.Game.PerformanceShop
{
    /// <summary>
    /// An empty menu path keeps this component out of Unity's Add Component menu.
    /// </summary>
    [AddComponentMenu("")]
    public class BuildingPlacementSequence : IPerformanceShopSequence
    {
        /// <summary>
        /// Signature of PlacementOK handlers, which receive the building that was just constructed
        /// and the intention (move, construction or deployment) the placement ran with.
        /// </summary>
        public delegate void BuildingPlacementOK(IBuilding placedBuilding, PlacementIntention placementIntention);

        /// <summary>
        /// World-space height added to the building's Y position on every snap, so it stays raised
        /// above the grid while being placed.
        /// </summary>
        [SerializeField]
        private float _liftHeight = 1f;

        /// <summary>
        /// Passed to the building's blinking whenever the last CanConstructOnGridCoords check
        /// failed.
        /// </summary>
        [SerializeField]
        private Color _invalidColor = Color.red;

        /// <summary>
        /// Passed to the building's blinking whenever the last CanConstructOnGridCoords check
        /// succeeded.
        /// </summary>
        [SerializeField]
        private Color _validColor = Color.green;

        /// <summary>
        /// Passed unchanged, together with the two ratios below, to IBuilding.RefreshBlinking.
        /// </summary>
        [SerializeField]
        private float _blinkingFrequency = 2f;

        [SerializeField]
        private float _blinkingColorMinRatio = 0.3f;

        [SerializeField]
        private float _blinkingOutlineRatio = 0.5f;

        /// <summary>
        /// Prefab that DisplayHelperGrid instantiates over purchased cells; when null, no helper
        /// grid is shown, but the building print is still activated.
        /// </summary>
        [SerializeField]
        private GameObject _placementHelperGrid;

        /// <summary>
        /// Step in cells between helper instances on both axes; the property setter clamps it to at
        /// least 1 so the helper loops always advance.
        /// </summary>
        [SerializeField]
        private int _placementHelperSize = 10;

        /// <summary>
        /// Name of a child transform searched recursively on the selected building and kept active
        /// only while the sequence runs.
        /// </summary>
        [SerializeField]
        private string _buildingPrintName = "Print";

        /// <summary>
        /// When true, StartSequence creates a PlacementUIAnchor object that every Snap repositions
        /// relative to the building bounds.
        /// </summary>
        [SerializeField]
        private bool _displayPlacementUI = true;

        /// <summary>
        /// Multiplied component-wise by the building's bound extents; for example a ratio of (0, 1,
        /// 0) with extents of height 2 puts the anchor 2 units above the bounds center before the
        /// offset is added.
        /// </summary>
        [SerializeField]
        private Vector3 _placementUIAnchorRatio = Vector3.zero;

        [SerializeField]
        private Vector3 _placementUIAnchorOffset = Vector3.zero;

        [SerializeField]
        private float _screenBorderRatioMinFollow = 0.35f;

        [SerializeField]
        private float _screenBorderRatioMaxFollow = 0.425f;

        [SerializeField]
        private float _cameraFollowSpeedMinDistance = 5f;

        [SerializeField]
        private float _cameraFollowSpeedMaxDistance = 15f;

        [SerializeField]
        private float _cameraZoomOutDuration = 1.25f;

        [SerializeField]
        private float _cameraZoomOutRatio = 1f;

        /// <summary>
        /// Building being placed; null outside a sequence, and also set to null when a cancelled
        /// construction or deployment disassembles the building.
        /// </summary>
        private IBuilding                      _selectedBuilding;
        /// <summary>
        /// Grid cell passed to MoveToGridCoords and TryConstruct; -1 on both axes marks that no
        /// sequence is running, and StopSequence restores that value.
        /// </summary>
        private int                            _gripCellX = -1;
        private int                            _gripCellZ = -1;
        /// <summary>
        /// Half the blueprint size on each axis, rounded, recomputed by Snap only when pivot
        /// compensation is on.
        /// </summary>
        private int                            _newMainCellXOffset;
        private int                            _newMainCellZOffset;
        /// <summary>
        /// Orientation the building will be constructed with on validation; it starts as the
        /// building's own orientation for moves or as Normal for erections, and rotations change
        /// it.
        /// </summary>
        private BuildingOrientation            _newOrientation;
        /// <summary>
        /// Derived from the building's phase in StartSequence and used to choose cancel, store and
        /// sound behaviour.
        /// </summary>
        private PlacementIntention             _placementIntention   = PlacementIntention.Move;
        private GameObject                     _placementUIOrigin;
        /// <summary>
        /// Reciprocal of _snapPrecision, used by FirstSnap to turn a half size in cells into a
        /// count of snap steps.
        /// </summary>
        private float                          _snapInversePrecision = 1f;
        /// <summary>
        /// Snap step in cells copied from the building, passed to every grid coordinate lookup so
        /// positions are quantized to that step.
        /// </summary>
        private int                            _snapPrecision        = 1;
        private Transform                      _buildingPrint;
        /// <summary>
        /// Result of the latest CanConstructOnGridCoords check; Validate only attempts construction
        /// when it is true, and the value is reset to true on stop.
        /// </summary>
        private bool                           _canConstruct         = true;
        private UIBuildingPlacement            _placementUI;
        private ClubCamera                     _freeRoamCamera;
        /// <summary>
        /// None while placing; set to Success, UserCancel or SequencePop once the placement ends,
        /// and the None value is what lets StopSequence detect that nothing ended the placement.
        /// </summary>
        private PlacementEndType               _placementEndAction;
        private BuildingPlacementMenu          _buildingPlacementMenu;
        private BuildingCatalog                _buildingCatalog;
        private ICursor                        _freeRoamCursor;
        private BuildingPlacementOK            _placementOKEvent;
        private Action<PlacementAction>        _placementActionOccuredEvent;
        /// <summary>
        /// Helper grid instances created by DisplayHelperGrid; DestroyHelperGrid destroys every
        /// entry and empties the list.
        /// </summary>
        private List<GameObject> _helperObjects = new List<GameObject>();
        [HideInInspector]
        public event BuildingPlacementOK PlacementOK
        {
            add
            {
                // Removing the handler before adding it means a handler added twice through this
                // accessor is still invoked only once per successful placement.
                _placementOKEvent -= value;
                _placementOKEvent += value;
            }
            remove
            {
                _placementOKEvent -= value;
            }
        }

        /// <summary>
        /// Raised once for every action handled while a building is selected and the placement has
        /// not ended, after the action itself has run; unlike PlacementOK it accepts duplicate
        /// subscriptions.
        /// </summary>
        [HideInInspector]
        public event Action<PlacementAction> PlacementActionOccured
        {
            add
            {
                _placementActionOccuredEvent += value;
            }
            remove
            {
                _placementActionOccuredEvent -= value;
            }
        }

        public IBuilding          SelectedBuilding       => _selectedBuilding;

        public float              LiftHeight
        {
            get => _liftHeight;
            set => _liftHeight = value;
        }

        public Color InvalidColor
        {
            get => _invalidColor;
            set => _invalidColor = value;
        }

        public Color ValidColor
        {
            get => _validColor;
            set => _validColor = value;
        }

        public float BlinkingFrequency
        {
            get => _blinkingFrequency;
            set => _blinkingFrequency = value;
        }

        public float BlinkingColorMinRatio
        {
            get => _blinkingColorMinRatio;
            set => _blinkingColorMinRatio = value;
        }

        public float BlinkingOutlineRatio
        {
            get => _blinkingOutlineRatio;
            set => _blinkingOutlineRatio = value;
        }
        [HideInInspector]
        public UIBuildingPlacement PlacementUI => _placementUI;
        public GameObject PlacementHelper
        { 
            get => _placementHelperGrid;
            set => _placementHelperGrid = value;
        }

        public int PlacementHelperSize
        {
            get => _placementHelperSize;
            // Values below 1 are raised to 1, since a step of 0 or less would never end the helper
            // grid loops.
            set => _placementHelperSize = Math.Max(1, value);
        }

        public string BuildingPrintName
        {
            get => _buildingPrintName;
            set => _buildingPrintName = value;
        }

        public bool DisplayPlacementUI
        {
            get => _displayPlacementUI;
            set => _displayPlacementUI = value;
        }

        public int GripCellX => _gripCellX;

        public int GripCellZ => _gripCellZ;

        public Vector3 PlacementUIAnchorRatio
        {
            get => _placementUIAnchorRatio;
            set => _placementUIAnchorRatio = value;
        }

        public Vector3 PlacementUIAnchorOffset
        {
            get => _placementUIAnchorOffset;
            set => _placementUIAnchorOffset = value;
        }

        public float ScreenBorderRatioMinFollow
        {
            get => _screenBorderRatioMinFollow;
            set => _screenBorderRatioMinFollow = value;
        }

        public float ScreenBorderRatioMaxFollow
        {
            get => _screenBorderRatioMaxFollow;
            set => _screenBorderRatioMaxFollow = value;
        }

        public float CameraFollowSpeedMinDistance
        {
            get => _cameraFollowSpeedMinDistance;
            set => _cameraFollowSpeedMinDistance = value;
        }

        public float CameraFollowSpeedMaxDistance
        {
            get => _cameraFollowSpeedMaxDistance;
            set => _cameraFollowSpeedMaxDistance = value;
        }

        public float CameraZoomOutDuration
        {
            get => _cameraZoomOutDuration;
            set => _cameraZoomOutDuration = value;
        }

        public float CameraZoomOutRatio
        {
            get => _cameraZoomOutRatio;
            set => _cameraZoomOutRatio = value;
        }
        [HideInInspector]
        public PlacementEndType PlacementEndAction
        {
            get => _placementEndAction;
            private set => _placementEndAction = value;
        }
        [HideInInspector]
        public PlacementIntention PlacementIntention
        {
            get => _placementIntention;
            private set => _placementIntention = value;
        }

        public bool CanConstruct
        {
            get => _canConstruct;
        }

        /// <summary>
        /// Drops both subscriber lists and the catalog reference before the base teardown, so
        /// destroyed handlers are no longer invoked through this component.
        /// </summary>
        protected override void OnDestroy()
        {
            _placementOKEvent = null;
            _placementActionOccuredEvent = null;

            _buildingCatalog = null;

            base.OnDestroy();
        }

        /// <summary>
        /// Must run before StartSequence: it caches the building catalog once, stores the selection
        /// and camera, and binds the menu from the current game mode's
        /// PerformanceShopMenuContainerModule. If that module is missing it logs and returns,
        /// leaving _buildingPlacementMenu unchanged.
        /// </summary>
        public void InitBeforeStart(IBuilding selected)
        {
            if (_buildingCatalog == null)
            {
                _buildingCatalog = DatabaseManager.Instance.GetCatalog<BuildingCatalog>();
            }
            _selectedBuilding = selected;
            _freeRoamCamera = Shop.CameraFreeRoam;

            if(!GameModeManager.Instance.CurrentGameMode.TryGetFirstModuleOfType(out PerformanceShopMenuContainerModule PerformanceShopMenuModule))
            {
                IDrasarioLogger.LogError<GameTags.Module>(GetType().Name, "Couldn't retrieve PerformanceShopMenuContainerModule");
                return;
            }
            _buildingPlacementMenu = PerformanceShopMenuModule.PrefabInstance.BuildingPlacementMenu;
            _buildingPlacementMenu.Initialize(this);     
        }

        /// <summary>
        /// Stopping first lets the previous building be restored or cancelled and the tap handler
        /// be removed before the new building is initialized and started.
        /// </summary>
        public void Restart(IBuilding selected)
        {
            StopSequence();

            InitBeforeStart(selected);            
            StartSequence();
        }

        public override void StartSequence()
        {
            base.StartSequence();     

            _freeRoamCamera   = Shop.CameraFreeRoam;
            _freeRoamCursor   = _freeRoamCamera.Cursor;

            _buildingPlacementMenu.Show();

            // Erecting intentions (Construction or Deployment) bypass the CanBeMoved check below,
            // which only applies to moves.
            _placementIntention = GetPlacementIntention(_selectedBuilding);

            if (_selectedBuilding == null ||
                (_placementIntention == PlacementIntention.Move && !_selectedBuilding.CanBeMoved()))
            {
                IDrasarioLogger.LogError<GCU3Tags.PerformanceShop>(
                    $"Cannot start a {nameof(BuildingPlacementSequence)} with no building selected, or with a " +
                                                               "building that can't be moved !");
                return;
            }
            
            // Cleared here so that StopSequence can later tell whether validation, cancel or store
            // ended the placement.
            PlacementEndAction = PlacementEndType.None;

            // While a building is being moved, every piece of furniture hooked on it gets this
            // sequence as a merge preventer; OnTryConstructResult and TryCancel remove it again.
            if (_placementIntention == PlacementIntention.Move)
            {
                UISoundManagerFMOD.Instance.PlayUIAction(UISoundAction.BuildingLifted);
                foreach (BuildingFurniture rFurniture in Shop.GetCurrentFurnitures())
                {
                    if (rFurniture.BuildingHookedOn == _selectedBuilding)
                    {
                        rFurniture.AddMergePreventer(this);
                    }
                }
            }
            
            // The cursor position projected onto the grid is the target of the first snap for
            // erections.
            Vector2 cursorScreenPosition    = _freeRoamCursor.GetCursorScreenPosition();
            Vector3 worldPositionOnGrid     = Shop.Grid.ScreenPointToWorldPositionOnGrid(cursorScreenPosition);

            if(DisplayPlacementUI) 
            {
                _placementUIOrigin = new GameObject("PlacementUIAnchor");
                _placementUIOrigin.transform.SetParent(Shop.transform, false);
            }

            // For example, a SnapPrecision of 2 gives a step of 2 cells and an inverse of 0.5.
            _snapPrecision = _selectedBuilding.SnapPrecision;
            _snapInversePrecision = 1.0f / _selectedBuilding.SnapPrecision; 

            // The helper grid and the building print are shown before the first snap, so they are
            // visible from the first frame of placement.
            DisplayHelperGrid();

            // FirstSnap forces a blinking refresh, so the valid or invalid color is applied even
            // though _canConstruct starts at true.
            FirstSnap(worldPositionOnGrid);

            if (_freeRoamCamera != null) 
            {
                Vector3 goalPosition;
                float   goalZoomDiststance;

                if (_selectedBuilding is BuildingExtension)
                {
                    int   bigestBound = Math.Max(_selectedBuilding.ProfileBlueprint.SizeX, _selectedBuilding.ProfileBlueprint.SizeZ);
                    float cellBound   = Shop.Grid.CellSize * bigestBound;
                    var   extents     = new Vector3(cellBound, 0, cellBound);
                }

                ComputeCameraInitialTraveling(out goalPosition, out goalZoomDiststance);
            }
            
            // Any tap validates the placement; StopSequence removes this handler.
            TouchDeviceInputManager.Instance.TapEvent += OnTap;

            // The cursor is hidden with this sequence as the owner, and StopSequence makes it
            // visible again with the same owner.
            _freeRoamCursor?.SetVisible(false, this);
        }

        /// <summary>
        /// Ends the placement. The order matters: the visuals are torn down first, then TryCancel
        /// runs while _selectedBuilding is still set, and only after that is the shared state
        /// reset.
        /// </summary>
        public override void StopSequence()
        {
            _buildingPlacementMenu.Hide();
            SetCursorPositionToBuilding();
            if (_freeRoamCamera != null) 
            {
                // After a BuildingExtension placement, the grid recomputes its current corners.
                if (_selectedBuilding is BuildingExtension)
                {
                    Shop.Grid._ComputeCurrentCorners();
                }
            }

            if (_placementUI != null)
            {
                Destroy(_placementUI.gameObject);
                _placementUI = null;
            }

            if(_placementUIOrigin != null)
            {
                Destroy(_placementUIOrigin);
                _placementUIOrigin = null;
            }
            
            DestroyHelperGrid();
            
            // If nothing ended the placement, the sequence was popped from outside: the building
            // is restored or disassembled through TryCancel, and the end is recorded as
            // SequencePop.
            if(PlacementEndAction == PlacementEndType.None)
            {
                TryCancel();
                PlacementEndAction = PlacementEndType.SequencePop;
            }

            // These are the initial field values again, so the next InitBeforeStart and
            // StartSequence begin from a clean state.
            _selectedBuilding     = null;
            _gripCellX            = -1;
            _gripCellZ            = -1;
            _canConstruct         = true;
            _newOrientation       = BuildingOrientation.Normal;
            _freeRoamCamera       = null;

            // The manager is checked first, so that unsubscribing during teardown only touches an
            // existing instance.
            if(TouchDeviceInputManager.HasInstance)
                TouchDeviceInputManager.Instance.TapEvent     -= OnTap;
            
            if (_freeRoamCursor != null)
            {
                _freeRoamCursor.SetVisible(true, this);
                _freeRoamCursor = null;
            }

            base.StopSequence();
        }
        
        /// <summary>
        /// Runs each frame while placing: it reads a screen position, projects it onto the grid and
        /// snaps the building to it.
        /// </summary>
        public override void UpdateSequence()
        {
            Vector2 touchPosition = Vector2.zero;

            // Test touch support for main device
            if (InputManager.Instance.HasMainDevice)
            {
                // With a main input device the free-roam cursor drives placement; otherwise the
                // raw mouse position is used.
                touchPosition = _freeRoamCursor.GetCursorScreenPosition();
            }
            // Debug with mouse on any compatible touch platform
            else
            {
                touchPosition = (Vector2) UnityEngine.Input.mousePosition;
            }
            
            Vector3 worldPositionOnGrid = Shop.Grid.ScreenPointToWorldPositionOnGrid(touchPosition);

            SnapBuildingAtWorldPositionOnGrid(worldPositionOnGrid);
            TryCameraFollow(touchPosition);
        }
        
        /// <summary>
        /// Snaps to the grid point under the screen center plus worldOffset. It does nothing once
        /// the placement has ended or when no building is selected, for example after a
        /// disassembling cancel.
        /// </summary>
        public void SnapBuildingAtViewCenter(Vector3 worldOffset)
        {
            if (_selectedBuilding != null && PlacementEndAction == PlacementEndType.None)
            {
                var viewCenterScreenPosition = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
                Vector3 worldPositionOnGrid = Shop.Grid.ScreenPointToWorldPositionOnGrid(viewCenterScreenPosition) +
                                              worldOffset;
                SnapBuildingAtWorldPositionOnGrid(worldPositionOnGrid);
            }
        }

        /// <summary>
        /// Returns false and a corrective shift when a coordinate falls outside [0, max). For
        /// example, with max 20, a coordinate of -2 gives a shift of +2, and 21 gives 20 - 21 - 1 =
        /// -2, which lands on 19. The lower bound is 0 regardless of the grid's XMin.
        /// </summary>
        private bool IsCorrectCoord(int coordX, int coordZ, int maxCoordX, int maxCoordZ, out int xShift, out int zShift)
        {
            bool result = true;
            xShift = zShift = 0;
            if (coordX < 0)
            {
                xShift = -(coordX);
                result = false;
            }
            if (coordZ < 0)
            {
                zShift = -(coordZ);
                result = false;
            }
            if (coordX >= maxCoordX)
            {
                xShift = maxCoordX - (coordX) - 1;
                result = false;
            }
            if (coordZ >= maxCoordZ)
            {
                zShift = maxCoordZ - (coordZ) - 1;
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Keeps the whole footprint inside the grid. It computes the far corner from the grip cell
        /// for the pending orientation, checks both corners, and applies on each axis the larger
        /// shift. For example, a 3x2 blueprint at Normal with grip (18, 5) and XMax 20 has its far
        /// corner at x 20, so it is shifted by -1 to grip 17, covering 17 to 19.
        /// </summary>
        private void ClampCoordToGrid(ref int coordX, ref int coordZ)
        {
            BuildingBlueprint blueprint = _selectedBuilding.ProfileBlueprint;
            int maxCoordX = blueprint.SizeX - 1;
            int maxCoordZ = blueprint.SizeZ - 1;

            int maxX = coordX;
            int maxZ = coordZ;

            switch (_newOrientation)
            {
                case BuildingOrientation.Normal: maxX += maxCoordX; maxZ += maxCoordZ; break;
                // When rotated 90 degrees clockwise, the footprint extends along +X by the Z size
                // and along -Z by the X size; the other turns mirror this.
                case BuildingOrientation.CW_90:  maxX += maxCoordZ; maxZ -= maxCoordX; break;
                case BuildingOrientation.CW_180: maxX -= maxCoordX; maxZ -= maxCoordZ; break;
                case BuildingOrientation.CW_270: maxX -= maxCoordZ; maxZ += maxCoordX; break;
            }

            int xShiftMain = 0, zShiftMain = 0;
            int xShiftMax = 0, zShiftMax = 0;

            if (!IsCorrectCoord(coordX, coordZ, Shop.Grid.XMax, Shop.Grid.ZMax, out xShiftMain, out zShiftMain))
            {
                xShiftMax += xShiftMain; zShiftMax += zShiftMain;
            }
            // When both corners need correction on an axis, the shift with the larger magnitude
            // wins, so only one of the two corners is guaranteed to end up in range.
            if (!IsCorrectCoord(maxX, maxZ, Shop.Grid.XMax, Shop.Grid.ZMax, out xShiftMain, out zShiftMain))
            {
                if (Mathf.Abs(xShiftMain) > Mathf.Abs(xShiftMax)) { xShiftMax = xShiftMain; }
                if (Mathf.Abs(zShiftMain) > Mathf.Abs(zShiftMax)) { zShiftMax = zShiftMain; }
            } 

            coordX = coordX + xShiftMax;
            coordZ = coordZ + zShiftMax;
        }

        
        /// <summary>
        /// Maps the building phase to the intention: Preview becomes Construction, Disassembled
        /// becomes Deployment, and every other phase becomes Move.
        /// </summary>
        private PlacementIntention GetPlacementIntention(IBuilding building)
        {
            switch (building.ProfilePhase)
            {
                case BuildingPhase.Preview:
                {
                    return PlacementIntention.Construction;
                }

                case BuildingPhase.Disassembled:
                {
                    return PlacementIntention.Deployment;
                }

                default:
                {
                    return PlacementIntention.Move;
                }
            }
        }
        
        /// <summary>
        /// Returns BuildingCenter, so TryRotate lets the building itself adjust the grip cell for
        /// the new orientation.
        /// </summary>
        private RotationPivot GetRotationPivot()
        {
            return RotationPivot.BuildingCenter;
        }

        private bool ComputeCameraInitialTraveling(out Vector3 aimPosition, out float distance)
        {
            aimPosition = Vector3.zero;
            distance    = 0f;

            return false;
        }

        #region Support

        private void SetCursorPositionToBuilding()
        {
            if (_selectedBuilding == null || Shop == null)
            {
                return;
            }
            if (_freeRoamCursor == null)
            {
                return;
            }
            Vector3 center3D = _selectedBuilding.Center;
            
            Shop.CameraFreeRoam.Camera.WorldToScreenPoint(center3D);
        }        

        /// <summary>
        /// Central handler for menu actions and taps. The first block covers a cancel that arrives
        /// after the building was cleared, by a disassembling TryCancel, and simply ends the
        /// placement. The second block handles all actions while a building is selected and
        /// placing, then notifies PlacementActionOccured.
        /// </summary>
        public void OnPlacementAction(PlacementAction action)
        {
            if(_selectedBuilding == null && action == PlacementAction.Cancel)
            {
                if(_placementIntention == PlacementIntention.Move)
                {
                    UISoundManagerFMOD.Instance.PlayUIAction(UISoundAction.BuildingPlaced);
                    UISoundManagerFMOD.Instance.PlayUIAction(UISoundAction.BuildingPositionned);
                }
                else
                {
                    UISoundManagerFMOD.Instance.PlayUIAction(UISoundAction.BuildingDeployedCancel);
                }
                PlacementEndAction = PlacementEndType.UserCancel;
                SelfPopSequence();
            }

            if(_selectedBuilding != null && PlacementEndAction == PlacementEndType.None)
            {
                switch(action)
                {
                    case PlacementAction.Validate:
                    {
                        if (_canConstruct)
                        {
                            // The building is constructed at the current grip cell with the
                            // pending orientation, and the outcome is reported to
                            // OnTryConstructResult.
                            _selectedBuilding.TryConstruct(Shop.Grid.Cell(_gripCellX, _gripCellZ), _newOrientation, true, OnTryConstructResult);
                        }
                        else
                        {
                            UISoundManagerFMOD.Instance.PlayUIAction(UISoundAction.Error);
                        }
                        break;
                    }
                    case PlacementAction.Cancel:
                    {
                        // A moved building plays the same sounds as a successful drop, since
                        // TryCancel put it back in place, while an erection plays the
                        // deploy-cancel sound.
                        if(TryCancel())
                        {
                            if(_placementIntention == PlacementIntention.Move)
                            {
                                UISoundManagerFMOD.Instance.PlayUIAction(UISoundAction.BuildingPlaced);
                                UISoundManagerFMOD.Instance.PlayUIAction(UISoundAction.BuildingPositionned);
                            }
                            else
                            {
                                UISoundManagerFMOD.Instance.PlayUIAction(UISoundAction.BuildingDeployedCancel);
                            }

                            PlacementEndAction = PlacementEndType.UserCancel;
                            SelfPopSequence();
                        }
                        break;
                    }
                    // Storing destroys any docked car actor, removes the building from the game
                    // mode and, unless the intention counts as an erection, records it as an owned
                    // building in the save.
                    case PlacementAction.StoreInInventory:
                        if (_selectedBuilding is BuildingCarDock carDock && carDock.DockedActor)
                        {
                            Destroy(carDock.DockedActor.gameObject);
                            carDock.DockedActor = null;
                        }

                        PerformanceShopGameMode.Current._RemoveBuilding(_selectedBuilding, true);
                        if (!_placementIntention.IsErection())
                        {
                            BuildingHelper.AddOwnedBuildingToSave(_selectedBuilding, false);
                        }

                        PlacementEndAction = PlacementEndType.UserCancel;
                        SelfPopSequence();
                        break;
                    // A plain Rotate behaves like RotateClockWise.
                    case PlacementAction.Rotate:
                    case PlacementAction.RotateClockWise:
                        TryRotateAndSnap(RotationWay.ClockWise);
                        break;
                    case PlacementAction.RotateCounterClockWise:
                        TryRotateAndSnap(RotationWay.CounterClockWise);
                        break;
                    default:
                        IDrasarioLogger.LogError<GCU3Tags.PerformanceShop>("Should not be here !");
                        break;
                }
                if (_placementActionOccuredEvent != null)
                {
                    _placementActionOccuredEvent(action);
                }
            }
        }
        
        /// <summary>
        /// On success, PlacementOK is raised before blinking stops. Hooked furniture is then
        /// reconstructed on the building at its own orientation and hotspot, and its merge
        /// preventer is removed. The end action is set to Success before SelfPopSequence, so a
        /// StopSequence that follows skips TryCancel. Finally the editable save module is saved
        /// before the static one. On failure only the error sound plays.
        /// </summary>
        private void OnTryConstructResult(bool success)
        {
            if (success)
            {
                UISoundManagerFMOD.Instance.PlayUIAction(UISoundAction.BuildingPlaced);
                UISoundManagerFMOD.Instance.PlayUIAction(UISoundAction.BuildingPositionned);

                if (_placementOKEvent != null)
                {
                    _placementOKEvent(_selectedBuilding, _placementIntention);
                }

                CancelBlinking();
                foreach (BuildingFurniture rFurniture in Shop.GetCurrentFurnitures())
                {
                    if (rFurniture.BuildingHookedOn != _selectedBuilding)
                        continue;
                    rFurniture.TryConstructFurniture(true, rFurniture.ProfileOrientation, _selectedBuilding,
                                                     rFurniture.HotspotName);
                    rFurniture.RemoveMergePreventer(this);
                }

                PlacementEndAction = PlacementEndType.Success;
                SelfPopSequence();

                var staticSave = Drasario.GCU3.Save.GCU3SaveStrategy.Instance
                                                                 .GetModule<GCU3StaticPerformanceShopSaveModule>();
                var editableSave = Drasario.GCU3.Save.GCU3SaveStrategy.Instance
                                                                   .GetModule<GCU3EditablePerformanceShopSaveModule>();
                editableSave?.TrySave();
                staticSave?.TrySave();
            }
            else
            {
                UISoundManagerFMOD.Instance.PlayUIAction(UISoundAction.Error);
            }
        }
        
        /// <summary>
        /// The tap position is ignored: any tap counts as a Validate request.
        /// </summary>
        private void OnTap(Vector2 position)
        {
            OnPlacementAction(PlacementAction.Validate);
        }
        
        /// <summary>
        /// The target is offset by the vector from the building center to its main cell center, so
        /// the cursor drags the building by its center while the grid coordinates refer to the main
        /// cell. The result becomes the grip cell directly, which is why Snap runs without pivot
        /// compensation.
        /// </summary>
        private void SnapBuildingAtWorldPositionOnGrid(Vector3 positionOnGrid)
        {
            Vector3 goalRelativeCenter = _selectedBuilding.ProfileMainCellCenter - _selectedBuilding.Center;

            int coordX;
            int coordZ;

            Shop.Grid.GetCoordinatesOnGrid(positionOnGrid + goalRelativeCenter, out coordX, out coordZ,
                                                   _snapPrecision);

            _gripCellX = coordX;
            _gripCellZ = coordZ;

            Snap(_gripCellX, _gripCellZ, false, false);
        }
        

        /// <summary>
        /// With pivotCompensation, the given cell is turned into a grip cell by subtracting half
        /// the blueprint size according to the pending orientation. For example, a 4x2 blueprint at
        /// Normal with a main cell of (10, 10) gives offsets of 2 and 1, so the grip is (8, 9).
        /// Without compensation, the mainCell arguments are not read and the current grip fields
        /// are used.
        /// </summary>
        private void Snap(int mainCellX, int mainCellZ, bool forceRefreshBlinking = false,
                          bool             pivotCompensation = true)
        {
            if (pivotCompensation)
            {
                _newMainCellXOffset = Mathf.RoundToInt(_selectedBuilding.ProfileBlueprint.SizeX / 2f);
                _newMainCellZOffset = Mathf.RoundToInt(_selectedBuilding.ProfileBlueprint.SizeZ / 2f);
                switch (_newOrientation)
                {
                    case BuildingOrientation.Normal:
                        _gripCellX = mainCellX - _newMainCellXOffset;
                        _gripCellZ = mainCellZ - _newMainCellZOffset;
                        break;

                    case BuildingOrientation.CW_90:
                        _gripCellX = mainCellX - _newMainCellZOffset;
                        _gripCellZ = mainCellZ + _newMainCellXOffset;
                        break;

                    case BuildingOrientation.CW_180:
                        _gripCellX = mainCellX + _newMainCellXOffset;
                        _gripCellZ = mainCellZ + _newMainCellZOffset;
                        break;

                    case BuildingOrientation.CW_270:
                        _gripCellX = mainCellX + _newMainCellZOffset;
                        _gripCellZ = mainCellZ - _newMainCellXOffset;
                        break;
                }
            }

            // The clamp runs before the move, so MoveToGridCoords always receives a footprint that
            // lies inside the grid.
            ClampCoordToGrid(ref _gripCellX, ref _gripCellZ);
            _selectedBuilding.MoveToGridCoords(_gripCellX, _gripCellZ, _newOrientation);

            // The lift is applied after MoveToGridCoords has positioned the building, raising it
            // by _liftHeight on top of the grid placement.
            _selectedBuilding.gameObject.transform.position =
                new Vector3(_selectedBuilding.gameObject.transform.position.x,
                            _selectedBuilding.gameObject.transform.position.y + _liftHeight,
                            _selectedBuilding.transform.position.z);
            bool result = _selectedBuilding.CanConstructOnGridCoords(_gripCellX, _gripCellZ, _newOrientation);
            // Blinking and the Validate button are refreshed only when constructibility flips or a
            // refresh is forced, not on every per-frame snap.
            if (_canConstruct != result || forceRefreshBlinking)
            {
                _canConstruct = result;
                RefreshBlinking(forceRefreshBlinking);

                if (_placementUI != null)
                    _placementUI.SetButtonEnabled(PlacementAction.Validate, _canConstruct);
            }

            // Placing the placement UI origin
            if (_placementUIOrigin != null)
            {
                // The anchor is placed at the bounds center, plus the anchor ratio scaled
                // component-wise by the bounds extents, plus the fixed offset.
                _placementUIOrigin.transform.position = _selectedBuilding.CurrentBounds.center +
                                                        Vector3Extensions.Multiply(PlacementUIAnchorRatio,
                                                                                   _selectedBuilding.CurrentBounds
                                                                                                    .extents) +
                                                        PlacementUIAnchorOffset;
            }
        }

        /// <summary>
        /// For erections, the orientation starts at Normal and the cursor cell is moved back by
        /// half the footprint in whole snap steps. For example, SizeX 5 with precision 1 gives 5 /
        /// 2 = 2 in integer division, so the main cell is grip - 2; with precision 2 this becomes 2
        /// * floor(2 * 0.5) = 2. For moves, the building keeps its orientation and is lifted under
        /// the shop transform, then snapped without compensation. Both paths force a blinking
        /// refresh.
        /// </summary>
        private void FirstSnap(Vector3 positionOnGrid)
        {
            if (_placementIntention.IsErection())
            {
                _newOrientation = BuildingOrientation.Normal;

                Shop.Grid.GetCoordinatesOnGrid(positionOnGrid, out _gripCellX, out _gripCellZ, _snapPrecision);

                int mainCellX = _gripCellX - _snapPrecision *
                                Mathf.FloorToInt(_selectedBuilding.ProfileBlueprint.SizeX / 2 *
                                                 _snapInversePrecision);

                int mainCellZ = _gripCellZ - _snapPrecision *
                                Mathf.FloorToInt(_selectedBuilding.ProfileBlueprint.SizeZ / 2 *
                                                 _snapInversePrecision);
                Snap(mainCellX, mainCellZ, true);
            }
            else
            {
                _newOrientation = _selectedBuilding.ProfileOrientation;
                _selectedBuilding.Lift(Shop.transform);
                Snap(_selectedBuilding.ProfileMainCell.x, _selectedBuilding.ProfileMainCell.z, true, false);
            }
        }

        #region Camera Services

        private void TryCameraFollow(Vector2 touchPosition)
        {
        }

        #endregion Camera Services
        
        #region Furnitures Blinking

        /// <summary>
        /// The color follows _canConstruct; startBlinking is true only for forced refreshes.
        /// </summary>
        private void RefreshBlinking(bool startBlinking)
        {
            if (_selectedBuilding != null)
            {
                _selectedBuilding.RefreshBlinking(_canConstruct ? ValidColor : InvalidColor, BlinkingFrequency, BlinkingColorMinRatio,
                                                  BlinkingOutlineRatio, startBlinking);
            }
        }

        private void CancelBlinking()
        {
            if (_selectedBuilding != null)
            {
                _selectedBuilding.CancelBlinking();
            }
        }

        #endregion Furnitures Blinking

        #region Placement Helper

        /// <summary>
        /// Walks the grid from its minimum to its maximum in steps of PlacementHelperSize and
        /// places a helper at the min corner of each sampled cell that is purchased. For example,
        /// with X from 0 to 25 and a step of 10, the columns 0, 10 and 20 are sampled. The
        /// building's print child is then activated when found.
        /// </summary>
        private void DisplayHelperGrid()
        {
            if (PlacementHelper != null)
            {
                Grid grid = Shop.Grid;
                for (int rIndexX = grid.XMin; rIndexX < grid.XMax; rIndexX += PlacementHelperSize)
                {
                    for (int rIndexZ = grid.ZMin; rIndexZ < grid.ZMax; rIndexZ += PlacementHelperSize )
                    {
                        if (grid.Cell(rIndexX, rIndexZ).ProfilePurchased)
                        {
                            GameObject instance = Instantiate(PlacementHelper);
                            instance.transform.parent   = grid.Transform;
                            instance.transform.position = grid.GetCellMinCornerPosition(rIndexX, rIndexZ);
                            _helperObjects.Add(instance);
                        }
                    }
                }
            }

            _buildingPrint = _selectedBuilding.gameObject.transform.FindChildRecursively(BuildingPrintName, true);
            if (_buildingPrint != null)
            {
                _buildingPrint.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Undoes DisplayHelperGrid: the print is hidden, and every helper instance is destroyed
        /// immediately before the list is cleared.
        /// </summary>
        private void DestroyHelperGrid()
        {
            if (_buildingPrint != null)
            {
                _buildingPrint.gameObject.SetActive(false);
                _buildingPrint = null;
            }
            _helperObjects.ForEach(helper => { DestroyImmediate(helper); });
            _helperObjects.Clear();
        }

        #endregion Placement Helper
        
        #region Building Moving
        
        /// <summary>
        /// For moves, the building is reconstructed at its saved main cell and orientation, and
        /// hooked furniture loses its merge preventer. For erections, a building that can be
        /// disassembled is marked Disassembled in its save data, destroyed and deselected, which
        /// routes a later Cancel through the first block of OnPlacementAction. It returns true in
        /// every branch.
        /// </summary>
        private bool TryCancel()
        {
            CancelBlinking();

            if(!_placementIntention.IsErection())
            {                  
                // re-try to construct with saved previous blueprint
                _selectedBuilding.TryConstruct(_selectedBuilding.ProfileMainCell,
                    _selectedBuilding.ProfileOrientation);
                foreach (BuildingFurniture rFurniture in Shop.GetCurrentFurnitures())
                {
                    if (rFurniture.BuildingHookedOn == _selectedBuilding)
                    {
                        rFurniture.RemoveMergePreventer(this);
                    }
                }
            }
            else
            {                
                if(_selectedBuilding.CanBeDisassembled())
                {
                    _selectedBuilding.BuildingSaveData.Phase = BuildingPhase.Disassembled;
                    _selectedBuilding.DestroyBuilding(true);
                    _selectedBuilding = null;
                }
            }

            return true;
        }
        
        #endregion Building Moving

        #region Building Rotation
        
        /// <summary>
        /// After a successful rotation, the building is re-snapped under the screen center, so it
        /// moves to the view center rather than staying at its previous grip cell.
        /// </summary>
        private void TryRotateAndSnap(RotationWay rotationWay)
        {            
            if (TryRotate(rotationWay))
            { 
                UISoundManagerFMOD.Instance.PlayUIAction(UISoundAction.BuildingRotate);          
                SnapBuildingAtViewCenter(Vector3.zero);
            }
        }

        /// <summary>
        /// Cycles the pending orientation one step in the requested direction, using -90 degrees
        /// for clockwise and +90 for counter-clockwise, then updates the grip cell according to the
        /// rotation pivot. It always returns true, so every rotate request plays the rotate sound.
        /// </summary>
        private bool TryRotate(RotationWay rotationWay)
        {
            var previousOrientation = _newOrientation;               
            
            _newOrientation = IBuilding.CycleOrientation(_newOrientation, rotationWay);

            float rotationAngle = -90f;
            if(rotationWay == RotationWay.CounterClockWise)
            {
                rotationAngle = 90f;
            }

            RotationPivot rotationPivot = GetRotationPivot();

            switch(rotationPivot)
            {
                case RotationPivot.BuildingCenter:
                {
                    _selectedBuilding.AdjustGridPositionWithRotation(previousOrientation, _newOrientation, ref _gripCellX, ref _gripCellZ);
                    break;
                }
                case RotationPivot.UIAnchor:
                {
                    Vector3 preRotationAnchor = _selectedBuilding.CurrentBounds.center + 
                                                Vector3Extensions.Multiply(PlacementUIAnchorRatio.Rotate(Vector3.up, rotationAngle), _selectedBuilding.CurrentBounds.extents);
                    Vector3 preRotationAnchorInWorldSystem = preRotationAnchor;
                    Vector3 postRotationAnchorInWorldSystem = preRotationAnchorInWorldSystem.OrbitAround(Shop.Grid.GetCellCenterPosition(_gripCellX, _gripCellZ), Vector3.up, -rotationAngle) + PlacementUIAnchorOffset;

                    int newGripCellX, newGripCellZ;
                    Shop.Grid.GetCoordinatesOnGrid(Shop.Grid.GetCellCenterPosition(_gripCellX, _gripCellZ)-(postRotationAnchorInWorldSystem - _placementUIOrigin.transform.position), out newGripCellX, out newGripCellZ, _snapPrecision);    
                    _gripCellX = newGripCellX;
                    _gripCellZ = newGripCellZ;
                    break;
                }
            } 

            return true;
        }

        #endregion Building Rotation
        #endregion Support
    }
}

/*
 * Moves a vehicle across the performance shop grid as the player drags it by touch or gamepad
 * stick. At the end of the drag the car goes into a dock, swaps places with a docked car, or
 * returns to the warehouse or its starting dock. InitBeforeStart must run first: it captures the
 * car, its starting dock, its height above the grid plane and the drag menu. StartSequence then
 * lifts the car out of its dock, hides the shop panels and subscribes to taps. Each UpdateSequence
 * keeps the car under the cursor at that height and classifies the cell beneath it into a
 * CarDragHoverState. Ending the drag resolves that state, pops the sequence, and StopSequence
 * restores the UI, the cursor and any car left undocked.
 */
using Drasario.Common;
using Drasario.Core.Audio;
using Drasario.Core.Audio.FMOD;
using Drasario.Core.Game;
using Drasario.Core.Inputs;
using Drasario.Core.UI;
using Drasario.Game.Actor;
using Drasario.GCU3;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game.Actor;
using Drasario.GCU3.GameModes.PerformanceShop;
using Drasario.GCU3.UI;
using Drasario.GCU3.UI.PerformanceShop;
using Drasario.Racing.Actor.VehicleActor;
using System;
using UnityEngine;
using PlaneExtensions = Drasario.Common.PlaneExtensions;

namespace Drasario.GCU3.Game.PerformanceShop
{
    /// <summary>
    /// An empty menu path keeps this component out of Unity's Add Component menu.
    /// </summary>
    [AddComponentMenu("")]
    /// <summary>
    /// Sequence initiated from the hovering menu, initiated to move the displayed car on the performance shop scene by the player.
	/// 
	/// The dock the dragged car hovers above is detected on the grid.
	/// If none of the dock are hovered/hosting a car, UI cues are shown to the player to give the feedback of an impossible move.
	/// 
	/// When the dragging is done, the sequence pops itself from the stack.
    /// </summary>
    public class CarDragSequence : IPerformanceShopSequence
    {
        /// <summary>
        /// The add accessor removes the handler before adding it, so subscribing the same delegate
        /// twice still leaves it registered once. StopSequence clears every subscriber, so
        /// listeners must subscribe again for each drag.
        /// </summary>
        public event Action<CarDragHoverState> HoverStateChanged
        {
            add { _hoverStateChangedEvent -= value; _hoverStateChangedEvent += value; }
            remove { _hoverStateChangedEvent -= value; }
        }

		#region Parameters

        [SerializeField, HideInInspector]
        private float _moveForCarDrag = 0.1f;
        [SerializeField, HideInInspector]
        private float _screenBorderRatioMinFollow = 0.35f;
        [SerializeField, HideInInspector]
        private float _screenBorderRatioMaxFollow = 0.425f;
        [SerializeField, HideInInspector]
        private float _cameraFollowSpeedMinDistance = 5f;
        [SerializeField, HideInInspector]
        private float _cameraFollowSpeedMaxDistance = 15f;
        [SerializeField, HideInInspector]
        private float _carGamepadDragHeightIncrease = 1.5f;
        [SerializeField, HideInInspector]
        private float _gamepadFreeroamInertiaDragDuration = 0.2f;	// Not used for the moment, needs poste release inertia on the camera to work
        [SerializeField, HideInInspector]
        private float _gamepadStickAppliedVelocityFactor = 0.45f;	// Not used for the moment, needs poste release inertia on the camera to work

        [SerializeField, HideInInspector]
        private Vector3 _contextualUIAnchorRatio = Vector3.zero;
        [SerializeField, HideInInspector]
        private Vector3 _contextualUIAnchorOffset = Vector3.zero;
        
        [SerializeField, HideInInspector]
        private IMenu _carDragStateMenu = null;
        /// <summary>
        /// Unlike the tuning fields above, these two colors are left visible in the Inspector.
        /// </summary>
        [SerializeField]
        private Color _invalidColor = Color.red;
        [SerializeField]
        private Color _validColor = Color.green;

        public float MoveForCarDrag
        {
            get { return _moveForCarDrag; }
            set { _moveForCarDrag = value; }
        }
        public float ScreenBorderRatioMinFollow
        {
            get { return _screenBorderRatioMinFollow; }
            set { _screenBorderRatioMinFollow = value; }
        }
        public float ScreenBorderRatioMaxFollow
        {
            get { return _screenBorderRatioMaxFollow; }
            set { _screenBorderRatioMaxFollow = value; }
        }
        public float CameraFollowSpeedMinDistance
        {
            get { return _cameraFollowSpeedMinDistance; }
            set { _cameraFollowSpeedMinDistance = value; }
        }
        public float CameraFollowSpeedMaxDistance
        {
            get { return _cameraFollowSpeedMaxDistance; }
            set { _cameraFollowSpeedMaxDistance = value; }
        }
        public IMenu CarDragStateMenu
        {
            get { return _carDragStateMenu; }
            set { _carDragStateMenu = value; }
        }
        public Color InvalidColor
        {
            get { return _invalidColor; }
            set { _invalidColor = value; }
        }
        public Color ValidColor
        {
            get { return _validColor; }
            set { _validColor = value; }
        }
        [HideInInspector]
        public VehicleActor DraggedVehicle
        {
            get { return _draggedVehicle; }
        }
        [HideInInspector]
        public BuildingCarDock StartingDock
        {
            get { return _startingDock; }
        }
        [HideInInspector]
        public BuildingCarDock HoveredDock
        {
            get { return _hoveredDock; }
        }
        /// <summary>
        /// With Stick control, setting this to true makes the next UpdateSequence end the drag.
        /// StartSequence resets it to false.
        /// </summary>
        [HideInInspector]
        public bool GamepadDragEndDropEnd
        {
            get { return _gamepadRequestDragEnd; }
            set { _gamepadRequestDragEnd = value; }
		}
        /// <summary>
        /// When true at the end of a drag, the hover state is forced to Warehouse. A car taken from
        /// a dock is then deposited, and a car taken from the warehouse has its withdrawal
        /// cancelled.
        /// </summary>
        [HideInInspector]
        public bool GamepadDragEndDropToWarehouse
        {
            get { return _gamepadRequestDragToWarehouse; }
            set { _gamepadRequestDragToWarehouse = value; }
        }
        [HideInInspector]
        public CarDragHoverState CurrentHoverState
        {
            get { return _currentHoverState; }
        }
        [HideInInspector]
        public CarDragControlStyle ControlStyle
        {
            get { return _controlStyle; }
        }
        [HideInInspector]
        public Vector3 VehicleStartPosition
        {
            get { return _vehicleStartPosition; }
        }

        /// <summary>
		/// How much the altitude of the dragged car will be increased while using gamepad drag
        /// </summary>
        #region _gamepadDragHeightIncrease -----------------------------------
        public float CarGamepadDragHeightIncrease
        {
            get { return _carGamepadDragHeightIncrease; }
            set { _carGamepadDragHeightIncrease = value; }
        }
        #endregion
        #region _gamepadFreeroamInertiaDragDuration --------------------------
        public float GamepadFreeroamInertiaDragDuration
        {
            get { return _gamepadFreeroamInertiaDragDuration; }
            set { _gamepadFreeroamInertiaDragDuration = value; }
        }
        #endregion
        #region _gamepadStickAppliedVelocityFactor ---------------------------
        public float GamepadStickAppliedVelocity
        {
            get { return _gamepadStickAppliedVelocityFactor; }
            set { _gamepadStickAppliedVelocityFactor = value; }
        }
        #endregion
        #region _contextualUIAnchorRatio -------------------------------------
        public Vector3 ContextualUIAnchorRatio
        {
            get { return _contextualUIAnchorRatio; }
            set { _contextualUIAnchorRatio = value; }
        }
        #endregion
        #region _contextualUIAnchorOffset ------------------------------------
        public Vector3 ContextualUIAnchorOffset
        {
            get { return _contextualUIAnchorOffset; }
            set { _contextualUIAnchorOffset = value; }
        }
        #endregion
        /// <summary>
        /// When true, a drag that StopSequence cancels does not put the car back into its starting
        /// dock. StartSequence resets it to false.
        /// </summary>
        public bool VehiclePlacedInInventory
        {
            get { return _vehiclePlacedInInventory; }
            set { _vehiclePlacedInInventory = value; }
        }
        #endregion

        #region Internal Members
        private VehicleActor _draggedVehicle;
        private BuildingCarDockActorModule _draggedVehicleBuildingDockActorModule;
        private BuildingCarDock _startingDock;
        private BuildingCarDock _hoveredDock;
        /// <summary>
        /// Signed distance between the car and the grid plane, measured once in InitBeforeStart.
        /// Every frame the cursor is projected at this same height, so the car glides at the
        /// altitude it had when picked up.
        /// </summary>
        private float _draggedVehicleAltitudeAboveGrid;
        /// <summary>
        /// Set by _UpdateSequenceEndDrag before popping, so StopSequence knows the car was already
        /// placed and skips the restore path.
        /// </summary>
        private bool _dockComplete;
        private bool _vehiclePlacedInInventory;
        private CarDragHoverState _currentHoverState;
        private CarDragControlStyle _controlStyle;
        private bool _gamepadRequestDragEnd;
        private bool _gamepadRequestDragToWarehouse;
        private Vector3 _vehicleStartPosition;
        /// <summary>
        /// Empty anchor object parented to the shop. It is recreated on each StartSequence and
        /// destroyed in StopSequence.
        /// </summary>
        private GameObject _hoverContextualUIOrigin;
        private CarDragMenu _carDragMenu;
        private ICursor _cursorNavigator;
        /// <summary>
        /// Supplied by the caller. When false under Touch, the car follows the cursor until a tap
        /// ends the drag. When true, the next Touch update ends the drag at once.
        /// </summary>
        private bool _isDragging;
        private Action<CarDragHoverState> _hoverStateChangedEvent;

        /// <summary>
        /// Offset between the car and the grid point under the finger when the drag starts, so the
        /// car does not jump to the finger. For example, a car at (4,1,2) grabbed where the touch
        /// projects to (3,1,2) gives (1,0,0), and the car stays one unit to the side of the finger.
        /// </summary>
        Vector3 _draggedVehicleGridOffset = Vector3.zero;
        Vector2 _lastTouchPosition = Vector2.zero;

        /// <summary>
        /// Suppresses the focus and unfocus sounds on the first hover evaluation after
        /// InitBeforeStart.
        /// </summary>
        bool _firstHoverState = true;
        #endregion

        #region Public Members

        #region InitBeforeStart()
        /// <summary>
        /// Must run before StartSequence. If the car has no BuildingCarDockActorModule it returns
        /// before storing anything, so _draggedVehicle stays null (StopSequence clears it) and
        /// StartSequence then pops at once.
        /// </summary>
        public void InitBeforeStart(VehicleActor draggedVehicle, CarDragControlStyle controlStyle, Vector2 touchPosition, bool isDragging)
        {
            if(!draggedVehicle.TryGetFirstModule(out BuildingCarDockActorModule buildingDockActorModule))
            {
                return;
            }

            _isDragging = isDragging;
            _draggedVehicle = draggedVehicle;
			// A null starting dock means the car came from the warehouse. StartSequence,
			// StopSequence and _UpdateSequenceEndDrag all branch on this.
			_startingDock = buildingDockActorModule.CurrentDock;
            // The car is reparented under this sequence while it is dragged. Only the
            // Nothing/Dock_Locked case of EndDragFromDock parents it back to its starting dock.
            _draggedVehicle.transform.SetParent(transform);

            _controlStyle = controlStyle;

            _firstHoverState = true;

            if(_draggedVehicle != null)
            {
                _vehicleStartPosition = _draggedVehicle.gameObject.transform.position;
                _draggedVehicle.TryGetFirstModule(out _draggedVehicleBuildingDockActorModule);
            }
            else
            {
                _vehicleStartPosition = new Vector3(0, 0, 0);
            }

            // The drag menu is fetched once from the current game mode's
            // PerformanceShopMenuContainerModule and cached. If that lookup fails, the method logs
            // and returns before the altitude is measured.
            if (_carDragMenu == null)
			{
                if (!GameModeManager.Instance.CurrentGameMode.TryGetFirstModuleOfType(out PerformanceShopMenuContainerModule performanceShopModes))
				{
                    IDrasarioLogger.LogError<GCU3Tags.PerformanceShop.Sequence>(GetType().Name, "Couldn't retrieve PerformanceShopMenuContainerModule");
                    return;
				}

                PerformanceShopMenuContainer container = performanceShopModes.PrefabInstance;
                if (container == null)
					{
                    IDrasarioLogger.LogError<GCU3Tags.PerformanceShop.Sequence>(GetType().Name, "Couldn't retrieve prefab instance in PerformanceShopMenuContainerModule");
                    return;
                }

                _carDragMenu = container.CarDragMenu;
            }
            
            _carDragMenu.Initialize(_draggedVehicle, this);
            _carDragMenu.Show();
            // For example, a car resting half a unit above the grid plane stores 0.5 here.
            _draggedVehicleAltitudeAboveGrid = Shop.Grid.Plane.GetDistanceToPoint(_draggedVehicle.transform.position);
        }
        #endregion
        #region StartSequence()
        public override void StartSequence()
        {
            base.StartSequence();
            
            // && binds tighter than ||, so this pops when there is no car, or when a starting dock
            // exists and is locked. A warehouse car, whose dock is null, passes.
            if (_draggedVehicle == null || _startingDock != null && _startingDock.VehicleLocked)
            {
                Debug.Log("Cannot start a CarDragSequence with no car to drag, no starting dock, or with a locked car !");
                SelfPopSequence();
                return;
            }

            if (_startingDock != null)
            {
                UISoundManagerFMOD.Instance.PlayUIAction(UISoundAction.Car_DockSpaceLifted);
                // Frees the starting dock while the car is in the air. Either EndDragFromDock or
                // the cancel path of StopSequence assigns an actor to it again.
                _startingDock.DockedActor = null;
            }

            _dockComplete = false;
            _vehiclePlacedInInventory = false;

            _gamepadRequestDragEnd = false;
            _gamepadRequestDragToWarehouse = false;

            // Hides the cursor while the car is dragged
            if (Shop.CameraFreeRoam != null)
            {
                _cursorNavigator = Shop.CameraFreeRoam.Cursor;
                _cursorNavigator?.SetVisible(false, this);
            }

            // Keeps the car's facing direction but rebuilds its rotation with world up as the
            // reference, removing any roll.
            _draggedVehicle.transform.rotation = Quaternion.LookRotation(_draggedVehicle.transform.forward, Vector3.up);

            Shop.HideUI(UI.BuildPanel, true);
            Shop.HideUI(UI.Warehouse, true);

            // Destroys any leftover anchor before creating a new one, so repeated starts never
            // stack anchors.
            InstantiateHoverContextualMenu();

            // If a finger is already down under Touch control, the grab offset is computed
            // immediately and camera motion is blocked.
            if(_controlStyle == CarDragControlStyle.Touch && TouchDeviceInputManager.IsTouching(true))
            {
                StartDrag(TouchDeviceInputManager.GetTouchPosition(0));
            }
            _carDragMenu.Show();

            // Paired with the unsubscription in StopSequence. OnTap can end the drag.
            TouchDeviceInputManager.Instance.TapEvent += OnTap;
        }
        #endregion
        #region StopSequence()
        public override void StopSequence()
        {
            // Hide UI
            if (Shop.CameraFreeRoam != null)
            {
                // Releases the motion block that StartDrag added, so the free-roam camera can move
                // again.
                Shop.CameraFreeRoam.RemoveMotionPreventer(this);
            }

            _carDragMenu.Hide();

            DestroyHoverContextualMenu();

            Shop.ShowUI(UI.BuildPanel, true);
            Shop.ShowUI(UI.Warehouse, true);

            // This is the cancel path, reached when the drag was not finished by
            // _UpdateSequenceEndDrag. A dock-origin car returns to its dock unless it was placed
            // in inventory, and a warehouse-origin car has its withdrawal cancelled.
            if (!_dockComplete)
            {
                if (_startingDock != null)
                {
                    if(!_vehiclePlacedInInventory)
                        _startingDock.DockedActor = _draggedVehicle;
                }
                else // From the warehouse
                {
                    if (_draggedVehicle != null)
                        Shop.Warehouse.WithdrawCanceled(_draggedVehicle);
                }
            }
            else
            {
                SetCursorPositionToVehicle(_draggedVehicle);
            }

            // The dropped and locked-down sounds play only when the car started in a dock and now
            // has a current dock. Every other outcome plays the closed sound.
            if (_startingDock == null || _draggedVehicle == null || _draggedVehicleBuildingDockActorModule == null || _draggedVehicleBuildingDockActorModule.CurrentDock == null)
            {
                UISoundManagerFMOD.Instance.PlayUIAction(UISoundAction.Car_DockSpaceClosed);
            }
            else 
            {
                UISoundManagerFMOD.Instance.PlayUIAction(UISoundAction.Car_DockSpaceLockedDown);
                UISoundManagerFMOD.Instance.PlayUIAction(UISoundAction.Car_DockSpaceDropped);
            }

            // Clearing these references means that a later StartSequence without a new
            // InitBeforeStart pops itself at once.
            _currentHoverState = CarDragHoverState.Nothing;
            _draggedVehicle = null;
            _startingDock = null;
            _hoveredDock = null;

            _hoverStateChangedEvent = null;

            TouchDeviceInputManager.Instance.TapEvent -= OnTap;

            // Shows the cursor again using the same owner that hid it in StartSequence.
            _cursorNavigator?.SetVisible(true, this);
            _cursorNavigator = null;
		}
        #endregion

        /// <summary>
        /// Pausing is not supported: the sequence pops itself instead. Because _dockComplete is
        /// still false, StopSequence returns the car to where it came from.
        /// </summary>
        public override void PauseSequence()
        {
            SelfPopSequence();
        }

        #region UpdateSequence()
        /// <summary>
        /// Touch control follows the cursor or ends the drag depending on _isDragging. Stick
        /// control runs only while a main input device exists; otherwise nothing happens this
        /// frame.
        /// </summary>
        public override void UpdateSequence()
        {
            if (ControlStyle == CarDragControlStyle.Touch)
            {
                if (!_isDragging)
                {
                    TryCameraFollow(Shop.CameraFreeRoam.Camera.WorldToScreenPoint(_draggedVehicle.transform.position));

                    Vector2 cursorPosition = _cursorNavigator.GetCursorScreenPosition();
                    // The cursor is projected onto a plane at the stored altitude, then the grab
                    // offset is added to place the car.
                    _draggedVehicle.transform.position = _draggedVehicleGridOffset + Shop.Grid.ScreenPointToWorldPositionAboveGrid(cursorPosition, _draggedVehicleAltitudeAboveGrid);
                    
                    UpdateHovering();
                }
                else
                {
                    _UpdateSequenceEndDrag();
                }
            }
            else if (ControlStyle == CarDragControlStyle.Stick && InputManager.Instance.HasMainDevice)
            {
                if (_gamepadRequestDragEnd)
                {
                    _UpdateSequenceEndDrag();
                }
                else
                {
                    Vector2 cursorPosition = _cursorNavigator.GetCursorScreenPosition();
                    _draggedVehicle.transform.position = _draggedVehicleGridOffset + Shop.Grid.ScreenPointToWorldPositionAboveGrid(cursorPosition, _draggedVehicleAltitudeAboveGrid);

                    // The gamepad only uses the cursor while on the grid
                    if (!Shop.Grid.IsWorldPositionOnGrid(_draggedVehicle.transform.position))
                    {
                        // Clamps the car back onto the grid when the stick cursor pushes it past
                        // the edge.
                        _draggedVehicle.transform.position = Shop.Grid.GetClosestPositionOnGrid(_draggedVehicle.transform.position);
                    }

                    TryCameraFollow(Shop.CameraFreeRoam.Camera.WorldToScreenPoint(_draggedVehicle.transform.position));

                    UpdateHovering();
                }
            }
        }

        /// <summary>
        /// Resolves the drop according to where the car came from. _dockComplete must be set before
        /// the pop so that StopSequence does not undo the placement. The close-up check afterwards
        /// reads _draggedVehicleBuildingDockActorModule, which StopSequence leaves set, rather than
        /// _draggedVehicle, which it clears.
        /// </summary>
        private void _UpdateSequenceEndDrag()
        {
            bool playSound = false;

            if(_startingDock != null)
            {
                playSound = EndDragFromDock();
            }
            else
            {
                playSound = EndDragFromWarehouse();
            }

            _dockComplete = true;
            SelfPopSequence();

            if(playSound && CanForceCloseUpOnDragEnd())
            {
                _draggedVehicleBuildingDockActorModule.CurrentDock.ForceSelection();
            }
        }
        #endregion

        #region StartDrag
        /// <summary>
        /// Forces Touch style even when the drag began with the stick. It also records the grab
        /// offset and blocks camera motion until StopSequence.
        /// </summary>
        private void StartDrag(Vector2 touchPosition)
        {
            // Used so if we enter this method with the gamepad drag, we ensure the drag type can be converted.
            _controlStyle = CarDragControlStyle.Touch;
            _draggedVehicleGridOffset = _draggedVehicle.transform.position - Shop.Grid.ScreenPointToWorldPositionAboveGrid(touchPosition, _draggedVehicleAltitudeAboveGrid);

            if (Shop.CameraFreeRoam != null)
            {
                Shop.CameraFreeRoam.AddMotionPreventer(this);
            }
        }

        /// <summary>
        /// Casts a ray up to 50 units from the touch point. Control passes to touch only when the
        /// hit collider belongs to the dragged actor; other hits or misses are ignored.
        /// </summary>
        private void TryTranferToTouchControl(Vector2 touchPosition)
        {
            if(UnityEngine.Physics.Raycast(Shop.CameraFreeRoam.Camera.ScreenPointToRay(touchPosition), out RaycastHit raycastHit, 50))
            {
                // If the touch uprising is not done on the vehicle, simply ignore the call
                if(raycastHit.collider.gameObject.GetComponentInParent<IActor>() != _draggedVehicle)
                {
                    return;
                }

                _controlStyle = CarDragControlStyle.Touch;
                StartDrag(touchPosition);
            }
        }
        #endregion

        /// <summary>
        /// Returns true only if the car now has a dock, that dock's building is not a car park, the
        /// player may select buildings, and the shop is not in edition mode. The explicit bool cast
        /// uses Unity's object check, so a destroyed dock counts as none.
        /// </summary>
        private bool CanForceCloseUpOnDragEnd()
		{
			if(((bool)_draggedVehicleBuildingDockActorModule.CurrentDock) &&
				_draggedVehicleBuildingDockActorModule.CurrentDock.BuildingSaveData.BuildingCategory != BuildingCategory.CarPark &&
				PerformanceShopGameMode.Current.HasPermissions(PermissionFlags.SelectBuildings) && 
				!PerformanceShopGameMode.Current.IsInEdtion)
			{
                return true;
            }

            return false;
        }

        #region SetCursorPositionToVehicle()
        /// <summary>
        /// Returns without doing anything when the car, the shop or the cursor is missing.
        /// </summary>
        private void SetCursorPositionToVehicle(IActor draggedVehicle)
        {
            if (draggedVehicle == null || Shop == null)
            {
                return;
            }
            
            if (_cursorNavigator == null)
            {
                return;
            }

            Vector3 screenPosition = Shop.CameraFreeRoam.Camera.WorldToScreenPoint(_draggedVehicle.transform.position);
        }
        #endregion

        #region Hovering Detection
        /// <summary>
        /// Hovered docks are classified in priority order. A dock that can accept a car and whose
        /// building UID is allowed for cars is Dock_Empty. An occupied dock whose car can be
        /// grabbed is Dock_Occupied, or Dock_Occupied_SwapWarehouse when the drag came from the
        /// warehouse. Any other dock is Dock_Locked, and a cell without a dock is Nothing.
        /// </summary>
        private void UpdateHovering()
        {
            BuildingCarDock previousHoveredDock = _hoveredDock;

            // We reset the hovered Dock at each update
            _hoveredDock = null;

            // Keeps a trace of the state before the update, to detect change of state and call the event
            CarDragHoverState previousHoverState = _currentHoverState;

            // The car is projected onto the grid plane first, so its drag altitude does not affect
            // which cell is looked up.
            GridCell hoveredCell = Shop.Grid.GetCellAtPosition(PlaneExtensions.GetClosestPlanePoint(Shop.Grid.Plane, _draggedVehicle.transform.position));
            if (hoveredCell != null && hoveredCell.Occupant is BuildingCarDock)
            {
                _hoveredDock = hoveredCell.Occupant as BuildingCarDock;
                bool isBuildingUIDAllowed = Shop.IsBuildingUIDAllowedForCar(_hoveredDock);
                // An empty dock whose building UID is not allowed for cars falls through to
                // Dock_Locked.
                if (_hoveredDock.CanDockVehicle() && isBuildingUIDAllowed)
                {
                    _currentHoverState = CarDragHoverState.Dock_Empty;
                }
                else if (_hoveredDock.DockedActor != null && _hoveredDock.CanVehicleBeGrabbed())
                {
                    if (_startingDock != null)
                    {
                        _currentHoverState = CarDragHoverState.Dock_Occupied;
                    }
                    else
                    {
                        _currentHoverState = CarDragHoverState.Dock_Occupied_SwapWarehouse;
                    }
                }
                else
                {
                    _currentHoverState = CarDragHoverState.Dock_Locked;
                }
            }
            else
            {
                _currentHoverState = CarDragHoverState.Nothing;
            }

            // This triggers only if we breach from one dock to an other, or from a dock to nothingness
            if(previousHoverState != _currentHoverState || previousHoveredDock != _hoveredDock)
            {
                if(!_firstHoverState && previousHoverState != _currentHoverState)
                {
                    // Unfocus sound for Nothing or Locked, focus sound for any dock that accepts
                    // the drop.
                    switch(_currentHoverState)
                    {
                        case CarDragHoverState.Nothing:
                        case CarDragHoverState.Dock_Locked:
                            UISoundManagerFMOD.Instance.PlayUIAction(UISoundAction.Car_DockSpaceUnfocused);
                            break;
                        case CarDragHoverState.Dock_Empty:
                        case CarDragHoverState.Dock_Occupied:
                        case CarDragHoverState.Dock_Occupied_SwapWarehouse:
                            UISoundManagerFMOD.Instance.PlayUIAction(UISoundAction.Car_DockSpaceFocused);
                            break;
                    }
                }
                OnHoverStateChanged(previousHoverState, previousHoveredDock);
            }

            _firstHoverState = false;
        }
        #endregion

        #region Event Systems
        /// <summary>
        /// The subscribers receive only the new state, and only when it differs from the previous
        /// one.
        /// </summary>
        private void OnHoverStateChanged(CarDragHoverState previousState, BuildingCarDock previousDock)
        {
            bool dockHasChanged = _hoveredDock != previousDock;

            if (_hoverStateChangedEvent != null && previousState != _currentHoverState)
            {
                _hoverStateChangedEvent(_currentHoverState);
            }
        }
        #endregion

        #region Ending Drags
        /// <summary>
        /// Returns true when the car ends somewhere other than its starting dock. Dropping back
        /// onto the starting dock, which was emptied at start and so reads as Dock_Empty, returns
        /// false.
        /// </summary>
        private bool EndDragFromDock()
        {
            bool carMoved = false;

            if(_gamepadRequestDragToWarehouse)
            {
                _currentHoverState = CarDragHoverState.Warehouse;
            }

            switch(_currentHoverState)
            {
                case CarDragHoverState.Nothing:
                case CarDragHoverState.Dock_Locked:
                {
                    // On Nothing or a locked dock, the car goes back to its starting dock and is
                    // reparented there.
                    _startingDock.DockedActor = _draggedVehicle;
                    _draggedVehicle.transform.SetParent(_startingDock.transform);
                    break;
                }
                case CarDragHoverState.Dock_Occupied:
                case CarDragHoverState.Dock_Occupied_SwapWarehouse:
                {
                    // The occupant moves to the starting dock before control falls into Dock_Empty
                    // to place the dragged car. For example, car X from dock A dropped on dock B
                    // holding car Y leaves Y in A and X in B, and returns true.
                    VehicleActor swappedCar = _hoveredDock.DockedActor;
                    _hoveredDock.DockedActor = null;
                    _startingDock.DockedActor = swappedCar;
                    goto case CarDragHoverState.Dock_Empty; //Fallthrough
                }
                case CarDragHoverState.Dock_Empty:
                {
                    _hoveredDock.DockedActor = _draggedVehicle;
                    if(_hoveredDock != _startingDock)
                    { 
                        carMoved = true;
                    }
                    break;
                }
                // This state is set only by the gamepad warehouse request at the top of this
                // method; UpdateHovering never produces it.
                case CarDragHoverState.Warehouse:
                    Shop.Warehouse.DepositVehicle(_draggedVehicle, false);
                    carMoved = true;
                    break;
            }

            return carMoved;
        }

        /// <summary>
        /// Returns whether a car left the warehouse for a dock. Nothing, Locked and Warehouse all
        /// cancel the withdrawal; an occupied dock swaps cars with the warehouse; an empty dock
        /// reports whatever WithdrawVehicle returns.
        /// </summary>
        private bool EndDragFromWarehouse()
        {
            bool carMoved = false;
            
            if (_gamepadRequestDragToWarehouse)
            {
                _currentHoverState = CarDragHoverState.Warehouse;
            }

            switch (_currentHoverState)
            {
                case CarDragHoverState.Nothing:
                case CarDragHoverState.Dock_Locked:
                case CarDragHoverState.Warehouse:
                {
                    Shop.Warehouse.WithdrawCanceled(_draggedVehicle);
                    break;
                }
                case CarDragHoverState.Dock_Occupied:
                case CarDragHoverState.Dock_Occupied_SwapWarehouse:
                {
                    Shop.Warehouse.SwapVehicles(_draggedVehicle, _hoveredDock.DockedActor);
                    carMoved = true;
                    break;
                }
                case CarDragHoverState.Dock_Empty:
                {
                    carMoved = Shop.Warehouse.WithdrawVehicle(_draggedVehicle, _hoveredDock);
                    break;
                }
            }

            return carMoved;
        }
        #endregion

        #region Camera Follow
        private void TryCameraFollow(Vector2 touchPosition)
        {
        }
        #endregion

        #region Hover Contextual Menu
        /// <summary>
        /// Parenting with worldPositionStays set to false keeps the anchor's default local
        /// transform relative to the shop.
        /// </summary>
        private void InstantiateHoverContextualMenu()
        {
            DestroyHoverContextualMenu();

            _hoverContextualUIOrigin = new GameObject("ContextualUIAnchor");
            _hoverContextualUIOrigin.transform.SetParent(Shop.transform, false);
        }

        private void DestroyHoverContextualMenu()
        {
            if(_hoverContextualUIOrigin != null)
            {
                Destroy(_hoverContextualUIOrigin);
                _hoverContextualUIOrigin = null;
            }
        }
        #endregion

        /// <summary>
        /// In non-dragging mode any tap ends the drag wherever it lands, whatever the control
        /// style, because the subscription is made for every style.
        /// </summary>
        private void OnTap(Vector2 position)
        {
            if (!_isDragging)
            {
                _UpdateSequenceEndDrag();
            }
        }

        #endregion
    }
}

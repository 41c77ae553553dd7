/*
 * Turns raw multi-touch events into pedal, handbrake and steering input for a vehicle, and tells
 * listeners which on-screen controls to show and where they are. Initialize builds the six control
 * handlers and adds the four vehicle action controllers. RegisterHandlers attaches the handlers to
 * those controllers, and TryConnectToInputs subscribes OnTouch to the touch manager. Each touch
 * then passes through pressure and drag bookkeeping, the handbrake swipe check, the active
 * steering handler and finally pedal acquisition. The shared state is the finger-id-per-control
 * array and the zone grid that ChangeLayout hands to the active steering handler, which
 * GetControlFromPosition then reads.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.Core.Inputs;
using Drasario.Core.Platforms;
using Drasario.Game.Actor;
using Drasario.Game.Actor.Controller;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Game;
using Drasario.Vehicle;
using UnityEngine;

namespace Drasario.Racing.Controller
{
	/// <summary>
	/// Built with its owning GameController and settings; every handler created in Initialize is
	/// given a reference to this module.
	/// </summary>
	public sealed class TouchVehicleControllerModule : IControllerModule
	{
		/// <summary>
		/// Values double as indexes into the finger-id array and _displayControls. Count is the
		/// length of both, the "no control" result of GetControlFromUId and the "no pedal yet"
		/// marker in _lastPedalControl.
		/// </summary>
		public enum Control : byte
		{
			Accelerator,
			Brake,
			SteerLeft,
			SteerRight,
			Handbrake,
			VirtualWheel,
			Count
		}

		public enum SteeringControlType : byte
		{
			Accelerometer,
			TouchArrows,
			VirtualWheel
		}

		/// <summary>
		/// Second index of the _controls grid; _count sizes that dimension.
		/// </summary>
		public enum VerticalZone : byte
		{
			Top,
			Bottom,
			_count
		}

		TouchVehicleControllerModuleSettings _settings;

		private SteeringControlType _steeringControlType;
		/// <summary>
		/// The setter removes the old handler from the steering controller before the field
		/// changes, so the removal still targets the old type. It then adds the new handler,
		/// recomputes relative mode and rebuilds the layout, which also clears every finger
		/// assignment. If no steering controller is found, the type stays unchanged.
		/// </summary>
		public SteeringControlType CurrentSteeringControlType
		{
			get
			{
				return _steeringControlType;
			}
			set
			{
				if (_steeringControlType != value)
				{
					if (ParentGameController.TryGetActionController(out VehicleSteeringController steeringController))
					{
						steeringController.TryRemoveSteeringControlHandler(GetSteeringControlHandler(_steeringControlType));
						_steeringControlType = value;
						steeringController.TryAddSteeringControlHandler(GetSteeringControlHandler(_steeringControlType));
						// Relative pedal mode only applies with the virtual wheel and manual
						// acceleration, meaning the auto-acceleration flag is off.
						_useRelativeManualMode = _steeringControlType == SteeringControlType.VirtualWheel && !ParentGameController.IsUsingConfigFlag<AutoAccelerationConfigFlag>();
						ChangeLayout();
					}
					else
					{
						IDrasarioLogger.LogError<RacingTags>(" Couldn't find a VehicleSteeeringController in the GameController. Can't change SteeringControlType.");
					}
				}
			}
		}

		TouchArrowsSteeringControlHandler _touchArrowsSteeringHandler;
		AccelerometerSteeringControlHandler _accelerometerSteeringHandler;
		VirtualWheelSteeringControlHandler _virtualWheelSteeringHandler;
		TouchGearboxControlHandler _touchGearboxControlHandler;
		TouchEngineControlHandler _touchEngineControlHandler;
		TouchBrakeControlHandler _touchBrakeControlHandler;

		public TouchVehicleControllerModuleSettings Settings => _settings;

		RaceMode _raceMode;

		//Touch management
		int[] _controlsInputId = new int[6];
		/// <summary>
		/// Together with Input.touchPressureSupported, this gates both storing and reading
		/// pressure; it is only assigned in On3DTouchUseChanged.
		/// </summary>
		bool _use3DTouch;
		/// <summary>
		/// Latest pressure per finger id, overwritten on each touch event for that finger.
		/// </summary>
		Dictionary<int, float> _pressure = new Dictionary<int, float>();
		/// <summary>
		/// First index is the HorizontalZone cast to int, second the VerticalZone; each cell holds
		/// the Control that a touch there acquires.
		/// </summary>
		Control[,] _controls = new Control[3, (int)VerticalZone._count];
		/// <summary>
		/// Per finger, the drag accumulated since its touch began, reset to zero when the touch
		/// ends; Handbrake compares its magnitude with HandbrakeDistanceThreshold.
		/// </summary>
		Dictionary<int, Vector2> _distances = new Dictionary<int, Vector2>();
		/// <summary>
		/// The pedal most recently acquired. Count keeps TryAcquireNewPedalsInput on absolute zones
		/// until the first pedal touch.
		/// </summary>
		Control _lastPedalControl = Control.Count;
		/// <summary>
		/// Position of the touch that acquired _lastPedalControl; relative mode measures vertical
		/// travel from this point.
		/// </summary>
		Vector2 _lastPedalReferencePoint = Vector2.zero;
		bool _useRelativeManualMode = false;

		//Wheel events
		event Action<Control, Vector2> _updateControlPositionEvent;
		/// <summary>
		/// The add accessor removes the delegate before adding it, so subscribing the same handler
		/// twice still leaves one subscription that fires once.
		/// </summary>
		public event Action<Control, Vector2> UpdateControlPositionEvent
		{
			add
			{
				_updateControlPositionEvent -= value;
				_updateControlPositionEvent += value;
			}
			remove
			{
				_updateControlPositionEvent -= value;
			}
		}

		/// <summary>
		/// Gates ShowControl. TryEnableModule and race start set it, and race finish clears it.
		/// </summary>
		bool _canShowControls;

		event Action<Control, bool> _showControlEvent;
		public event Action<Control, bool> ShowControlEvent
		{
			add
			{
				_showControlEvent -= value;
				_showControlEvent += value;
			}
			remove
			{
				_showControlEvent -= value;
			}
		}

		/// <summary>
		/// Visibility requested per Control through RequestControlShown; the Manage*Display methods
		/// read it when a commit callback fires.
		/// </summary>
		bool[] _displayControls = new bool[(byte)Control.Count];

		#region CORE
		public TouchVehicleControllerModule(GameController parentGameController, TouchVehicleControllerModuleSettings settings) : base(parentGameController)
		{
			_settings = settings;
		}

		/// <summary>
		/// After this call the module cannot be used, because Reset, OnTouch and the display
		/// methods dereference the arrays and handlers nulled here.
		/// </summary>
		public override void Delete()
		{
			if (_raceMode != null)
			{
				_raceMode.RaceStarted -= OnRaceStarted;
				_raceMode.RaceFinished -= OnRaceFinished;
				_raceMode = null;
			}

			_settings = null;
			_displayControls = null;

			if (_accelerometerSteeringHandler != null)
			{
				_accelerometerSteeringHandler.Delete();
				_accelerometerSteeringHandler = null;
			}
			if (_touchArrowsSteeringHandler != null)
			{
				_touchArrowsSteeringHandler.Delete();
				_touchArrowsSteeringHandler = null;
			}
			if (_virtualWheelSteeringHandler != null)
			{
				_virtualWheelSteeringHandler.Delete();
				_virtualWheelSteeringHandler = null;
			}
			if (_touchGearboxControlHandler != null)
			{
				_touchGearboxControlHandler.Delete();
				_touchGearboxControlHandler = null;
			}
			if (_touchEngineControlHandler != null)
			{
				_touchEngineControlHandler.Delete();
				_touchEngineControlHandler = null;
			}
			if (_touchBrakeControlHandler != null)
			{
				_touchBrakeControlHandler.Delete();
				_touchBrakeControlHandler = null;
			}

			//Touch management
			_controlsInputId = null;
			_pressure = null;
			_controls = null;
			_updateControlPositionEvent = null;
			_showControlEvent = null;

			// The unsubscribe is skipped when no touch manager instance exists.
			if (BaseSceneSingleton<TouchDeviceInputManager, SingletonNotAutoCreatable>.HasInstance)
			{
				BaseSceneSingleton<TouchDeviceInputManager, SingletonNotAutoCreatable>.Instance.MultiTouchEvent -= OnTouch;
			}

			base.Delete();
		}

		/// <summary>
		/// The handlers must exist before ChangeLayout, which calls the active handler, and before
		/// RegisterHandlers and TryEnableModule use them. The action controllers go into the
		/// caller's set, which is where TryGetActionController later looks for them.
		/// </summary>
		public override void Initialize(GameController.ModulesInitializationParameters initializationParameters, ref HashSet<IActionController> actionControllers)
		{
			_touchArrowsSteeringHandler = new TouchArrowsSteeringControlHandler(this);
			_accelerometerSteeringHandler = new AccelerometerSteeringControlHandler(this);
			_virtualWheelSteeringHandler = new VirtualWheelSteeringControlHandler(this);
			_touchEngineControlHandler = new TouchEngineControlHandler(this);
			_touchBrakeControlHandler = new TouchBrakeControlHandler(this);
			_touchGearboxControlHandler = new TouchGearboxControlHandler(this);

			actionControllers.Add(new VehicleSteeringController());
			actionControllers.Add(new VehicleEngineController());
			actionControllers.Add(new VehicleBrakeController());
			actionControllers.Add(new VehicleGearBoxController());

			// The result is null when the current mode is not a RaceMode; race events are then not
			// hooked, and visibility depends only on TryEnableModule.
			_raceMode = BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.CurrentGameMode as RaceMode;

			if (_raceMode != null)
			{
				_raceMode.RaceStarted += OnRaceStarted;
				_raceMode.RaceFinished += OnRaceFinished;
			}

			// Assigned to the field rather than the property, so no handler swap runs here;
			// RegisterHandlers(true) attaches the steering handler later.
			_steeringControlType = _settings.DefaultSteeringControlType;

			ChangeLayout();
		}

		/// <summary>
		/// Enable and disable mirror each other; any controller that is not found is skipped
		/// silently. Steering uses the current type, so a type change in between must go through
		/// the property, which moves the registration itself.
		/// </summary>
		public override void RegisterHandlers(bool enable)
		{
			if (enable)
			{
				if (ParentGameController.TryGetActionController(out VehicleEngineController engineController))
				{
					engineController.TryAddEngineControlHandler(_touchEngineControlHandler);
				}

				if (ParentGameController.TryGetActionController(out VehicleBrakeController brakeController))
				{
					brakeController.TryAddBrakeControlHandler(_touchBrakeControlHandler);
				}

				if (ParentGameController.TryGetActionController(out VehicleSteeringController steeringController))
				{
					steeringController.TryAddSteeringControlHandler(GetSteeringControlHandler(_steeringControlType));
				}

				if (ParentGameController.TryGetActionController(out VehicleGearBoxController gearBoxController))
				{
					gearBoxController.TryAddGearboxControlHandler(_touchGearboxControlHandler);
				}
			}
			else
			{
				if (ParentGameController.TryGetActionController(out VehicleEngineController engineController))
				{
					engineController.TryRemoveEngineControlHandler(_touchEngineControlHandler);
				}

				if (ParentGameController.TryGetActionController(out VehicleBrakeController brakeController))
				{
					brakeController.TryRemoveBrakeControlHandler(_touchBrakeControlHandler);
				}

				if (ParentGameController.TryGetActionController(out VehicleSteeringController steeringController))
				{
					steeringController.TryRemoveSteeringControlHandler(GetSteeringControlHandler(_steeringControlType));
				}

				if (ParentGameController.TryGetActionController(out VehicleGearBoxController gearBoxController))
				{
					gearBoxController.TryRemoveGearboxControlHandler(_touchGearboxControlHandler);
				}
			}
		}

		/// <summary>
		/// Flags are read from the given config rather than from the parent controller. The wheel
		/// sits on the left unless the symmetric-input flag is present. ChangeLayout then clears
		/// all finger assignments.
		/// </summary>
		public override void ApplyConfig(GameControllerConfig config)
		{
			if (_steeringControlType == SteeringControlType.VirtualWheel)
			{
				_useRelativeManualMode = !config.HasConfigFlag<AutoAccelerationConfigFlag>();
				_virtualWheelSteeringHandler.IsVirtualSteeringOnLeft = !config.HasConfigFlag<SymetricInputConfigFlag>();
			}
            else
            {
				_useRelativeManualMode = false;
			}

			ChangeLayout();
		}

		/// <summary>
		/// Only the pedal and handbrake finger slots are cleared here; the steering slots keep
		/// their ids. Resetting _lastPedalControl sends the next pedal touch back to absolute
		/// zones.
		/// </summary>
		public override void Reset()
		{
			_touchEngineControlHandler.Reset();
			_touchBrakeControlHandler.Reset();

			//Touch management
			_controlsInputId[(byte)Control.Accelerator] = -1;
			_controlsInputId[(byte)Control.Brake] = -1;
			_controlsInputId[(byte)Control.Handbrake] = -1;

			//Gearbox
			_touchGearboxControlHandler.Reset();

			//Steering
			_accelerometerSteeringHandler.Reset();
			_virtualWheelSteeringHandler.Reset();
			_touchArrowsSteeringHandler.Reset();
			_lastPedalControl = Control.Count;
		}

		/// <summary>
		/// Switches all six handlers and control visibility together; the return value comes from
		/// the base implementation.
		/// </summary>
		public override bool TryEnableModule(bool enable)
		{
			_canShowControls = enable;

			_touchArrowsSteeringHandler.IsSteeringHandlerEnabled = enable;
			_accelerometerSteeringHandler.IsSteeringHandlerEnabled = enable;
			_virtualWheelSteeringHandler.IsSteeringHandlerEnabled = enable;
			_touchGearboxControlHandler.IsGearboxHandlerEnabled = enable;
			_touchEngineControlHandler.IsEngineHandlerEnabled = enable;
			_touchBrakeControlHandler.IsBrakeHandlerEnabled = enable;

			return base.TryEnableModule(enable);
		}

		public override void ChangeDevice(UnityEngine.InputSystem.InputDevice inputDevice, bool changeDeviceId = false)
		{
			//Don't need a device (touch...)
		}
		#endregion

		#region USER INPUTS CALLBACKS
		/// <summary>
		/// Returns 1 (full pressure) when pressure is unsupported, 3D touch is off, or the
		/// control's finger has no stored pressure, for example when its id is -1. Brake and
		/// accelerator map the raw pressure through their settings curves; other controls get the
		/// raw value.
		/// </summary>
		public float GetPressure(Control control)
		{
			if (Input.touchPressureSupported && _use3DTouch)
			{
				int uid = _controlsInputId[(byte)control];
				if (_pressure.ContainsKey(uid))
				{
					if (control == Control.Brake)
					{
						return _settings.HapticBrakeCurve.Evaluate(_pressure[uid]);
					}

					if (control == Control.Accelerator)
					{
						return _settings.HapticGasPedalCurve.Evaluate(_pressure[uid]);
					}

					return _pressure[uid];
				}

				return 1.0f;
			}

			return 1.0f;
		}

		public IControllerModule GetParentModule()
		{
			return this;
		}

		/// <summary>
		/// Hides the accelerator when a different engine handler committed or engine control is
		/// disabled; otherwise it shows or hides it as requested.
		/// </summary>
		public void OnEnginePedalPositionCommitted(IEngineControlHandler committedHandler, bool isEngineControlEnabled)
		{
			if (committedHandler != _touchEngineControlHandler || !isEngineControlEnabled)
			{
				ShowControl(Control.Accelerator, false);
				return;
			}

			ManageEnginePedalControlDisplay();
		}

		/// <summary>
		/// Same rule as the engine callback, applied to the brake pedal.
		/// </summary>
		public void OnBrakingPedalPositionCommitted(IBrakeControlHandler committedHandler, bool isBrakingControlEnabled)
		{
			if (committedHandler != _touchBrakeControlHandler || !isBrakingControlEnabled)
			{
				ShowControl(Control.Brake, false);
				return;
			}

			ManageBrakingPedalControlDisplay();
		}

		/// <summary>
		/// Same rule, applied to the handbrake control.
		/// </summary>
		public void OnHandbrakeCommitted(IBrakeControlHandler committedHandler, bool isBrakingControlEnabled)
		{
			if (committedHandler != _touchBrakeControlHandler || !isBrakingControlEnabled)
			{
				ShowControl(Control.Handbrake, false);
				return;
			}

			ManageHandbrakeControlDisplay();
		}

		/// <summary>
		/// Hides the wheel when asked; otherwise its visibility follows the recorded request.
		/// </summary>
		public void OnSteeringCommited(bool showSteeringControl)
		{
			if (!showSteeringControl)
			{
				ShowControl(Control.VirtualWheel, false);
				return;
			}
			ManageSteeringControlDisplay();
		}

		/// <summary>
		/// Same pattern for an individual steering arrow, keyed by the given control.
		/// </summary>
		public void OnTouchArrowCommited(Control control, bool showSteeringArrow)
		{
			if (!showSteeringArrow)
			{
				ShowControl(control, false);
				return;
			}
			ManageTouchArrowControlDisplay(control);
		}
		#endregion

		/// <summary>
		/// Example with TouchArrows, SteeringZoneSize 0.2 and a 1000×500 screen: the point (500,
		/// 100) has x between 200 and 800, so it is Center, and y is below 250, so it is Bottom;
		/// the result is _controls[Center, Bottom].
		/// </summary>
		public Control GetControlFromPosition(Vector2 position)
		{
			IBaseSteeringControlHandler.HorizontalZone horizontalZone = GetHorizontalTouchZone(position);
			VerticalZone verticalZone = GetVerticalTouchZone(position);
			return _controls[(int)horizontalZone, (int)verticalZone];
		}

		/// <summary>
		/// Scans in enum order, so if one finger holds several controls the first match wins
		/// (Accelerator first); Count means the finger holds none.
		/// </summary>
		public Control GetControlFromUId(int uid)
		{
			for (Control i = Control.Accelerator; i < Control.Count; i++)
			{
				if (_controlsInputId[(byte)i] == uid)
				{
					return i;
				}
			}

			return Control.Count;
		}

		public int GetPedalUID(Control control)
		{
			return _controlsInputId[(byte)control];
		}

		public void SetControlsInputId(Control control, int uid)
		{
			_controlsInputId[(byte)control] = uid;
		}

		public void UpdateControlPosition(Control control, Vector2 position)
		{
			_updateControlPositionEvent?.Invoke(control, position);
		}

		public void RequestControlShown(Control control, bool show)
		{
			_displayControls[(byte)control] = show;
		}

        #region TOUCH INPUT
        /// <summary>
        /// The order matters. Pressure and drag are stored first, so later steps see this event's
        /// values. Handbrake runs before HandlePedals, so a brake finger that has just been turned
        /// into a handbrake finger reaches HandlePedals unowned and goes through pedal acquisition
        /// again, where TryAcquireNewBrakeInput returns early while the brake handler reports
        /// handbraking.
        /// </summary>
        void OnTouch(TouchData data)
		{
			StorePressure(data);
			UpdateDistances(data);

			if (_settings.IsHandbrakeEnabled)
			{
				Handbrake(data);
			}

			switch (_steeringControlType)
			{
				case SteeringControlType.TouchArrows:
					_touchArrowsSteeringHandler.OnTouch(data);
					break;
				case SteeringControlType.VirtualWheel:
					_virtualWheelSteeringHandler.OnTouch(data);
					break;
				case SteeringControlType.Accelerometer:
					//No data
					break;
				default:
					Debug.LogError("No steering control handler enabled");
					break;
			}

			HandlePedals(data);
		}
        #endregion

        /// <summary>
        /// Returns false when no touch manager exists, so the caller knows input is not connected.
        /// </summary>
        protected override bool TryConnectToInputs()
        {
            if (BaseSceneSingleton<TouchDeviceInputManager, SingletonNotAutoCreatable>.Instance != null)
			{
				BaseSceneSingleton<TouchDeviceInputManager, SingletonNotAutoCreatable>.Instance.MultiTouchEvent += OnTouch;

				return true;
			}
			
			return false;
		}

        protected override bool TryDisconnectFromInputs()
        {
            if (BaseSceneSingleton<TouchDeviceInputManager, SingletonNotAutoCreatable>.HasInstance)
			{
				BaseSceneSingleton<TouchDeviceInputManager, SingletonNotAutoCreatable>.Instance.MultiTouchEvent -= OnTouch;

				return true;
			}
			
			return false;
		}

		/// <summary>
		/// Logs and returns null for a type it does not handle.
		/// </summary>
		public ISteeringControlHandler GetSteeringControlHandler(SteeringControlType steeringControlType)
        {
            switch (steeringControlType)
            {
				case SteeringControlType.Accelerometer:
					return _accelerometerSteeringHandler;
				case SteeringControlType.TouchArrows:
					return _touchArrowsSteeringHandler;
				case SteeringControlType.VirtualWheel:
					return _virtualWheelSteeringHandler;
				default:
					Drasario.Common.Logger.LogError(GetType().ToString(), "steeringControlType not managed : " + steeringControlType.ToString());
					return null;
			}
        }

		#region Layout management
		/// <summary>
		/// useManual comes from the parent controller's flags, and an unknown steering type throws.
		/// Every finger slot is cleared afterwards, so no finger keeps a control from the previous
		/// layout; pedal fingers are picked up again on their next Moved or Stationary event.
		/// </summary>
		void ChangeLayout()
		{
			bool useManual = !ParentGameController.IsUsingConfigFlag<AutoAccelerationConfigFlag>();

			if (_steeringControlType == SteeringControlType.TouchArrows)
			{
				_touchArrowsSteeringHandler.ChangeLayout(_controls, useManual);
			}
			else if (_steeringControlType == SteeringControlType.Accelerometer)
			{
				_accelerometerSteeringHandler.ChangeLayout(_controls, useManual);
			}
			else if (_steeringControlType == SteeringControlType.VirtualWheel)
			{
				_virtualWheelSteeringHandler.ChangeLayout(_controls, useManual);
			}
			else
			{
				throw new System.NotImplementedException();
			}

			//Reset controls UIDs
			for (int i = 0; i < _controlsInputId.Length; ++i)
			{
				_controlsInputId[i] = -1;
			}
		}
		#endregion

		#region Various controls
		/// <summary>
		/// Keeps only the latest pressure for each finger.
		/// </summary>
		void StorePressure(TouchData data)
		{
			if (!Input.touchPressureSupported || !_use3DTouch)
			{
				return;
			}
			if (_pressure.ContainsKey(data.FingerId))
			{
				_pressure[data.FingerId] = data.Pressure;
			}
			else
			{
				_pressure.Add(data.FingerId, data.Pressure);
			}
		}

		/// <summary>
		/// Example: Began stores that event's delta, then Moved deltas (3,4) and (6,8) are added,
		/// so the total includes (9,12), which has magnitude 15 when Began's delta is zero. Ended
		/// or Canceled zero the entry instead of removing it, and the next Began for that id
		/// overwrites it.
		/// </summary>
		void UpdateDistances(TouchData data)
		{
			if (data.Phase == TouchPhase.Began)
			{
				if (_distances.ContainsKey(data.FingerId))
				{
					_distances[data.FingerId] = data.DeltaPosition;
				}
				else
				{
					_distances.Add(data.FingerId, data.DeltaPosition);
				}
			}
			else if (data.Phase == TouchPhase.Moved || data.Phase == TouchPhase.Stationary)
			{
				if (_distances.ContainsKey(data.FingerId))
				{
					_distances[data.FingerId] += data.DeltaPosition;
				}
			}
			else if (data.Phase == TouchPhase.Ended || data.Phase == TouchPhase.Canceled)
			{
				if (_distances.ContainsKey(data.FingerId))
				{
					_distances[data.FingerId] = Vector2.zero;
				}
			}
		}

		/// <summary>
		/// Began acquires from the touched zone, and Ended or Canceled frees whichever pedal the
		/// finger held. Moved or Stationary first lets an unowned finger slide into a pedal, then
		/// either frees an owned pedal when ShouldStopPedal says so or reports its position. The
		/// handbrake slot is released only in Handbrake.
		/// </summary>
		void HandlePedals(TouchData data)
		{
			switch (data.Phase)
			{
				case TouchPhase.Began:
					TryAcquireNewPedalsInput(data);
					break;

				case TouchPhase.Ended:
				case TouchPhase.Canceled:
					int uidToBeRemoved = data.FingerId;

					if (_controlsInputId[(byte)Control.Accelerator] == uidToBeRemoved)
					{
						StopPedal(Control.Accelerator);
					}

					if (_controlsInputId[(byte)Control.Brake] == uidToBeRemoved)
					{
						StopPedal(Control.Brake);
					}
					break;

				case TouchPhase.Stationary:
				case TouchPhase.Moved:
					int uid = data.FingerId;

					if (_controlsInputId[(byte)Control.Accelerator] != uid && _controlsInputId[(byte)Control.Brake] != uid)
					{
						TryAcquireNewPedalsInput(data);
					}

					if (_controlsInputId[(byte)Control.Accelerator] == uid)
					{
						if (ShouldStopPedal(Control.Accelerator, data))
						{
							StopPedal(Control.Accelerator);
						}
						else
						{
							_updateControlPositionEvent?.Invoke(Control.Accelerator, data.Position);
						}
					}

					if (_controlsInputId[(byte)Control.Brake] == uid)
					{
						if (ShouldStopPedal(Control.Brake, data))
						{
							StopPedal(Control.Brake);
						}
						else
						{
							_updateControlPositionEvent?.Invoke(Control.Brake, data.Position);
						}
					}
					break;

				default:
					Debug.LogError("Unknown TouchPhase!");
					break;
			}
		}

		/// <summary>
		/// Relative acquisition applies only once a pedal has been taken. Before that, the zone
		/// decides, and touches outside pedal zones are ignored.
		/// </summary>
		void TryAcquireNewPedalsInput(TouchData data)
		{
			Control zone = GetControlFromPosition(data.Position);

			if (_useRelativeManualMode && _lastPedalControl != Control.Count)
			{
				AcquireRelativePedals(zone, data);
			}
            else
            {
				if (zone == Control.Accelerator)
				{
					TryAcquireNewAcceleratorInput(data);
				}
				else if (zone == Control.Brake)
				{
					TryAcquireNewBrakeInput(data);
				}
			}
		}

		/// <summary>
		/// Example with ManualPedalSeparationPercent 10 and height 1000: the band is 100 px and the
		/// center is 500. A touch at y ≥ 600 takes the brake, and y ≤ 400 takes the accelerator. In
		/// between, the choice is relative to the last pedal's reference point: after the
		/// accelerator at y 450, a touch at 560 (delta 110) takes the brake and one at 520 keeps
		/// the accelerator. Touches outside pedal zones are ignored.
		/// </summary>
		private void AcquireRelativePedals(Control currentControl, TouchData data)
		{
			if (currentControl == Control.Accelerator || currentControl == Control.Brake)
			{
				float manualPedalPercent = Settings.ManualPedalSeparationPercent * Screen.height / 100f;
				Vector2 position = data.Position;
				float centerScreen = Screen.height / 2f;

				if (position.y >= centerScreen + manualPedalPercent)
				{
					TryAcquireNewBrakeInput(data);
				}
				else if (position.y <= centerScreen - manualPedalPercent)
				{
					TryAcquireNewAcceleratorInput(data);
				}
				else
				{
					float deltaReferencePointPosition = position.y - _lastPedalReferencePoint.y;

					if (_lastPedalControl == Control.Accelerator)
					{
						if (deltaReferencePointPosition >= manualPedalPercent)
						{
							TryAcquireNewBrakeInput(data);
						}
						else
						{
							TryAcquireNewAcceleratorInput(data);
						}
					}
					else
					{
						if (deltaReferencePointPosition <= -manualPedalPercent)
						{
							TryAcquireNewAcceleratorInput(data);
						}
						else
						{
							TryAcquireNewBrakeInput(data);
						}
					}
				}
			}
		}

		/// <summary>
		/// Takes the accelerator unconditionally, replacing any finger that held it, and makes this
		/// touch the new relative reference.
		/// </summary>
		private void TryAcquireNewAcceleratorInput(TouchData data)
		{
			_updateControlPositionEvent?.Invoke(Control.Accelerator, data.Position);
			_controlsInputId[(byte)Control.Accelerator] = data.FingerId;

			_lastPedalControl = Control.Accelerator;
			_lastPedalReferencePoint = data.Position;
		}

		/// <summary>
		/// While the brake handler reports handbraking, the brake is refused, and the last pedal
		/// and reference point stay unchanged.
		/// </summary>
		private void TryAcquireNewBrakeInput(TouchData data)
		{
			if (_touchBrakeControlHandler.IsHandbraking())
			{
				return;
			}
			_updateControlPositionEvent?.Invoke(Control.Brake, data.Position);
			_controlsInputId[(byte)Control.Brake] = data.FingerId;

			_lastPedalControl = Control.Brake;
			_lastPedalReferencePoint = data.Position;
		}
		
		/// <summary>
		/// Only clears the finger id; no show or hide event is raised here.
		/// </summary>
		void StopPedal(Control control)
		{
			_controlsInputId[(byte)control] = -1;
		}

		/// <summary>
		/// A finger that holds the handbrake releases it when its phase is over, or, with manual
		/// acceleration, once it leaves the brake zone; otherwise it reports its position. A held
		/// brake finger becomes the handbrake finger when its accumulated drag from _distances
		/// exceeds the distance threshold and this frame's speed in cm/s exceeds the speed
		/// threshold. For example, 0.5 cm in 0.016 s gives 31.25 cm/s.
		/// </summary>
		void Handbrake(TouchData data)
		{
			if (_controlsInputId[(byte)Control.Handbrake] == data.FingerId)
			{
				IActor actor = ParentGameController.Actor;
				if (actor != null)
				{
					VehicleInputController unsafeInstance = (actor as IVehicleActor).VehicleInputControllerActorModule.InputController as VehicleInputController;
					bool hasManualAcceleration = unsafeInstance.Engine.HasManualAcceleration;

					if (data.Phase.IsOver() || (hasManualAcceleration && GetControlFromPosition(data.Position) != Control.Brake))
					{
						// Dismiss handbrake
						_controlsInputId[(byte)Control.Handbrake] = -1;
					}
					else
					{
						_updateControlPositionEvent?.Invoke(Control.Handbrake, data.Position);
					}
				}
				else
				{
					IDrasarioLogger.LogError<RacingTags>(
						"Can't use TouchControllerModule on an actor that is not a vehicle (yet).");
				}
			}
			else
			{
				if (_controlsInputId[(byte)Control.Brake] == data.FingerId && data.Phase.IsHeld())
				{
					Vector2 distance = ScreenUtils.PixelsToCms(data.DeltaPosition);
					float speed = distance.magnitude / Time.deltaTime;
					if (!_distances.ContainsKey(data.FingerId))
					{
						return;
					}
					if (_distances[data.FingerId].magnitude > _settings.HandbrakeDistanceThreshold && speed > _settings.HandbrakeSpeedThreshold)
					{
						//Dismiss the brake touch input
						_controlsInputId[(byte)Control.Brake] = -1;

						_controlsInputId[(byte)Control.Handbrake] = data.FingerId;
						_updateControlPositionEvent?.Invoke(Control.Handbrake, data.Position);
					}
				}
			}
		}

		/// <summary>
		/// In absolute mode a pedal stops as soon as the finger leaves that pedal's zone. In
		/// relative mode it stops outside the pedal zones, or after vertical travel of at least the
		/// separation percent of screen height: with height 1000 and 10%, moving from 450 to 555 is
		/// 10.5%, so it stops, and the next Moved event reacquires a pedal through
		/// AcquireRelativePedals.
		/// </summary>
		private bool ShouldStopPedal(Control control, TouchData data)
		{
			Control zone = GetControlFromPosition(data.Position);

			if (_useRelativeManualMode)
			{
				if (zone == Control.Brake || zone == Control.Accelerator)
				{
					float delta = data.Position.y - _lastPedalReferencePoint.y;
					float deltaInPercent = Mathf.Abs(delta) * 100f / Screen.height;

					if (deltaInPercent >= _settings.ManualPedalSeparationPercent)
					{
						return true;
					}

					return false;
				}
                else
                {
					return true;
				}
			}
            else
            {
				return zone != control;
			}
		}
		#endregion

		#region Race management
		void OnRaceStarted()
		{
			_canShowControls = true;
		}

		/// <summary>
		/// Hide events go out before _canShowControls is cleared; after that, ShowControl stays
		/// silent until the race starts or the module is enabled again.
		/// </summary>
		void OnRaceFinished(bool playerGaveUp, float raceTime)
		{
			for (Control control = Control.Accelerator; control < Control.Count; control++)
			{
				ShowControl(control, false);
			}

			ResetDislayedControls();
			_canShowControls = false;
		}
		#endregion

		/// <summary>
		/// Example: width 1000 and SteeringZoneSize 0.2 give 200 px for each side column and 600 px
		/// for the center. An unknown zone is logged and returns 0.
		/// </summary>
		public float GetArrowTouchZoneWidth(IBaseSteeringControlHandler.HorizontalZone horizontalZone)
		{
			float steeringZone = GetArrowSteeringZoneWidth();

			switch (horizontalZone)
			{
				case IBaseSteeringControlHandler.HorizontalZone.Left:
				case IBaseSteeringControlHandler.HorizontalZone.Right:
					return steeringZone;
				case IBaseSteeringControlHandler.HorizontalZone.Center:
					return Screen.width - steeringZone * 2;
				default:
					IDrasarioLogger.LogError<RacingTags>("Unknow HorizontalZone " + horizontalZone);
					return 0.0f;
			}
		}

		float GetArrowSteeringZoneWidth()
		{
			return Screen.width * _settings.SteeringZoneSize;
		}

		/// <summary>
		/// Layouts other than TouchArrows split the screen into two halves with no Center column,
		/// so the Center cells of _controls are only reached with arrows.
		/// </summary>
		IBaseSteeringControlHandler.HorizontalZone GetHorizontalTouchZone(Vector2 position)
		{
			if (_steeringControlType == SteeringControlType.TouchArrows)
			{
				float steeringZone = GetArrowSteeringZoneWidth();

				if (position.x < steeringZone)
				{
					return IBaseSteeringControlHandler.HorizontalZone.Left;
				}

				if (position.x < Screen.width - steeringZone)
				{
					return IBaseSteeringControlHandler.HorizontalZone.Center;
				}

				return IBaseSteeringControlHandler.HorizontalZone.Right;
			}
			else
			{
				if (position.x < Screen.width * 0.5f)
				{
					return IBaseSteeringControlHandler.HorizontalZone.Left;
				}

				return IBaseSteeringControlHandler.HorizontalZone.Right;
			}
		}

		/// <summary>
		/// Unity screen y grows upward from the bottom edge, so the lower half of the screen maps
		/// to Bottom.
		/// </summary>
		VerticalZone GetVerticalTouchZone(Vector2 position)
		{
			if (position.y < Screen.height * 0.5f)
			{
				return VerticalZone.Bottom;
			}

			return VerticalZone.Top;
		}

		void On3DTouchUseChanged(bool use3DTouch)
		{
			_use3DTouch = use3DTouch;
		}

		/// <summary>
		/// Clears every visibility request, so a control only reappears after a new
		/// RequestControlShown.
		/// </summary>
		void ResetDislayedControls()
		{
			for (int i = 0; i < _displayControls.Length; i++)
			{
				_displayControls[i] = false;
			}
		}

		#region Controls_Display
		void ShowSteeringControls()
		{
			ShowControl(Control.SteerLeft, _displayControls[(byte)Control.SteerLeft]);
			ShowControl(Control.SteerRight, _displayControls[(byte)Control.SteerRight]);
		}

		void ManageSteeringControlDisplay()
		{
			ShowControl(Control.VirtualWheel, _displayControls[(byte)Control.VirtualWheel]);
		}

		void ManageTouchArrowControlDisplay(Control control)
		{
			ShowControl(control, _displayControls[(byte)control]);
		}

		void ManageEnginePedalControlDisplay()
		{
			ShowControl(Control.Accelerator, _displayControls[(byte)Control.Accelerator]);
		}

		void ManageBrakingPedalControlDisplay()
		{
			ShowControl(Control.Brake, _displayControls[(byte)Control.Brake]);
		}

		void ManageHandbrakeControlDisplay()
		{
			ShowControl(Control.Handbrake, _displayControls[(byte)Control.Handbrake]);
		}

		/// <summary>
		/// While _canShowControls is false, both show and hide requests are dropped.
		/// </summary>
		void ShowControl(Control control, bool show)
		{
			if (_canShowControls)
			{
				_showControlEvent?.Invoke(control, show);
			}
		}
		#endregion
	}
}

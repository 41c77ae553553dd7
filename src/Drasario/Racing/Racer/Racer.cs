/*
 * Wraps a vehicle actor as a race participant. The constructor creates a companion GameObject next
 * to the actor and builds controller data. When a device id other than Int32.MaxValue is given, it
 * also hooks input-manager device events and installs a game controller on the actor; after that
 * it optionally builds a view. OnGameModeStart attaches a RacerProgression component when a chrono
 * exists and starts the actor's race module. For player-controlled actors it also relays marker
 * crossings through this class's own events, and OnGameModeStop undoes that. Input preventer calls
 * forward to the controller data, and Delete tears down controllers, view, actor and companion
 * object in that order.
 */
using System;
using Drasario.Core.Inputs;
using Drasario.Game.Actor;
using Drasario.Game.Actor.Controller;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Game;
using Drasario.Racing.Markers;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Drasario.Racing.Racer
{
	public class Racer : IRacer
	{
		public RaceMode RaceMode => _raceMode;

		/// <summary>
		/// The progression of the racer through the race. May be null if there is no chrono.
		/// </summary>
		public override RacerProgression Progression => _racerProgression;

		public override RacerControllerData ControllerData => _controllerData;

		public override IVehicleActor VehicleActor => _actor;

		public event MarkerCrossedDelegate MarkerCrossed
		{
			add
			{
				// Removing before adding means subscribing the same handler twice still leaves one
				// subscription, so it is raised once per crossing; the other two events follow the
				// same pattern.
				_markerCrossedEvent -= value;
				_markerCrossedEvent += value;
			}
			remove { _markerCrossedEvent -= value; }
		}

		public event EndMarkerCrossedDelegate EndMarkerCrossed
		{
			add
			{
				_endMarkerCrossedEvent -= value;
				_endMarkerCrossedEvent += value;
			}
			remove { _endMarkerCrossedEvent -= value; }
		}

		public event Action GameControllerCreated
		{
			add
			{
				_gameControllerCreatedEvent -= value;
				_gameControllerCreatedEvent += value;
			}
			remove { _gameControllerCreatedEvent -= value; }
		}

		public override Transform GetTransform() { return _racerGameObject.transform; }

		[Obsolete(" The actor type shouldn't be used anymore")]
		public override ActorType ActorType
		{
			// With no actor, ActorType.Count is returned as the fallback value.
			get { return _actor != null ? _actor.ActorType : ActorType.Count; }
		}

		/// <summary>
		/// False once Delete has nulled the actor, as well as while the actor is forced inactive or
		/// deactivated.
		/// </summary>
		public override bool IsRacerRunning { get { return _actor != null && (!_actor.ForceInactive && !_actor.IsDeactivated()); } }

		#region Fields

		/// <summary>
		/// Sibling of the actor under the same parent; it hosts the RacerProgression component, is
		/// handed to the controller data, and is destroyed in Delete.
		/// </summary>
		private GameObject         _racerGameObject;
		private IVehicleActor      _actor;
		private RaceMode           _raceMode;
		private RacerProgression   _racerProgression;
		private IRacerAnalyticsData _analyticsData;

		/// <summary>
		/// The GameController settings that we use to control the racer are instantiated when we bind the player to a specific racer
		/// </summary>
		private RacerControllerData _controllerData;

		/// <summary>
		/// Backing delegates for the public events; Delete sets all three to null, dropping every
		/// subscriber.
		/// </summary>
		private MarkerCrossedDelegate    _markerCrossedEvent;
		private EndMarkerCrossedDelegate _endMarkerCrossedEvent;
		private Action                   _gameControllerCreatedEvent;

		#endregion

		#region Constructor

		/// <summary>
		/// Int32.MaxValue for deviceId means no device, so no game controller is prepared and no
		/// input-manager events are hooked.
		/// </summary>
		public Racer(int id, IVehicleActor actor, RaceMode raceMode, RacerViewType viewType = RacerViewType.UnRendered, int splitViewIndex = Int32.MaxValue, int deviceId = Int32.MaxValue,
					 PlayerControls playerControls   = null
				   , PlayerInput    playerInput      = null
				   , ActorControllerSettings actorControllerSettings = null,
					 IRacerData racerData = null) : base(id, racerData)
		{
			_raceMode = raceMode;
			_actor    = actor;
			// The actor must be non-null here because its name and transform are read directly.
			_racerGameObject =  new GameObject(_actor.name + "'s Racer");
			_racerGameObject.transform.SetParent(actor.transform.parent, false); //We set the parent but don't change local positions ( a classic pattern in unity for driver type logic)
			// Must exist before PrepareGameControllers, which calls into it.
			_controllerData = new RacerControllerData(_actor, deviceId);

			PrepareGameControllers(deviceId, playerControls, playerInput, actorControllerSettings);
			PrepareView(viewType, splitViewIndex);

			if (playerInput == null)
			{
				return;
			}
			var mainDevice = playerInput.GetDevice<InputDevice>();
			if(mainDevice == null)
			{
				return;
			}
			// This branch needs a real deviceId, which is also the condition for
			// PrepareGameControllers to have run. Example: deviceId 5 while the PlayerInput's
			// first device has id 2 makes device 5 the input manager's main device and the game
			// controller's device; deviceId 2 changes nothing.
			if (deviceId != Int32.MaxValue && deviceId != mainDevice.deviceId)
			{
				InputManager.Instance.ChangeMainDevice(InputSystem.GetDeviceById(deviceId));
				_controllerData.GameController.SetInputDevice(InputSystem.GetDeviceById(deviceId), false);
			}
		}

		#endregion

		public override string ToString()
		{
			if (_actor != null)
			{
				return $"{_actor.ActorType} - {_actor.name}";
			}

			return $"No Actor - {base.ToString()}";
		}

		public void ModifyView(RacerViewType viewType, int splitViewIndex = Int32.MaxValue)
		{
			// A missing view counts as UnRendered, so asking a viewless racer for UnRendered does
			// nothing.
			var currentViewType = (RacerViewType) (View != null ? (int) View.ViewType : (int) RacerViewType.UnRendered);
			// Only a change of view type rebuilds the view; the same type with a different
			// splitViewIndex keeps the current view and its index.
			if (viewType != currentViewType)
			{
				PrepareView(viewType, splitViewIndex);
			}
		}

		/// <summary>
		/// Prepare racer before start
		/// </summary>
		public override void PrepareForRace() { }

		/// <summary>
		/// Reset race count when we retry
		/// </summary>
		public override void Retry()
		{
			// The controller data is told of the retry only for player-controlled actors, while
			// the dynamics reset applies to any actor that has a dynamics module.
			if (VehicleActor.IsControlledByPlayer && _controllerData != null)
			{
				_controllerData.OnRaceRetried();
			}

			_actor.DynamicsModule?.Reset();
		}

		/// <summary>
		/// End of race
		/// </summary>
		public override void FinishRace(bool playerGaveUp) { }

		/// <summary>
		/// Notify to player his game mode is going to start
		/// </summary>
		public override void OnGameModeStart(RaceChrono chrono, int lapCount, int deviceId = Int32.MaxValue, bool isLocalMultiplayer = false)
		{
			bool isControlledByPlayer = VehicleActor != null && VehicleActor.IsControlledByPlayer ;

			if (chrono != null)
			{
				//Instantiate progression computer
				_racerProgression = _racerGameObject.GetComponent<RacerProgression>();
				if (_racerProgression == null)
				{
					_racerProgression = _racerGameObject.AddComponent<RacerProgression>();
				}

				_racerProgression.Initialize(this, chrono);
			}

			if (VehicleActor != null)
			{
				// Start race
				if (chrono != null)
				{
					// The checkpoint sequence is set only when a chrono exists, but StartRaceMode
					// runs either way.
					VehicleActor.RaceModule.SetCheckpointSequence(chrono.CheckpointSequence, null, lapCount);
				}
				VehicleActor.RaceModule.StartRaceMode();

				// We listen to actor markers only if he is controlled by player
				if (isControlledByPlayer)
				{
					// Must be paired with OnGameModeStop; starting twice without a stop subscribes
					// twice, and each crossing is then relayed twice.
					VehicleActor.RaceModule.RaceMarkerCrossed    += OnRaceMarkerCrossed;
					VehicleActor.RaceModule.RaceEndMarkerCrossed += OnRaceEndMarkerCrossed;
				}
			}
		}

		public override void OnGameModeStop()
		{
			// The player-control check is taken again here and must match its value at start for
			// the marker handlers to be removed.
			bool isControlledByPlayer = VehicleActor != null && VehicleActor.IsControlledByPlayer;

			if (_actor != null)
			{
				if (isControlledByPlayer)
				{
					VehicleActor.RaceModule.RaceMarkerCrossed    -= OnRaceMarkerCrossed;
					VehicleActor.RaceModule.RaceEndMarkerCrossed -= OnRaceEndMarkerCrossed;
				}

				VehicleActor.RaceModule.StopRaceMode();
			}
		}

		/// <summary>
		/// Unlike the preventer methods, this does not check controller data for null, so it must
		/// not be called after Delete.
		/// </summary>
		public override void EnableGameController(bool enable)
		{
			if (enable)
			{
				_controllerData.GameController.Enable();
			}
			else
			{
				_controllerData.GameController.Disable();
			}
		}

		/// <summary>
		/// Every preventer method forwards to the controller data and does nothing once Delete has
		/// set it to null.
		/// </summary>
		public override void AddPreventerInputEngine(object preventer)
		{
			if (_controllerData != null)
			{
				_controllerData.AddPreventerInputEngine(preventer);
			}
		}

		public override void AddPreventerInputSteering(object preventer)
		{
			if (_controllerData != null)
			{
				_controllerData.AddPreventerInputSteering(preventer);
			}
		}

		public override void AddPreventerInputBrake(object preventer)
		{
			if (_controllerData != null)
			{
				_controllerData.AddPreventerInputBrake(preventer);
			}
		}

		public override void AddPreventerInputGearBox(object preventer)
		{
			if (_controllerData != null)
			{
				_controllerData.AddPreventerInputGearBox(preventer);
			}
		}


		public void AddPreventerAllInputs(object preventer)
		{
			if (_controllerData != null)
			{
				_controllerData.AddPreventerAllInput(preventer);
			}
		}

		public void RemovePreventerInputEngine(object preventer)
		{
			if (_controllerData != null)
			{
				_controllerData.RemovePreventerInputEngine(preventer);
			}
		}

		public void RemovePreventerInputSteering(object preventer)
		{
			if (_controllerData != null)
			{
				_controllerData.RemovePreventerInputSteering(preventer);
			}
		}

		public void RemovePreventerInputBrake(object preventer)
		{
			if (_controllerData != null)
			{
				_controllerData.RemovePreventerInputBrake(preventer);
			}
		}

		public void RemovePreventerInputGearBox(object preventer)
		{
			if (_controllerData != null)
			{
				_controllerData.RemovePreventerInputGearBox(preventer);
			}
		}

		public void RemovePreventerAllInputs(object preventer)
		{
			if (_controllerData != null)
			{
				_controllerData.RemovePreventerAllInput(preventer);
			}
		}

		public void AddPreventerInputCamera(object preventer)
		{
			if (_controllerData != null)
			{
				_controllerData.AddPreventerInputCamera(preventer);
			}
		}

		public void RemovePreventerInputCamera(object preventer)
		{
			if (_controllerData != null)
			{
				_controllerData.RemovePreventerInputCamera(preventer);
			}
		}

		public override void Delete()
		{
			// CleanGameControllers must run while _controllerData is still set, since it reads
			// DeviceId and returns early on null; controller data is nulled only further down.
			base.Delete();

			CleanGameControllers();
			CleanView();

			if (_actor != null)
			{
				// The actor gets PostStopRaceMode before its object is removed; DestroyImmediate
				// removes it at once, whereas the Destroy calls below take effect at the end of
				// the frame.
				_actor.PostStopRaceMode();
				MonoBehaviour.DestroyImmediate(_actor.gameObject);
				_actor = null;
			}

			if (_controllerData != null)
			{
				_controllerData.Delete();
				_controllerData = null;
			}

			if (_racerProgression != null)
			{
				MonoBehaviour.Destroy(_racerProgression);
				_racerProgression = null;
			}

			if (_racerGameObject != null)
			{
				MonoBehaviour.Destroy(_racerGameObject.gameObject);
				_racerGameObject = null;
			}

			_markerCrossedEvent    = null;
			_endMarkerCrossedEvent = null;
			_gameControllerCreatedEvent = null;
			
			if (_analyticsData != null) _analyticsData.Delete();
		}

		#region Private methods

		protected override void PrepareView(RacerViewType viewType, int viewSplitIndex)
		{
			// The old view is always deleted first, so switching to UnRendered leaves View null.
			CleanView();

			if (viewType != RacerViewType.UnRendered)
			{
				View = new RacerView(this);
				// RaceMode and its ViewSettings must be available whenever a rendered view is
				// requested.
				View.SetupView(RaceMode.ViewSettings, viewType, viewSplitIndex);
			}
		}

		private void CleanView()
		{
			if (View != null)
			{
				View.Delete();
				View = null;
			}
		}

		protected override void ApplyControllerConfig(PlayerControls playerControls) { _controllerData.ApplyControllerConfig(playerControls); }

		protected override void PrepareGameControllers(int deviceId, PlayerControls playerControls = null, PlayerInput playerInput = null,
													   ActorControllerSettings actorControllerSettings = null)
		{
			// With no actor or the Int32.MaxValue device id, nothing is hooked and the actor keeps
			// whatever game controller it had.
			if (_actor != null && deviceId != Int32.MaxValue)
			{
				var currentInputManager = InputManager.Instance;
				currentInputManager.ActiveDeviceAttachedEvent  += OnDeviceAttached;
				currentInputManager.ActiveDeviceDetachedEvent  += OnDeviceDetached;
				currentInputManager.MainDeviceChangedEvent     += OnMainDeviceChanged;

				_controllerData.PrepareGameControllers(deviceId, playerControls, _racerGameObject, playerInput, actorControllerSettings);

				_actor.SetGameController(_controllerData.GameController);
				if (_gameControllerCreatedEvent != null)
				{
					_gameControllerCreatedEvent();
				}
			}
		}

		private void CleanGameControllers()
		{
			if (_controllerData == null) return;
			// Unsubscribes under the same device-id condition that PrepareGameControllers used to
			// subscribe; HasInstance keeps this from touching the input manager when none exists.
			if (_controllerData.DeviceId != Int32.MaxValue && InputManager.HasInstance)
			{
				var currentInputManager = InputManager.Instance;
				currentInputManager.ActiveDeviceAttachedEvent -= OnDeviceAttached;
				currentInputManager.ActiveDeviceDetachedEvent -= OnDeviceDetached;
				currentInputManager.MainDeviceChangedEvent    -= OnMainDeviceChanged;
			}
			
			_controllerData.CleanControllers();
		}

		private void OnRaceMarkerCrossed(object sender, RaceMarkerCrossedEventArgs eventArgs)
		{
			// Copying to a local means the null check and the call use the same delegate even if a
			// handler unsubscribes in between.
			var markerCrossedEvent = _markerCrossedEvent;
			if (markerCrossedEvent != null)
			{
				// Direction is +1 only when the next index is higher. Example: marker 3 with next
				// 4 gives +1, marker 4 with next 3 gives -1, and marker 9 with next 0 also gives
				// -1.
				var dir = eventArgs.NextRaceMarkerIndex <= eventArgs.RaceMarkerIndex ? -1 : 1;
				// A sender that is not a VehicleActor reaches subscribers as null.
				markerCrossedEvent(eventArgs.RaceMarker, sender as Drasario.Racing.Actor.VehicleActor.VehicleActor, dir);
			}
		}

		private void OnRaceEndMarkerCrossed(object sender, RaceMarkerCrossedEventArgs eventArgs)
		{
			var endMarkerCrossedEvent = _endMarkerCrossedEvent;
			if (endMarkerCrossedEvent != null)
			{
				endMarkerCrossedEvent(eventArgs.RaceMarker);
			}
		}

		private void OnRewindStartChanged(bool started)
		{
			_controllerData.OnRewindStartChanged(started);
		}

		/// <summary>
		/// Device events from the input manager are passed straight to the controller data.
		/// </summary>
		protected override void OnDeviceAttached(InputDevice device) { _controllerData.OnDeviceAttached(device); }

		protected override void OnDeviceDetached(InputDevice device) { _controllerData.OnDeviceDetached(device); }

		protected override void OnMainDeviceChanged(InputDevice oldDevice, InputDevice newDevice) { _controllerData.OnMainDeviceChanged(oldDevice, newDevice); }

		private void OnReplayStateChanged(bool started) { _controllerData.OnReplayStateChanged(started); }

		#endregion
	}
}

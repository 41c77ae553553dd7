/*
 * Holds one racer's game controller and the player controls used to build it, and routes input
 * blocks and device events to that controller. The owner gives the vehicle actor and a device id
 * at construction, then calls PrepareGameControllers to create and initialize the controller.
 * Until then, every method that tests for a controller does nothing, while ApplyControllerConfig
 * and OnMainDeviceChanged use it directly. Device attach and detach events are matched against the
 * constructor's id. Each block is keyed by the preventer object passed in, and each family method
 * looks up its action controller by type and hands it that object along with the vehicle's input
 * controller.
 */
using Drasario.Common;
using Drasario.Core.Inputs;
using Drasario.Game.Actor.Controller;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Controller;
using Drasario.Racing.Game;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Drasario.Racing.Racer
{
	/// <summary>
	/// This holds the game controller and player controls for one racer's bound device, and
	/// forwards preventers to the matching action controllers.
	/// </summary>
	public class RacerControllerData : IRacerControllerData
	{
		private IVehicleActor    _vehicleActor;
		/// <summary>
		/// The constructor always overwrites this default. int.MaxValue means no device is bound,
		/// and the racer checks for it before removing its input manager listeners.
		/// </summary>
		private int _deviceId = int.MaxValue;
		public int DeviceId => _deviceId;
		/// <summary>
		/// This is null until PrepareGameControllers runs and null again after Delete, so most
		/// methods test it before use.
		/// </summary>
		private GameController _gameController;

		public GameController GameController => _gameController;
		private       PlayerControls _playerControls;
		public PlayerControls PlayerControls => _playerControls;

		public RacerControllerData(IVehicleActor vehicleActor, int deviceId)
		{
			_vehicleActor = vehicleActor;
			_deviceId = deviceId;
		}

		/// <summary>
		/// Delete only drops references and does not disable the controller. CleanControllers does
		/// that, and the racer calls it before Delete.
		/// </summary>
		public override void Delete()
		{
			_vehicleActor = null;
			if (_gameController != null)
			{
				_gameController = null;
			}
		}

		/// <summary>
		/// This resets only when a controller exists, so a racer with no bound device can retry
		/// without error.
		/// </summary>
		public override void OnRaceRetried()
		{
			if (_gameController != null)
			{
				_gameController.ResetController();
			}
		}

		public void ApplyControllerConfig(PlayerControls playerControls)
		{
			// This assumes PrepareGameControllers has already created the controller.
			_gameController.ChangeConfig(playerControls.GameControllerConfig);
		}

		/// <summary>
		/// playerControls must not be null, because its config is read here. The deviceId and
		/// racerGameObject arguments are not used. The id given to the constructor is what device
		/// events are matched against.
		/// </summary>
		public void PrepareGameControllers(int deviceId, PlayerControls playerControls, GameObject racerGameObject, PlayerInput playerInput
		                                 , ActorControllerSettings actorControllerSettings)
		{
			_playerControls = playerControls;
			// Each call creates a fresh controller and replaces the stored one.
			_gameController  = new GameController();
			// The vehicle actor given to the constructor is the one initialized here, and the
			// config comes from playerControls.
			_gameController.Initialize(_vehicleActor, playerInput, actorControllerSettings, playerControls.GameControllerConfig);
		}

		/// <summary>
		/// The controller is disabled but still referenced, so it can be enabled again through
		/// GameController until Delete clears it.
		/// </summary>
		public void CleanControllers()
		{
			if (_gameController != null)
			{
				_gameController.Disable();
			}
		}

		public override void OnDeviceAttached(InputDevice device)
		{
			// Events for other devices are ignored, as are all events before the controller
			// exists.
			if (device.deviceId == _deviceId && _gameController != null)
			{
				_gameController.SetInputDevice(device);
			}
		}

		public override void OnDeviceDetached(InputDevice device)
		{
			if (device.deviceId == _deviceId && _gameController != null)
			{
				// When the bound device is detached, SetInputDevice is called with no device.
				_gameController.SetInputDevice(null);
			}
		}

		public override void OnMainDeviceChanged(InputDevice oldDevice, InputDevice newDevice)
		{
			// Without an input manager, an error is logged and the main device change is ignored.
			if (!InputManager.HasInstance)
			{
				IDrasarioLogger.LogError<RacingTags>($"{GetType().Name}._OnMainDeviceChanged", "InputManager not found");
				return;
			}

			// FindFirstPairedToDevice returns null when no PlayerInput is paired with the new
			// device, and the change is then ignored.
			var newDevicePlayerInput = PlayerInput.FindFirstPairedToDevice(newDevice);
			// The controller follows the new main device only if that device is paired to this
			// vehicle's own PlayerInput.
			if (newDevicePlayerInput != null && newDevicePlayerInput.Equals(_vehicleActor.VehicleInputControllerActorModule.PlayerInput))
			{
				_gameController.SetInputDevice(newDevice);
			}
		}

		public override void OnReplayStateChanged(bool started)
		{
			if (started)
			{
				// This racer object is used as its own camera preventer, so replay and rewind
				// share one block. Ending either one lifts it.
				AddPreventerInputCamera(this);
			}
			else
			{
				RemovePreventerInputCamera(this);
			}
		}

		public override void OnRewindStartChanged(bool started)
		{
			if (started)
			{
				AddPreventerInputCamera(this);
			}
			else
			{
				RemovePreventerInputCamera(this);
			}
		}

		/// <summary>
		/// The declared type of the out variable selects which action controller is looked up. If
		/// the controller has none of that type, the preventer is dropped without notice.
		/// </summary>
		public override void AddPreventerInputEngine(object preventer)
		{
			VehicleEngineController engineController = null;
			if (_gameController != null && _gameController.TryGetActionController(out engineController))
			{
				engineController.AddPreventer(preventer, _vehicleActor.VehicleInputControllerActorModule.InputController);
			}
		}

		public override void AddPreventerInputSteering(object preventer)
		{
			VehicleSteeringController steeringController = null;
			if (_gameController != null && _gameController.TryGetActionController(out steeringController))
			{
				steeringController.AddPreventer(preventer, _vehicleActor.VehicleInputControllerActorModule.InputController);
			}
		}

		public override void AddPreventerInputBrake(object preventer)
		{
			VehicleBrakeController brakeController = null;
			if (_gameController != null && _gameController.TryGetActionController(out brakeController))
			{
				brakeController.AddPreventer(preventer, _vehicleActor.VehicleInputControllerActorModule.InputController);
			}
		}

		public override void AddPreventerInputGearBox(object preventer)
		{
			VehicleGearBoxController gearBoxController = null;
			if (_gameController != null && _gameController.TryGetActionController(out gearBoxController))
			{
				gearBoxController.AddPreventer(preventer, _vehicleActor.VehicleInputControllerActorModule.InputController);
			}
		}

		/// <summary>
		/// This applies the preventer to every action controller, so a later per-family Remove with
		/// the same object also lifts that family.
		/// </summary>
		public void AddPreventerAllInput(object preventer)
		{
			// With no controller, nothing happens. Otherwise the same preventer is given to every
			// action controller in the list.
			if (_gameController != null)
			{
				// This reads through the GameController property, which returns the same field
				// that was just tested.
				var inputControllers = GameController.ActionControllers;
				var inputController  = _vehicleActor.VehicleInputControllerActorModule.InputController;
				foreach (var inputCtrl in inputControllers)
				{
					inputCtrl.AddPreventer(preventer, inputController);
				}
			}
		}

		public void AddPreventerInputCamera(object preventer)
		{
			VehicleCameraController cameraController = null;
			if (_gameController != null && _gameController.TryGetActionController(out cameraController))
			{
				cameraController.AddPreventer(preventer, _vehicleActor.VehicleInputControllerActorModule.InputController);
			}
		}

		/// <summary>
		/// Each Remove method mirrors its Add method: it does the same lookup, passes the same
		/// input controller, and has no effect without a controller.
		/// </summary>
		public override void RemovePreventerInputEngine(object preventer)
		{
			VehicleEngineController engineController = null;
			if (_gameController != null && _gameController.TryGetActionController(out engineController))
			{
				engineController.RemovePreventer(preventer, _vehicleActor.VehicleInputControllerActorModule.InputController);
			}
		}

		public override void RemovePreventerInputSteering(object preventer)
		{
			VehicleSteeringController steeringController = null;
			if (_gameController != null && _gameController.TryGetActionController(out steeringController))
			{
				steeringController.RemovePreventer(preventer, _vehicleActor.VehicleInputControllerActorModule.InputController);
			}
		}

		public override void RemovePreventerInputBrake(object preventer)
		{
			VehicleBrakeController brakeController = null;
			if (_gameController != null && _gameController.TryGetActionController(out brakeController))
			{
				brakeController.RemovePreventer(preventer, _vehicleActor.VehicleInputControllerActorModule.InputController);
			}
		}

		public override void RemovePreventerInputGearBox(object preventer)
		{
			VehicleGearBoxController gearBoxController = null;
			if (_gameController != null && _gameController.TryGetActionController(out gearBoxController))
			{
				gearBoxController.RemovePreventer(preventer, _vehicleActor.VehicleInputControllerActorModule.InputController);
			}
		}

		public void RemovePreventerInputCamera(object preventer)
		{
			VehicleCameraController cameraController = null;
			if (_gameController != null && _gameController.TryGetActionController(out cameraController))
			{
				cameraController.RemovePreventer(preventer, _vehicleActor.VehicleInputControllerActorModule.InputController);
			}
		}

		/// <summary>
		/// RemovePreventer is called on every action controller with this object. Blocks added per
		/// family with the same object are therefore passed to removal too, not only those added by
		/// AddPreventerAllInput.
		/// </summary>
		public void RemovePreventerAllInput(object preventer)
		{
			if (_gameController != null)
			{
				var inputControllers = GameController.ActionControllers;
				var inputController  = _vehicleActor.VehicleInputControllerActorModule.InputController;
				foreach (var inputCtrl in inputControllers)
				{
					inputCtrl.RemovePreventer(preventer, inputController);
				}
			}
		}
	}
}

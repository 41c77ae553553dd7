/*
 * Adapts the racing car-vibration module to the game's own vibration controller and saved options.
 * On start it reads the control save data, listens for changes to the gamepad vibration option,
 * and re-applies rumble to every registered handler; the same re-apply runs each time that option
 * changes. CreatePlayerVibrationHandler attaches a GCU3CarVibrationController to each player
 * vehicle and registers it in VibrationHandlers by actor id. The pause and resume methods pass the
 * call on to all registered handlers.
 */
using Drasario.Core.Game;
using Drasario.Core.Inputs;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.GameController;
using Drasario.GCU3.Save;
using Drasario.Racing.Game;
using Drasario.Racing.Vibrations;
using UnityEngine.InputSystem;

namespace Drasario.GCU3.GameModes.Common
{
	using Racing = Drasario.Racing;
	using RaceMode = Drasario.Racing.Game.RaceMode;
	public sealed partial class GCU3CarVibrationGameModeModule : CarVibrationGameModeModule
	{
		private GCU3OptionsSaveModule _optionsSaveModule;
		private RaceMode                    _raceMode          = null;
		private GCU3ControlSaveData         _controlSaveData   = null;

		public GCU3CarVibrationGameModeModule(IGameMode gameMode, CarVibrationGameModeModuleParameters curveVibrationsParameters, CarVibrationGameModeModuleParameters fileVibrationsParameters) : base(gameMode, curveVibrationsParameters, fileVibrationsParameters)
		{
			_raceMode = gameMode as RaceMode;
		}

		public override void OnGameModeStart()
		{
			base.OnGameModeStart();

			GetControlSaveData();
			if (_controlSaveData != null)
			{
				_controlSaveData.GamepadVibrationsChanged += OnGamepadVibrationsChanged;
			}

			foreach (var vibrationHandler in VibrationHandlers)
			{
				vibrationHandler.Value.SetRumbleToRacer(vibrationHandler.Value.CurrentRacer);
			}
		}

		public override void OnGameModeStop()
		{
			if (_controlSaveData != null)
			{
				_controlSaveData.GamepadVibrationsChanged -= OnGamepadVibrationsChanged;
			}
			base.OnGameModeStop();
		}

		/// <summary>
		/// Returns early for vehicles that already carry a controller, so repeated calls for one
		/// racer add nothing, and for vehicles with no input controller module, which have no
		/// PlayerInput to take a device from. The cast below requires the vehicle actor to be a
		/// Unity Component.
		/// </summary>
		public override void CreatePlayerVibrationHandler(Racing.Racer.IRacer racer)
		{
			Racing.Actor.VehicleActor.IVehicleActor vehicle = racer.VehicleActor;
			int vehicleId = vehicle.ActorId;

			var vehicleGameObject = ((UnityEngine.Component)vehicle).gameObject;
			if (vehicleGameObject.TryGetComponent(out GCU3CarVibrationController carVibrationHandler) || vehicle.VehicleInputControllerActorModule == null)
			{
				return;
			}

			carVibrationHandler = vehicleGameObject.AddComponent<GCU3CarVibrationController>();
			PlayerInput playerInput = vehicle.VehicleInputControllerActorModule.PlayerInput;
			// The rumble target is the device active for this player's index at the moment the
			// handler is created.
			InputDevice playerDevice = DrasarioPlayerInputManager.Instance.GetActiveDeviceForPlayer(playerInput.playerIndex);
			carVibrationHandler.IsVibrationAllowedBySettings = true;
			carVibrationHandler.Initialize(racer, playerDevice, _raceMode, VibrationsParameters);
			// TryAdd keeps an existing entry, so a second vehicle with the same actor id does not
			// replace the first.
			VibrationHandlers.TryAdd(vehicleId, carVibrationHandler);
		}

		#region PublicFunctions
		public void PauseVibrationsForAllPlayers()
		{
			if (VibrationHandlers == null)
			{
				return;
			}

			foreach (var vibrationHandler in VibrationHandlers)
			{
				vibrationHandler.Value.PauseVibrations();
			}
		}

		public void ResumeVibrationsForAllPlayers()
		{
			if (VibrationHandlers == null)
			{
				return;
			}

			foreach (var vibrationHandler in VibrationHandlers)
			{
				vibrationHandler.Value.ResumeVibrations();
			}
		}
		#endregion PublicFunctions

		#region CallBacks
		/// <summary>
		/// The flag is not read; each handler re-applies rumble for its current racer, as
		/// OnGameModeStart does.
		/// </summary>
		private void OnGamepadVibrationsChanged(bool enable)
		{
			foreach (var vibrationHandler in VibrationHandlers)
			{
				vibrationHandler.Value.SetRumbleToRacer(vibrationHandler.Value.CurrentRacer);
			}
		}
		#endregion CallBacks

		/// <summary>
		/// Caches both the options save module and its control save data, so the save strategy is
		/// queried only while the cached data is still null.
		/// </summary>
		private void GetControlSaveData()
		{
			if (_controlSaveData == null)
			{
				if (_optionsSaveModule == null)
				{
					_optionsSaveModule = GCU3SaveStrategy.Instance.GetModule<GCU3OptionsSaveModule>();
				}
				_controlSaveData = _optionsSaveModule.OptionsSaveData.ControlSaveData;
			}
		}
	}
}

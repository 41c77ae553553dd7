/*
 * Drives force feedback and the steering-reset strategy of racing-wheel controllers across a race.
 * Before start it finds the racers-management module and, for each generated racer, collects the
 * wheel controller modules that have a steering handler and sets their reset strategy to On. After
 * that the race events switch the settings: RaceStarted sets every collected module to Off,
 * RaceFinished turns force feedback off, and RestartRace turns it back on and sets the modules to
 * On until the next start.
 */
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.Racing;
using Drasario.Racing.Controller;
using Drasario.Racing.Game;
using Drasario.Racing.Racer;
using System.Collections.Generic;

namespace Drasario.GCU3.GameModes.Common
{
	using RaceMode = Drasario.Racing.Game.RaceMode;
	public class GCU3ForceFeedbackGameModeModule : IGameModeModule
	{
		private RaceMode                           _raceMode                           = null;
		private RacersManagementModule             _racersManagementModule             = null;
		private List<IRacingWheelVehicleControllerModule> _racingWheelVehicleControllerModules = new List<IRacingWheelVehicleControllerModule>();

		public GCU3ForceFeedbackGameModeModule(IGameMode gameMode) : base(gameMode)
		{
			_raceMode = gameMode as RaceMode;
		}

		/// <summary>
		/// Without a RacersManagementModule an error is logged and no racer callback is attached,
		/// so the module list stays empty and the race events only toggle force feedback.
		/// </summary>
		public override void OnGameModePreStart(ref QueuedAsyncOperations gameModeRequiredOperations)
		{
			base.OnGameModePreStart(ref gameModeRequiredOperations);

			if (!((IGameMode)_raceMode).TryGetFirstModuleOfType(out _racersManagementModule))
			{
				IDrasarioLogger.LogError<RacingTags.RaceModeModuleTag>(" Couldn't find RacerManagementModule in current GameMode. Can't use CarVibrationGameModeModule.");
				return;
			}

			((IRacersManagementModule)_racersManagementModule).RacerGenerated += OnRacerGenerated;
		}

		public override void OnGameModeStart()
		{
			base.OnGameModeStart();

			// Force feedback is enabled as the mode starts, before any race event; only
			// RaceFinished turns it off.
			ForceFeedbackManager.Instance.ToggleForceFeedback(true);

			_raceMode.RaceFinished += OnFinishedRace;
			_raceMode.RestartRace  += OnRestartRace;
			_raceMode.RaceStarted  += OnRaceStarted;
		}

		public override void OnGameModeStop()
		{
			_raceMode.RaceFinished -= OnFinishedRace;
			_raceMode.RestartRace  -= OnRestartRace;
			_raceMode.RaceStarted  -= OnRaceStarted;
			base.OnGameModeStop();
		}

		public override void Delete()
		{
			if (_raceMode != null)
			{
				_raceMode.RaceFinished -= OnFinishedRace;
				_raceMode.RestartRace  -= OnRestartRace;
				_raceMode.RaceStarted  -= OnRaceStarted;
				_raceMode              =  null;
			}

			base.Delete();
		}

		#region CallBacks
		private void OnFinishedRace(bool giveUp, float time)
		{
			ForceFeedbackManager.Instance.ToggleForceFeedback(false);
		}

		private void OnRestartRace()
		{
			ForceFeedbackManager.Instance.ToggleForceFeedback(true);

			foreach (IRacingWheelVehicleControllerModule racingWheelVehicleControllerModule in _racingWheelVehicleControllerModules)
			{
				racingWheelVehicleControllerModule.RacingWheelSteeringControlHandler.SteeringResetStrategy = SteeringResetStrategy.On;
			}
		}

		private void OnRaceStarted()
		{
			foreach (IRacingWheelVehicleControllerModule racingWheelVehicleControllerModule in _racingWheelVehicleControllerModules)
			{
				racingWheelVehicleControllerModule.RacingWheelSteeringControlHandler.SteeringResetStrategy = SteeringResetStrategy.Off;
			}
		}

		/// <summary>
		/// Only VehicleActor instances with a game controller are inspected. A controller module is
		/// kept only if it is a racing-wheel module with a non-null steering handler, which lets
		/// the race callbacks use that handler without a null check.
		/// </summary>
		private void OnRacerGenerated(IRacer racer)
		{
			Drasario.Racing.Actor.VehicleActor.VehicleActor vehicleActor = racer.VehicleActor as Drasario.Racing.Actor.VehicleActor.VehicleActor;
			if (vehicleActor == null || vehicleActor.GameController == null)
			{
				return;
			}

			foreach (Drasario.Game.Actor.Controller.IControllerModule controllerModule in vehicleActor.GameController.GameControllerModules)
			{
				if (controllerModule is IRacingWheelVehicleControllerModule wheelVehicleControllerModule
				    && wheelVehicleControllerModule.RacingWheelSteeringControlHandler != null)
				{
					wheelVehicleControllerModule.RacingWheelSteeringControlHandler.SteeringResetStrategy = SteeringResetStrategy.On;
					_racingWheelVehicleControllerModules.Add(wheelVehicleControllerModule);
				}
			}
		}
		#endregion CallBacks
	}
}

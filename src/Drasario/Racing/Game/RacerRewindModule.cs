/*
 * At game mode start, attaches a rewind record handler to each racer's vehicle dynamics and
 * registers it with the race mode's record module, using that module's frame count. Actors
 * controlled by a record get handlers in Record mode, and all others get Input mode. The handlers'
 * run and stop events toggle graphical smoothing on the dynamics. Delete unregisters this module
 * from the record module and deletes every handler.
 */
using System.Collections.Generic;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Vehicle;
using Drasario.Vehicle.Record;

using Drasario.Common;
using Drasario.Common.Record;
using Drasario.Core.Game;
using Debug = Drasario.Common.IDrasarioLogger;



namespace Drasario.Racing.Game
{
	public class RacerRewindModule : IRaceModeModule
	{
		private RaceModeRecordModule _raceModeRewindModule;


		private readonly List<FrameDynamicsStepRecordHandler<StepCircularList<CarFrameDynamicsStep>>> _dynamicsStepRecordHandlers = new List<FrameDynamicsStepRecordHandler<StepCircularList<CarFrameDynamicsStep>>>();
		
		
		public RacerRewindModule(IGameMode gameMode) : base(gameMode)
		{
		}

		/// <summary>
		/// Unregisters this owner from the record module before deleting the handlers it created.
		/// </summary>
		public override void Delete()
		{
			if (_raceModeRewindModule != null)
			{
				_raceModeRewindModule.RemoveRecordHandler(this);
				_raceModeRewindModule = null;
			}

			foreach (var handler in _dynamicsStepRecordHandlers)
			{
				handler.Delete();
			}
			_dynamicsStepRecordHandlers.Clear();

			base.Delete();
		}

		public override void OnGameModeStart()
		{
			base.OnGameModeStart();

			// Both modules must exist, otherwise it logs and creates no handlers. If only the
			// racers module is missing, the record module stays cached and Delete still
			// unregisters from it.
			if (!RaceMode.TryGetFirstModuleOfType(out _raceModeRewindModule))
			{
				Debug.LogError<RacingTags.RewindTag>(" Couldn't find RaceModeRewindModule in current GameMode. Can't use RacerRewinder.");
				return;
			}

			if (!RaceMode.TryGetFirstModuleOfType(out RacersManagementModule racersManagementModule))
			{
				Debug.LogError<RacingTags.RewindTag>(" Couldn't find RacerManagementModule in current GameMode. Can't use RacerRewinder.");
				return;
			}

			for (int i = 0; i < racersManagementModule.RacersCount; i++)
			{
				var actor = racersManagementModule.GetRacerAtIndex(i).VehicleActor;

				ControlMode controlMode = ControlMode.Input;
				if (actor.IsControlledByRecord)
				{
					controlMode = ControlMode.Record;
				}

				var dynamicsStepRecordHandler = new FrameDynamicsStepRecordHandler<StepCircularList<CarFrameDynamicsStep>>(actor.DynamicsModule.Dynamics, controlMode, true, _raceModeRewindModule.FramesToRecord);
				dynamicsStepRecordHandler.RunEventHandler += OnRecordHandlerRun;
				dynamicsStepRecordHandler.StopEventHandler += OnRecordHandlerStopped;
				_dynamicsStepRecordHandlers.Add(dynamicsStepRecordHandler);

				_raceModeRewindModule.AddRecordHandler(this, dynamicsStepRecordHandler);
			}
		}

		/// <summary>
		/// Graphical smoothing is applied while writing and suppressed while reading back; stopping
		/// always restores it.
		/// </summary>
		private void OnRecordHandlerRun(bool write, Drasario.Vehicle.Dynamics dynamics)
		{
			if (write)
			{
				dynamics.DontApplyGraphicalSmoothing = false;
			}
			else
			{
				dynamics.DontApplyGraphicalSmoothing = true;
			}
		}

		private void OnRecordHandlerStopped(bool write, Drasario.Vehicle.Dynamics dynamics)
		{
			dynamics.DontApplyGraphicalSmoothing = false;
		}
	}
}

/*
 * Clears every racer's vehicle effects when a rewind starts reading back, once the record and
 * racers modules have been found at game mode start. OnDestroy drops both references and
 * unsubscribes from the read start event.
 */
using Drasario.Common;
using Drasario.Racing.Actor.VehicleActor;
using UnityEngine;

namespace Drasario.Racing.Game
{
	public class FxRewindModule : IRaceModeModule
	{
		public FxRewindModule(Core.Game.IGameMode gameMode) : base(gameMode) { }

		protected void OnDestroy()
		{
			_racersManagementModule = null;
			if(_raceModeRewindModule != null)
			{
				_raceModeRewindModule.ReadStarted -= OnRewindStarted;
				_raceModeRewindModule = null;
			}
		}

		public override void OnGameModeStart()
		{
			if(RaceMode.TryGetFirstModuleOfType<RaceModeRecordModule>(out _raceModeRewindModule) == false)
			{
				IDrasarioLogger.LogError<RacingTags.RewindTag>(" Couldn't find RaceModeRewindModule in current GameMode. Can't use FxRewinder.");
				return;
			}
			if(RaceMode.TryGetFirstModuleOfType<RacersManagementModule>(out _racersManagementModule) == false)
			{
				IDrasarioLogger.LogError<RacingTags.RewindTag>(" Couldn't find RacersManagementModule in current GameMode. Can't use FxRewinder.");
				return;
			}

			// Subscribed only when both modules were found, so the handler can use
			// _racersManagementModule.
			_raceModeRewindModule.ReadStarted += OnRewindStarted;
		}

		private void OnRewindStarted()
		{
			// A racer without an FxModule logs an error and ends the loop, so racers after it keep
			// their effects.
			for(int i = 0; i < _racersManagementModule.RacersCount; i++)
			{
				IVehicleActorFxModule fxModule = _racersManagementModule.GetRacerAtIndex(i).VehicleActor.FxModule;
				if(fxModule == null)
				{
					IDrasarioLogger.LogError<RacingTags>(GetType().Name, "No FxModule");
					return;
				}
				fxModule.ClearFx();
			}
		}

		private RaceModeRecordModule _raceModeRewindModule;
		private RacersManagementModule _racersManagementModule;
	}
}

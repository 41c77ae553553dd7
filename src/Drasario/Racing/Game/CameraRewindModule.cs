/*
 * Records each racer's camera during the race and shows a hotspot on those cameras while a rewind
 * is being read back. At game mode start it finds the record module and the racers module, creates
 * one camera step handler per racer that has a live camera, and registers each handler with the
 * record module under this module. The read start and stop events then display and cancel the
 * hotspot. Delete undoes the subscriptions and registration and deletes the handlers.
 */
using Drasario.Common;
using Drasario.Common.Record;
using Drasario.Racing.Camera;
using Drasario.Racing.Racer;
using System.Collections.Generic;
namespace Drasario.Racing.Game
{
	public class CameraRewindModule : IRaceModeModule
	{
		public CameraRewindModule(Core.Game.IGameMode gameMode, Camera.CameraHotspotSettings rewindHotSpotSettings) : base(gameMode)
		{
			_rewindHotSpotSettings = rewindHotSpotSettings;
		}

		public override void Delete()
		{
			if(_raceModeRewindModule != null)
			{
				_raceModeRewindModule.ReadStarted -= OnRewindStarted;
				_raceModeRewindModule.ReadStopped -= OnRewindStopped;
				_raceModeRewindModule.RemoveRecordHandler(this);
				_raceModeRewindModule = null;
			}

			if(_cameraStepRecordHandlers != null)
			{
				foreach(IStepRecordHandler cameraStepRecorder in _cameraStepRecordHandlers)
				{
					cameraStepRecorder.Delete();
				}
				_cameraStepRecordHandlers.Clear();
				_cameraStepRecordHandlers = null;
			}
			base.Delete();
		}

		public override void OnGameModeStart()
		{
			base.OnGameModeStart();

			// If either lookup fails, no handler is created and the read events are never
			// subscribed.
			if(RaceMode.TryGetFirstModuleOfType<RaceModeRecordModule>(out _raceModeRewindModule) == false)
			{
				IDrasarioLogger.LogError<RacingTags.RewindTag>(" Couldn't find RaceModeRewindModule in current GameMode. Can't use CameraRewinder.");
				return;
			}
			if(RaceMode.TryGetFirstModuleOfType<RacersManagementModule>(out RacersManagementModule racersModule) == false)
			{
				IDrasarioLogger.LogError<RacingTags.RewindTag>(" Couldn't find RacerManagementModule in current GameMode. Can't use RacerRewinder.");
				return;
			}

			for(int i = 0; i < racersModule.RacersCount; i++)
			{
				IRacer racer = racersModule.GetRacerAtIndex(i);
				if(racer.View == null) continue;
				IRacingCamera camera = racer.View.RacingCamera;
				// Casting to UnityEngine.Object makes the comparison use Unity's null check, so a
				// destroyed camera is skipped as well as a missing one.
				if((camera as UnityEngine.Object) == null) continue;

				_racingCameras.Add(camera);

				// The handler's step list is sized by the record module's FramesToRecord.
				IStepRecordHandler cameraStepRecordHandler = new Camera.Record.CameraStepRecordHandler<StepCircularList<Camera.Record.CameraStep>>(camera, _raceModeRewindModule.FramesToRecord);
				_raceModeRewindModule.AddRecordHandler(this, cameraStepRecordHandler);
				_cameraStepRecordHandlers.Add(cameraStepRecordHandler);
			}

			_raceModeRewindModule.ReadStarted += OnRewindStarted;
			_raceModeRewindModule.ReadStopped += OnRewindStopped;
		}

		private void OnRewindStarted()
		{
			// Each stored camera is cast to the concrete RacingCamera so it can show the rewind
			// hotspot settings.
			foreach(IRacingCamera camera in _racingCameras)
			{
				((RacingCamera)camera).DisplayHotSpot(_rewindHotSpotSettings, false);
			}
		}

		private void OnRewindStopped()
		{
			foreach(IRacingCamera camera in _racingCameras)
			{
				((RacingCamera)camera).CancelCurrentHotSpot(false);
			}
		}

		private List<IRacingCamera> _racingCameras = new List<IRacingCamera>();
		private List<IStepRecordHandler> _cameraStepRecordHandlers = new List<IStepRecordHandler>();
		private Camera.CameraHotspotSettings _rewindHotSpotSettings;
		private RaceModeRecordModule _raceModeRewindModule;
	}
}

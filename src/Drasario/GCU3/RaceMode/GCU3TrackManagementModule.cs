/*
 * Drives track and terrain streaming during race warm-up. Each WarmUp method wraps a coroutine in
 * an IAsyncOperation, starts it and returns it so the caller can track completion. Track streaming
 * waits for the current track to be deformed, then streams around the start race marker with a
 * raised time budget, and raises TrackStreamingFinished once loading settles. Terrain streaming
 * runs only when a cinematic intro exists. It waits for any weather load, places the main camera
 * at the intro's first dolly pose and then waits for the terrain loader.
 */
using System;
using System.Collections;
using Drasario.Core.Game;
using Drasario.Game.Camera;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Game;
using Drasario.Terrain;
using Drasario.TrackCommon;
using Drasario.GCU3.Race;
using UnityEngine;
using Drasario.Common;

namespace Drasario.GCU3.RaceMode
{
	using Camera = UnityEngine.Camera;
	public sealed class GCU3TrackManagementModule : ITrackManagementModule
	{
		private Action _streamingFinishedEvent;

		public GCU3TrackManagementModule(IGameMode gameMode) : base(gameMode)
		{
		}

		public event Action TrackStreamingFinished
		{
			add { _streamingFinishedEvent -= value; _streamingFinishedEvent += value; }
			remove { _streamingFinishedEvent -= value; }
		}

		public override void Delete()
		{
			_streamingFinishedEvent = null;

			base.Delete();
		}

		public override void OnGameModeStart()
		{
			base.OnGameModeStart();

			// StartTrackStreaming also enables visibility after deformation, so whichever runs
			// first turns it on.
			StartVisibility();
		}

		public override IAsyncOperation WarmUpTrackStreaming()
		{
			IAsyncOperation asyncOperation = new IAsyncOperation(StartTrackStreaming(), "Warm Up Track Streaming");

			asyncOperation.Execute();

			return asyncOperation;
		}

		public override IAsyncOperation WarmUpTerrainStreaming()
		{
			IAsyncOperation asyncOperation = new IAsyncOperation(StartTerrainStreaming(), "Warm Up Terrain Streaming");

			asyncOperation.Execute();

			return asyncOperation;
		}

		private IEnumerator StartTrackStreaming()
		{
			RaceMarkerData raceMarker = GCU3RaceModeHelpers.GetStartRaceMarker();

			// Streaming is held back until the track reports it is deformed, polling once per
			// frame.
			while (!TrackCommon.CurrentTrack.Deformed)
			{
				yield return null;
			}
			StartVisibility();

			// The budget is four times higher (0.008 against 0.002) while the initial area loads,
			// then lowered once streaming goes idle.
			TrackCommon.CurrentTrack.SetStreamingTimeBudget(0.008f);
			// Streaming centres on the start marker's position, with its orientation given as
			// Euler angles.
			TrackCommon.CurrentTrack.TryStartStreaming(raceMarker.Position, raceMarker.Orientation.eulerAngles, true);

			while (TrackCommon.CurrentTrack.IsStreamingLoadingOrUnloading)
			{
				yield return null;
			}

			TrackCommon.CurrentTrack.SetStreamingTimeBudget(0.002f);

			_streamingFinishedEvent?.Invoke();
		}

		private void StartVisibility()
		{
			TrackCommon.CurrentTrack.VisibilityEnabled = true;
		}

		private IEnumerator StartTerrainStreaming()
		{
			// Wait for the cinematic intro's starting position to be
			// available before kicking off terrain streaming.
			if (!base.GameMode.TryGetFirstModuleOfType<RaceCinematicIntroGameModeModule>(out RaceCinematicIntroGameModeModule raceCinematicIntroGameModeModule)
				|| !raceCinematicIntroGameModeModule.HasCinematicIntro)
			{
				yield break;
			}

			RaceCinematicIntro raceCinematicIntroInstance = raceCinematicIntroGameModeModule.RaceCinematicIntro;
			while (raceCinematicIntroInstance == null)
			{
				yield return null;
				raceCinematicIntroInstance = raceCinematicIntroGameModeModule.RaceCinematicIntro;
			}

			if (!raceCinematicIntroInstance.TryGetStartingPosition(out Vector3 startingPosition, out Quaternion startingRotation))
			{
				yield break;
			}

			if (base.GameMode.TryGetFirstModuleOfType<RaceWeatherLoaderModule>(out RaceWeatherLoaderModule raceWeatherLoaderModule))
			{
				if (raceWeatherLoaderModule.Loader != null)
				{
					// Waits only while the weather handle is valid and not yet done; an invalid
					// handle skips the wait entirely.
					while (raceWeatherLoaderModule.Loader.LoadingHandle.IsValid() && !raceWeatherLoaderModule.Loader.LoadingHandle.IsDone)
					{
						yield return null;
					}
				}
			}

			Camera playerRaceCamera = CameraManager.Instance.GetMainFrame().Camera;
			// Moves the main frame's camera to the intro's starting pose and enables it before
			// waiting on the terrain loader.
			playerRaceCamera.transform.SetPositionAndRotation(startingPosition, startingRotation);
			playerRaceCamera.gameObject.SetActive(true);
			playerRaceCamera.enabled = true;

			yield return new TerrainLoaderSingleton.WaitStreamingDone();
		}
	}
}

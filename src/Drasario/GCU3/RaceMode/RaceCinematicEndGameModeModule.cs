/*
 * Loads and spawns the track's end-of-race cinematic before the game mode starts.
 * OnGameModePreStart queues the async load as a required operation. The task looks up the main
 * camera and the track description, loads the prefab by its addressable key, instantiates it under
 * the game mode root and initializes it with that camera. RaceCinematicEnd stays null until then,
 * and also when the track has no end cinematic.
 */
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Core.AddressablesHelpers;
using Drasario.Core.Game;
using Drasario.Game.Camera;
using Drasario.GCU3.Catalogs;
using Drasario.Racing.Catalogs;
using UnityEngine;

namespace Drasario.GCU3.RaceMode
{
	public sealed class RaceCinematicEndGameModeModule : IGameModeModule
	{
		public RaceCinematicEnd RaceCinematicEnd
		{
			get
			{
				return _instance;
			}
		}

		private IRace _race;
		private RaceCinematicEnd _instance;
		private AddressableLoader<GameObject> _loader;

		public RaceCinematicEndGameModeModule(IGameMode gameMode, IRace race) : base(gameMode)
		{
			_race = race;
		}

		public override void Delete()
		{
			_race = null;

			// The instance is deleted first so it unbinds its timeline and drops subscribers
			// before its GameObject is destroyed; the loader is disposed afterwards.
			if (_instance != null && _instance.gameObject != null)
			{
				_instance.Delete();
				UnityEngine.Object.Destroy(_instance.gameObject);
				_instance = null;
			}

			if (_loader != null)
			{
				_loader.Dispose();
				_loader = null;
			}

			base.Delete();
		}

		public override void OnGameModePreStart(ref QueuedAsyncOperations gameModeRequiredOperations)
		{
			base.OnGameModePreStart(ref gameModeRequiredOperations);

			IAsyncOperation asyncOperation = new IAsyncOperation(GameModePreStart().AsCoroutine(), "Race Cinematic Intro Loading");
			gameModeRequiredOperations.AddOperation(asyncOperation);
		}

		private async Task GameModePreStart()
		{
			if (!CameraManager.HasInstance)
			{
				IDrasarioLogger.LogError<GCU3Tags.CinematicIntro>(this.GetType().Name, "CameraManager has no instance.");
				return;
			}

			CameraManagerFrame cameraFrame = CameraManager.Instance.GetMainFrame();
			if (cameraFrame == null)
			{
				IDrasarioLogger.LogError<GCU3Tags.CinematicIntro>(this.GetType().Name, "Main Frame is null !!!!");
			}

			UnityEngine.Camera playerRaceCamera = cameraFrame.Camera;

			if (!_race.TrackUID.TryRetrieveDescription(out TrackDescription trackDescription))
			{
				return;
			}

			// A default asset reference means the track has no end cinematic, so nothing is loaded
			// and the loader stays null.
			if (trackDescription.RaceCinematicEndAssetRef.IsDefault())
			{
				return;
			}

			_loader = new AddressableLoader<GameObject>(trackDescription.RaceCinematicEndAssetRef.RuntimeKey as string);
			_loader.TryLoadAsset();

			await _loader.LoadingHandle.Task;

			RaceCinematicEnd raceCinematicEndPrefab = _loader.GetLoadedAsset().GetComponent<RaceCinematicEnd>();
			_instance = UnityEngine.Object.Instantiate(raceCinematicEndPrefab, GameMode.GameObjectRoot);
			_instance.Initialize(playerRaceCamera);
		}
	}
}

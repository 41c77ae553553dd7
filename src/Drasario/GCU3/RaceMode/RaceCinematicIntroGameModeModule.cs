/*
 * Loads and spawns the track's intro cinematic before the game mode starts. The constructor
 * creates the loader only for a non-default asset reference, so HasCinematicIntro is known before
 * any loading. OnGameModePreStart queues the load as a required operation. That operation
 * instantiates the prefab under the game mode root and initializes it with the main camera and the
 * race mode. Other modules poll RaceCinematicIntro until that instance appears.
 */
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Core.AddressablesHelpers;
using Drasario.Core.Game;
using Drasario.Game.Camera;
using Drasario.GCU3.Catalogs;
using UnityEngine;

namespace Drasario.GCU3.RaceMode
{
	public sealed class RaceCinematicIntroGameModeModule : IGameModeModule
	{
		private AddressableLoader<GameObject> _loader = null;
		private RaceCinematicIntro _introInstance = null;

		public RaceCinematicIntro RaceCinematicIntro
		{
			get
			{
				return _introInstance;
			}
		}

		public bool HasCinematicIntro
		{
			// True as soon as the track has an intro asset, even before the instance exists.
			get { return _loader != null; }
		}

		public RaceCinematicIntroGameModeModule(IGameMode gameMode, global::Drasario.Racing.Catalogs.IRace race) : base(gameMode)
		{
			TrackDescription trackDescription;
			if(race.TrackUID.TryRetrieveDescription(out trackDescription))
			{
				if(!trackDescription.RaceCinematicIntroAssetRef.IsDefault())
				{
					_loader = new AddressableLoader<GameObject>(trackDescription.RaceCinematicIntroAssetRef.RuntimeKey as string);
				}
			}
		}

		public override void Delete()
		{
			// Deleting the instance first stops its terrain wait and unbinds its tracks before the
			// GameObject is destroyed; the loader is disposed last.
			if(_introInstance != null && _introInstance.gameObject != null)
			{
				_introInstance.Delete();
				UnityEngine.Object.Destroy(_introInstance.gameObject);
				_introInstance = null;
			}


			if(_loader != null)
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
			if(_loader == null)
			{
				return;
			}

			if(!CameraManager.HasInstance)
			{
				IDrasarioLogger.LogError<GCU3Tags.CinematicIntro>(this.GetType().Name, "CameraManager has no instance.");
				return;
			}

			CameraManagerFrame cameraFrame = CameraManager.Instance.GetMainFrame();
			if(cameraFrame == null)
			{
				IDrasarioLogger.LogError<GCU3Tags.CinematicIntro>(this.GetType().Name, "Main Frame is null !!!!");
			}

			UnityEngine.Camera playerRaceCamera = cameraFrame.Camera;
			
			_loader.TryLoadAsset();
			await _loader.LoadingHandle.Task;

			RaceCinematicIntro raceCinematicIntroPrefab = _loader.GetLoadedAsset().GetComponent<RaceCinematicIntro>();
			_introInstance = UnityEngine.Object.Instantiate(raceCinematicIntroPrefab, GameMode.GameObjectRoot);
			// The game mode is passed as a RaceMode so Initialize can read the race and resolve
			// the track's country.
			_introInstance.Initialize(playerRaceCamera, GameMode as global::Drasario.Racing.Game.RaceMode); 
		}
	}
}

/*
 * Spawns the level's track camera rig prefab and lets that rig follow a racer. During pre-start
 * the rig load is started; a pending load is added to the game mode's required operations. Once
 * that load succeeds, the rig registers itself with the main camera frame, and a failed load is
 * only logged.
 */
using Drasario.Common;
using Drasario.Game.Camera;
using Drasario.Racing.Racer;
using UnityEngine;

namespace Drasario.Racing.Game
{
	public sealed class TrackCameraModule : Core.Game.IGameModePrefabSpawnerModule<TrackCameraRig>
	{
		public TrackCameraModule(Core.Game.IGameMode gameMode, string levelName) : base(gameMode, levelName) { }

		public override void OnGameModePreStart(ref QueuedAsyncOperations gameModeRequiredOperations)
		{
			base.OnGameModePreStart(ref gameModeRequiredOperations);

			UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle<GameObject> loadHandle;
			// The completion callback and queued operation are attached only while the load is
			// still pending.
			bool isLoadingDone = TryLoadPrefab(out loadHandle, true);
			if(isLoadingDone == false)
			{
				loadHandle.Completed += OnTrackRigLoadDone;
				IAsyncOperation request = new IAsyncOperation(loadHandle, "load TrackRig");
				gameModeRequiredOperations.AddOperation(request);
				return;
			}
		}

		private void OnTrackRigLoadDone(UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle<GameObject> loadTrackRigHandle)
		{
			if(loadTrackRigHandle.Status == UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus.Succeeded)
			{
				PrefabInstance.RegisterCameraModule("Main Frame");
			}
			else
			{
				Common.Logger.LogError("Drasario.Racing.Game", "Loading failed for TrackCameraModule.");
			}
		}

		public void SwitchToTrackCameraOn(IRacer racer)
		{
			PrefabInstance.SetTarget(racer.VehicleActor.transform);
			// Without a CameraManager instance only the rig's target changes, and the main frame
			// is not switched.
			if(BaseSceneSingleton<CameraManager, SingletonNotAutoCreatable>.HasInstance)
			{
				BaseSceneSingleton<CameraManager, SingletonNotAutoCreatable>.Instance.GetMainFrame().TrySwitchToModule(PrefabInstance);
			}
		}

		/// <summary>
		/// The base spawner is given this prefix for the rig asset.
		/// </summary>
		protected override string GetAssetPrefix() { return RIG_PATH; }

		private const string RIG_PATH = "TrackCameraRig_";
	}
}

/*
 * Loads the track preview camera rig prefab in the same way. A pending load is queued into the
 * game mode's required operations, and on success the rig registers with the main camera frame; a
 * failed load is only logged.
 */
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.Racing.Camera;
using UnityEngine;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Drasario.Racing.Game
{
	public class TrackPreviewCameraModule : IGameModePrefabSpawnerModule<TrackPreviewCameraRig>
	{
		public TrackPreviewCameraModule(IGameMode gameMode, string trackName) : base(gameMode, trackName) {  }

		public override void OnGameModePreStart(ref QueuedAsyncOperations gameModeRequiredOperations)
		{
			base.OnGameModePreStart(ref gameModeRequiredOperations);

			AsyncOperationHandle<GameObject> loadHandle;
			bool isLoadingDone = TryLoadPrefab(out loadHandle, true);
			// When TryLoadPrefab reports the load as done, no callback is attached and no
			// operation is queued.
			if(isLoadingDone == false)
			{
				loadHandle.Completed += OnTrackPreviewRigLoadDone;
				IAsyncOperation request = new IAsyncOperation(loadHandle, "load TrackPreviewRig");
				gameModeRequiredOperations.AddOperation(request);
				return;
			}
		}

		protected void OnTrackPreviewRigLoadDone(AsyncOperationHandle<GameObject> loadTrackPreviewRigHandle)
		{
			if(loadTrackPreviewRigHandle.Status == AsyncOperationStatus.Succeeded)
			{
				PrefabInstance.RegisterCameraModule("Main Frame");
			}
			else
			{
				Common.Logger.LogError("Drasario.Racing.Game", "Loading failed for TrackPreviewCameraModule.");
			}
		}

		/// <summary>
		/// Prefix handed to the base spawner for the preview rig asset.
		/// </summary>
		protected override string GetAssetPrefix() { return PREVIEW_RIG_PATH; }

		private const string PREVIEW_RIG_PATH = "TrackPreviewCameraRig_";
	}
}

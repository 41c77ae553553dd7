/*
 * Loads and spawns a track's ambience audio prefab as part of game mode pre-start. The constructor
 * turns the track name into the prefab key. Pre-start loads the ambience bank and queues the
 * prefab load, and a successful load enables the module; a failed one only logs a warning.
 */
using Drasario.Common;
using Drasario.Core.Audio.FMOD;
using Drasario.Core.Game;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Audio;
using UnityEngine;
using UnityEngine.ResourceManagement.AsyncOperations;
using Logger = Drasario.Common.Logger;

namespace Drasario.Racing.Game
{
    public class TrackAudioModule : IGameModePrefabSpawnerModule<TrackAudioRig>
    {
        /// <summary>
        /// The key is this prefix plus the track name, so a track named Oval yields
        /// "TrackAudio_Oval".
        /// </summary>
        private const string AMBIANCE_AUDIO_PATH = "TrackAudio_";
        private const string AMBIANCE_BANK_PATH = "Ambiance_Race";
        
        public TrackAudioModule(IGameMode gameMode, string trackName) : base(gameMode, GetTrackAudioAssetRefKey(trackName))
        {
        }

        /// <summary>
        /// The bank is loaded on every pre-start. The prefab load joins the required operations
        /// only when TryLoadPrefab succeeds.
        /// </summary>
        public override void OnGameModePreStart(ref QueuedAsyncOperations gameModeRequiredOperations)
        {
            base.OnGameModePreStart(ref gameModeRequiredOperations);

            AudioManagerFMOD.Instance.LoadBank(AMBIANCE_BANK_PATH);

            AsyncOperationHandle<GameObject> loadTrackAudioHandle = default;
            if (TryLoadPrefab(out loadTrackAudioHandle))
            {
                loadTrackAudioHandle.Completed += OnTrackAudioLoadDone;
                var asyncOp = new IAsyncOperation(loadTrackAudioHandle, "load TrackAudio");
                gameModeRequiredOperations.AddOperation(asyncOp);
            }
        }

        /// <summary>
        /// Playback starts only on success; on failure, the module stays disabled.
        /// </summary>
        private void OnTrackAudioLoadDone(AsyncOperationHandle<GameObject> loadTrackAudioHandle)
        {
            if (loadTrackAudioHandle.Status == AsyncOperationStatus.Succeeded)
                PlayTrackAudio();
            else
                Logger.LogWarning(GetType().Name, "Track audio loading failed");
        }

        #region Ambiance Music

        public void PlayTrackAudio()
        {
            Enable();
        }

        public void StopTrackAudio()
        {
            Disable();
        }

        #endregion

        private static string GetTrackAudioAssetRefKey(string trackName)
        {
            return AMBIANCE_AUDIO_PATH + trackName;
        }
    }
}

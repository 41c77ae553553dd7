/*
 * Scene component that plays or stops one configured music event on one layer through the music
 * manager. Both actions do nothing when no manager instance exists. A play that counts as played
 * is followed by applying the component's parameters to the layer, and each outcome is logged.
 * Stop results are discarded.
 */
using FMODUnity;
using Drasario.Common;
using Drasario.Core.Audio.FMOD;
using UnityEngine;

namespace Drasario.GCU3.Audio
{
    /// <summary>
    /// Specific version of <see cref="MonoBehaviour"/> usable with <see cref="GCU3MusicManager"/> and GCU3 multi-layers support
    /// </summary>
    [UseVisualElements]
    [HelpURL("https://docs.example/wiki/spaces/GCU3/pages/4050518030/GCU3MusicManager")]
    public sealed class GCU3MusicPlayer : MonoBehaviour
    {
        #region Fields

        [SerializeField][MusicManagerEvent] private EventReference _event;
        [SerializeField][FMODParameters(nameof(_event))] private FMODParametersApplier _parametersApplier = new FMODParametersApplier();
        [SerializeField][Range(byte.MinValue, byte.MaxValue)] private byte _layer = default;
        #endregion

        #region Behaviour

        public void PlayMusic(bool forceImmediateStop = false)
        {
            if (GCU3MusicManager.HasInstance)
            {
                // Fades out the previous music by default. Pass true to cut it immediately.
                var result = GCU3MusicManager.Instance.TryPlayMusic(_layer, _event, forceImmediateStop);
                LogResult(result);

                if (result.Played())
                {
                    // Needed because TryPlayMusic resets the layer's parameters when it stores the
                    // event.
                    GCU3MusicManager.Instance.SetMusicParameters(_layer, _parametersApplier);
                }
            }
        }

        public void StopMusic(bool forceImmediateStop)
        {
            if (GCU3MusicManager.HasInstance)
            {
                // Stops this component's layer. If a higher layer exists, the audible music does
                // not change.
                _ = GCU3MusicManager.Instance.TryStopMusic(_layer, forceImmediateStop);
            }
        }

        private void LogResult(GCU3MusicManager.PlayResult playResult)
        {
            // SUCCESS logs nothing. ALREADY_PLAYING is a debug message, and both error results are
            // warnings.
            switch (playResult)
            {
                case GCU3MusicManager.PlayResult.ALREADY_PLAYING:
                    IDrasarioLogger.LogDebug<GCU3Tags.Audio>($"Could not play music {_event} because it is already playing", gameObject);
                    break;
                case GCU3MusicManager.PlayResult.ERROR_FMOD:
                    IDrasarioLogger.LogWarning<GCU3Tags.Audio>($"Could not play music {_event}, FMOD returned an error !", gameObject);
                    break;
                case GCU3MusicManager.PlayResult.ERROR_NULLEVENT:
                    IDrasarioLogger.LogWarning<GCU3Tags.Audio>($"Could not play music {_event}, as the event is NULL!", gameObject);
                    break;
            }
        }

        #endregion
    }
}

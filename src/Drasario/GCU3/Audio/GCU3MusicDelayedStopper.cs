/*
 * Stops the music on one layer after a delay, but only if every configured condition still holds
 * when the delay ends. StartDelayedStop records the GUID now playing on _layerToStop and starts
 * WaitToStop without awaiting it, so the call returns at once and each call runs its own
 * independent wait. After the delay, WaitToStop checks again that the music manager exists and
 * passes the recorded data to each condition. It calls TryStopMusic on the layer only if no
 * condition refuses.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.Core.UI;
using Drasario.GCU3.UI;
using FMOD;
using UnityEngine;

namespace Drasario.GCU3.Audio
{
    /// <summary>
    /// Utility component to handle delayed stopping of music, but making sure this music is still the one we want to stop
    /// </summary>
    [Common.UseVisualElements]
    public sealed class GCU3MusicDelayedStopper : MonoBehaviour
    {
        /// <summary>
        /// Recorded data passed to the conditions, so they can compare the layer's current music
        /// against what was playing when the stop was requested.
        /// </summary>
        public struct StoppingMusicData
        {
            public GUID MusicGUID;
            public byte LayerToStop;
        }
        
        [Tooltip("Delay before stopping if conditions are met")]
        [SerializeField]
        private float _delay = 1f;
        [Tooltip("Layer on which the delayed stop has to occur")]
        [SerializeField, Range(byte.MinValue, byte.MaxValue)]
        private byte _layerToStop;

        [Tooltip("Conditions that must be met once the delay is over. If not, the stop is \"cancelled\"")]
        [SerializeReference, SerializeReferenceDropdown]
        private List<IMusicStopperCondition> _conditions = new List<IMusicStopperCondition>();

        public void StartDelayedStop()
        {
            if (!GCU3MusicManager.HasInstance)
            {
                return;
            }
            GUID guidToStop = GCU3MusicManager.Instance.GetLayerMusicGUID(_layerToStop);
            // No valid music on the layer means there is nothing to stop, so no wait is started.
            if (guidToStop == GCU3MusicManager.INVALID_GUID)
            {
                return;
            }
            WaitToStop(_delay, _conditions, new StoppingMusicData()
            {
                MusicGUID = guidToStop,
                LayerToStop = _layerToStop
            });
        }
        
        private static async Task WaitToStop(float delay, IReadOnlyList<IMusicStopperCondition> conditions, StoppingMusicData stoppingMusicData)
        {
            // Seconds are converted through Constants.SToMS and truncated to a whole number of
            // milliseconds.
            await Task.Delay((int)(delay * Constants.SToMS)); 
            if (!GCU3MusicManager.HasInstance)
            {
                IDrasarioLogger.LogWarning<GCU3Tags.Audio>($"{nameof(GCU3MusicDelayedStopper)}: there is no {nameof(GCU3MusicManager)} left after {delay} seconds, abort.");
                return;
            }
            for (int count = conditions?.Count ?? 0, i = 0; i < count; i++)
            {
                // Only an explicit false cancels the stop. A null entry yields null and is
                // skipped, and a null or empty list lets the stop go ahead.
                if (conditions[i]?.IsValid(stoppingMusicData) == false)
                {
                    return;
                }
            }

            GCU3MusicManager.Instance.TryStopMusic(stoppingMusicData.LayerToStop);
        }
    }
}

using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;
using UnityEngine.UI;
using FMODUnity;
using Drasario.Common;

namespace Drasario.GCU3.UI.DriveRating
{
    /// <summary>
    /// UI component representing a single tier in the drive rating display.
    /// Controls the visual representation and animation of a single performance tier.
    /// </summary>
    public sealed class DriveRatingTierUI : MonoBehaviour
    {
        [SerializeField]
        private Image _image;
        [SerializeField]
        private Image[] _outlines;
        [SerializeField]
        private PlayableDirector _director;

        /// <summary>
        /// Image.fillAmount is clamped by Unity to 0..1.
        /// </summary>
        public float FillAmount { get => _image.fillAmount; set => _image.fillAmount = value; }
        public Image Image { get => _image; }

        private TaskCompletionSource<TimelineAsset> _completionSource;

        public void Fill(float fillAmount)
        {
            _image.fillAmount = fillAmount;
        }

        /// <summary>
        /// Plays this tier's director once and completes when it stops; a second Bump before the
        /// first ends replaces the completion source and completes the first await.
        /// </summary>
        public async Task Bump()
        {
            var source = new TaskCompletionSource<TimelineAsset>();
            try
            {
                var previous = _completionSource;
                _completionSource = source;
                previous?.TrySetResult(null);

                // Subscribed before Play so a stop raised during Play still completes the task.
                _director.stopped += OnDirectorStopped;
                _director.Play();

                await source.Task;
            }
            catch (TaskCanceledException)
            {
                // Task was canceled — safe to ignore
                return;
            }
            catch (Exception ex)
            {
                IDrasarioLogger.LogError<GCU3Tags>(GetType().Name, ex.Message);
            }
            finally
            {
                // Always unsubscribes, so repeated bumps never stack handlers.
                _director.stopped -= OnDirectorStopped;
                if (_completionSource == source)
                    _completionSource = null;
            }
        }

        private void OnDirectorStopped(PlayableDirector director)
        {
            // Null-conditional because the source is cleared once the bump ends, and a later stop
            // must be ignored.
            _completionSource?.TrySetResult(null);
        }
    }
}

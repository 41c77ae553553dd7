/*
 * Wraps a VideoPlayer to prepare and play a clip or a URL with optional mute and loop settings,
 * and to call back when playback reaches its end. The PlayVideo overloads first prepare the
 * source, then subscribe the end handler and start playing. The handler runs the stored callback
 * and, for a non-looping video, unsubscribes and clears it; OnDestroy drops both the callback and
 * the subscription.
 */
using System;
using UnityEngine;
using UnityEngine.Video;

namespace Drasario.CoreUI
{
    public class UIVideoPlayer : MonoBehaviour
    {
        [SerializeField]
        private VideoPlayer _videoPlayer;

        private Action _onVideoPlayed;

        #region Monobehaviour

        protected void OnDestroy()
        {
            _onVideoPlayed = null;
            if (_videoPlayer != null)
            {
                _videoPlayer.loopPointReached -= OnVideoLoopPointReached;
            }
        }
        #endregion

        public void PrepareVideo(string videoPath, UIVideoSettings settings = null)
        {
            _videoPlayer.url = videoPath;
            // Without settings the player keeps its current loop and audio settings, including
            // those applied by an earlier call.
            if (settings != null)
            {
                SetupVideoPlayer(settings);
            }
            // Prepare starts loading; the PlayVideo overloads call Play right after it without
            // waiting for preparation to finish.
            _videoPlayer.Prepare();
        }

        public void PrepareVideo(VideoClip videoClip, UIVideoSettings settings = null)
        {
            _videoPlayer.clip = videoClip;
            if (settings != null)
            {
                SetupVideoPlayer(settings);
            }
            _videoPlayer.Prepare();
        }

        /// <summary>
        /// Every call replaces the previous handler and callback, so calling this again before the
        /// clip ends does not make the callback run more than once.
        /// </summary>
        public void PlayVideo(Action onVideoPlayed = null)
        {
            _onVideoPlayed = onVideoPlayed;
            _videoPlayer.loopPointReached -= OnVideoLoopPointReached;
            _videoPlayer.loopPointReached += OnVideoLoopPointReached;
            _videoPlayer.Play();
        }

        /// <summary>
        /// Plays a video that is located in the StreamingAssets folder.
        /// </summary>
        /// <param name="videoPath">videoPath should be composed with either $"{Application.streamingAssetsPath}/..."
        /// or on Quest with "jar:file://" + Application.dataPath + "!/assets/..."</param>
        /// <param name="settings"></param>
        /// <param name="onVideoPlayed"></param>
        public void PlayVideo(string videoPath, UIVideoSettings settings = null, Action onVideoPlayed = null)
        {
            PrepareVideo(videoPath, settings);
            PlayVideo(onVideoPlayed);
        }

        public void PlayVideo(VideoClip videoClip, UIVideoSettings settings = null, Action onVideoPlayed = null)
        {
            PrepareVideo(videoClip, settings);
            PlayVideo(onVideoPlayed);
        }

        protected void OnVideoLoopPointReached(VideoPlayer videoPlayer)
        {
            // The callback is copied before the field is cleared, so a non-looping video still
            // invokes it once, and a callback that starts a new video keeps its new callback.
            Action onVideoPlayed = _onVideoPlayed;
            // A looping video keeps its subscription and callback, so the callback runs at every
            // loop point.
            if (!videoPlayer.isLooping)
            {
                _videoPlayer.loopPointReached -= OnVideoLoopPointReached;
                _onVideoPlayed = null;
            }

            onVideoPlayed?.Invoke();
        }

        public void StopVideo()
        {
            // Stopping leaves the end handler subscribed and the callback stored.
            _videoPlayer.Stop();
        }

        private void SetupVideoPlayer(UIVideoSettings settings)
        {
            _videoPlayer.isLooping = settings.Loop;
            // Muted videos send audio nowhere; otherwise audio goes straight to output.
            _videoPlayer.audioOutputMode = settings.Mute ? VideoAudioOutputMode.None : VideoAudioOutputMode.Direct;
        }

        public void SetRenderTexture(RenderTexture renderTexture)
        {
            // Frames go to this texture only when the player's render mode targets a render
            // texture.
            _videoPlayer.targetTexture = renderTexture;
        }
    }
}

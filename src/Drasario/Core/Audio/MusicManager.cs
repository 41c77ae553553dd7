using System.Collections;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.Core.Maths;
using UnityEngine;
using UnityEngine.Audio;

namespace Drasario.Core.Audio
{
    /// <summary>
    /// A simple Music manager that manages music via a LIFO stack.
    /// Allows to push and pop music easily, to handle simple music crossfade between scenes.
    /// Expose a SerializedField param to modify the crossfade duration in between music played.
    /// By default, this manager should be put on the Bootstrap scene,
    ///  and be part of the persistent scene for the entire game duration.
    /// </summary>
    [RequireComponent(typeof(AudioSource))]
    public class MusicManager : Singleton<MusicManager>
    {
        [SerializeField] private AudioMixerGroup _defaultMixerGroup = null;
        [SerializeField] private AudioMixerGroup _mainModeMixerGroup = null;
        public AudioMixerGroup MainModeMixerGroup => _mainModeMixerGroup;
        [SerializeField] private float _crossfadeTime = 1f;
        private AudioSource _musicAudioSource = null;
        /// <summary>
        /// The top of the stack is always the container that is audible; containers below it only
        /// keep their playback position for when they resume.
        /// </summary>
        private Stack<MusicContainer> _musicStack = new Stack<MusicContainer>();
        private Coroutine _delayedCallbackCoroutine = null;
        private Coroutine _fadeInCoroutine = null;
        private Coroutine _fadeOutCoroutine = null;
        private bool _isPaused = false;

        /// <summary>
        /// Any object registered here blocks the muffled pause mode, even while activators ask for
        /// it.
        /// </summary>
        private Preventer<object> _pauseModePreventer = new Preventer<object>();
        /// <summary>
        /// Each key is an object asking for pause mode; its options say whether the request is
        /// dropped when the next loading starts.
        /// </summary>
        private PreventerWithParameters<object, PauseModeOptions> _pauseModeActivator = new PreventerWithParameters<object, PauseModeOptions>();
        private InterpolationTimer _pauseModeFader = new InterpolationTimer();
        private const string _pauseSFXParameterName = "PauseSFX";
        protected const float _pauseSFXFadeDuration = 0.25f;

        private class PauseModeOptions : IPreventerParameters
        {
            private bool _removeAtNextLoading;
            public bool RemoveAtNextLoading => _removeAtNextLoading;

            public PauseModeOptions()
            {
                _removeAtNextLoading = false;
            }

            public PauseModeOptions(bool removeAtNextLoading)
            {
                _removeAtNextLoading = removeAtNextLoading;
            }
        }

        #region Game Mode Connection

        private void OnGameModeStarted(IGameMode gameMode)
        {
            // The cast and implicit bool check skip game modes that are destroyed Unity objects or
            // not Unity objects at all.
            if(gameMode as UnityEngine.Object)
            {
                PushPlaylist(gameMode.GameModePlaylist, gameMode.GetMusicAudioMixerGroup());
            }
        }

        private void OnGameModeStopped(IGameMode stoppedGameMode)
        {
            ClearStack(true);
        }

        private void OnNextLoadingStarted(GameModeInfo gameModeInfo)
        {
            // Only requests flagged removeAtNextLoading are expected to go here; anything left
            // afterwards is logged and then wiped anyway.
            _pauseModeActivator.RemoveAll(e => e.RemoveAtNextLoading);

            if(!((IPreventer<object>)_pauseModeActivator).IsEmpty())
            {
                Drasario.Common.Logger.LogWarning(nameof(MusicManager), "Still have PauseMode Activator activated at GameModeStop (clean it)");
            }
            ((IPreventer<object>)_pauseModeActivator).Delete();
            if(!((IPreventer<object>)_pauseModePreventer).IsEmpty())
            {
                Drasario.Common.Logger.LogWarning(nameof(MusicManager), "Still have PauseMode Preventer activated at GameModeStop (clean it)");
            }
            ((IPreventer<object>)_pauseModePreventer).Delete();

            // Both sets are now empty, so this fades the pause effect back out.
            UpdatePauseSFXState();
        }

        /// <summary>
        /// In case the music contain multiple audio clip or is looping, we want to delay later on, that's when we need this callback
        /// </summary>
        /// <param name="musicContainer"></param>
        private void OnAudioClipPlayEnd(MusicContainer musicContainer)
        {
            // With several clips the playlist always moves on to the next one, so ShouldLoop only
            // matters for a single clip.
            bool hasMultipleClips = musicContainer.AudioClips.Count > 1;
            if (hasMultipleClips)
            {
                musicContainer.SelectNewClip();
                // No fade is needed here because DelayedCallbackAtMusicEnd already faded the
                // previous clip out over the crossfade time.
                PlayContainer(musicContainer, false);
            }
            else if (!musicContainer.ShouldLoop)
            {
                // In case we have a single clip that is not implied to loop, we just want to remove it from the stack, the music won't be played anymore !
                PopMusic();
            }
        }

        #endregion

        #region MonoBehaviour

        protected override void OnDestroy()
        {
            if(GameModeManager.HasInstance)
            {
                GameModeManager.Instance.GameModeStarted -= OnGameModeStarted;
                GameModeManager.Instance.GameModeStopped -= OnGameModeStopped;
                GameModeManager.Instance.GameModeLoadingStarted -= OnNextLoadingStarted;
            }
            // The preventers are nulled so that late Remove calls from other objects, which check
            // for null, do nothing after destruction.
            if(_pauseModePreventer != null)
            {
                ((IPreventer<object>)_pauseModePreventer).Delete();
                _pauseModePreventer = null;
            }
            if (_pauseModeActivator != null)
            {
                ((IPreventer<object>)_pauseModeActivator).Delete();
                _pauseModeActivator = null;
            }
            StopCoroutines();
            // Stopping without a fade, because no coroutine can run on a destroyed object.
            ClearStack(false);
            _musicAudioSource = null;
            base.OnDestroy();
        }

        private void Start()
        {
            _musicAudioSource = gameObject.GetComponent<AudioSource>();

            if (_musicAudioSource == null)
            {
                Debug.LogError("[MusicManager] There should be an AudioSource on this gameobject.");
            }

            if (GameModeManager.Instance != null)
            {
                GameModeManager.Instance.GameModeStarted += OnGameModeStarted;
                GameModeManager.Instance.GameModeStopped += OnGameModeStopped;
                GameModeManager.Instance.GameModeLoadingStarted += OnNextLoadingStarted;
            }
        }

        private void Update()
        {
            // The mixer value is only pushed while a fade is running, so idle frames make no mixer
            // call.
            if(_pauseModeFader.IsActive())
            {
                _pauseModeFader.Update();
                UpdatePauseSFXValue();
            }
        }

        #endregion

        #region Stack Music Management

        /// <summary>
        /// Pushes a music in the stack, and handles crossfade with the previously played one in the stack
        /// </summary>
        /// <param name="music"></param>
        public bool PushMusic(AudioClip music, bool shouldLoop, AudioMixerGroup mixerGroup = null, bool shouldCut = false)
        {
            if (music == null)
            {
                return false;
            }
            return PushMusic(new List<AudioClip>() { music }, shouldLoop, false, mixerGroup, shouldCut);
        }

        public bool PushMusic(List<AudioClip> musics, bool shouldLoop, bool chooseRandom, AudioMixerGroup mixerGroup = null, bool shouldCut = false)
        {
            // A null list throws here; an empty list returns false so callers such as MusicPlayer
            // know that nothing was pushed and must not pop.
            if (musics.Count == 0)
            {
                return false;
            }
            // The previous top is read before the push so it can be faded out; it stays on the
            // stack underneath.
            MusicContainer previousContainer = _musicStack.Count > 0 ? _musicStack.Peek() : null;
            MusicContainer containerToPlay = new MusicContainer(musics, mixerGroup != null ? mixerGroup : _defaultMixerGroup, shouldLoop, chooseRandom);
            _musicStack.Push(containerToPlay);
            if (shouldCut)
            {
                PlayContainer(containerToPlay, false);
            }
            else
            {
                CrossfadeContainers(containerToPlay, previousContainer);
            }
            return true;
        }

        public bool PushPlaylist(MusicPlaylist playlist, AudioMixerGroup audioMixerGroup)
        {
            // IsEmpty also treats a list that holds only null clips as empty, so such a playlist
            // never reaches the stack.
            return (!playlist.IsEmpty) && PushMusic(playlist.Clips, playlist.Loop, playlist.Shuffle, audioMixerGroup);
        }

        /// <summary>
        /// Pops a music out of the stack, and handles crossfade with the previously played one in the stack
        /// </summary>
        public void PopMusic()
        {
            if (_musicStack.Count > 0)
            {
                MusicContainer containerToStop = _musicStack.Pop();
                // The container that becomes audible again resumes from its saved ClipStopTime,
                // which the fade-out stored when it was covered.
                MusicContainer containerToPlay = _musicStack.Count > 0 ? _musicStack.Peek() : null;
                if (containerToPlay != null)
                {
                    CrossfadeContainers(containerToPlay, containerToStop);
                }
                else
                {
                    StopContainer(containerToStop, true);
                }
            }
        }

        /// <summary>
        /// Pops the container pushed for the given playlist: from the top as PopMusic does, or from
        /// under the top without touching the music that plays. Nothing happens once it is gone.
        /// </summary>
        public void PopPlaylist(MusicPlaylist playlist)
        {
            // The array runs from the top of the stack down, and each container holds the very
            // clip list that it was pushed with.
            MusicContainer[] containers = _musicStack.ToArray();
            int index = System.Array.FindIndex(containers, container => container.AudioClips == playlist.Clips);
            if (index == 0)
            {
                PopMusic();
            }
            else if (index > 0)
            {
                _musicStack.Clear();
                for (int i = containers.Length - 1; i >= 0; i--)
                {
                    if (i != index)
                    {
                        _musicStack.Push(containers[i]);
                    }
                }
            }
        }

        /// <summary>
        /// This should clear the whole stack of music containers, and stop the last music if any.
        /// </summary>
        /// <param name="fade"></param>
        public void ClearStack(bool fade)
        {
            if (_musicStack.Count > 0)
            {
                // Only the top container is playing, so stopping it is enough; the others are
                // simply dropped with the clear.
                MusicContainer containerToStop = _musicStack.Peek();
                _musicStack.Clear();
                StopContainer(containerToStop, fade);
            }
        }

        #endregion

        #region Pause Management

        public void PauseMusic()
        {
            // _isPaused also freezes the end-of-clip watcher, which would otherwise read a stalled
            // time as the end of the clip.
            _musicAudioSource.Pause();
            _isPaused = true;
        }

        public void ResumeMusic()
        {
            _musicAudioSource.UnPause();
            _isPaused = false;
        }

        public void WantPauseMode(object obj, bool removeAtNextLoading = false)
        {
            // Add is called without a null check, unlike Remove, so calling this after OnDestroy
            // is not guarded.
            _pauseModeActivator.Add(obj, new PauseModeOptions(removeAtNextLoading));
            UpdatePauseSFXState();
        }

        public void DontWantPauseMode(object obj)
        {
            if (_pauseModeActivator != null)
            {
                _pauseModeActivator.Remove(obj);
                UpdatePauseSFXState();
            }
        }

        public void AddPauseModePreventer(object obj)
        {
            _pauseModePreventer.Add(obj);
            UpdatePauseSFXState();
        }

        public void RemovePauseModePreventer(object obj)
        {
            if (_pauseModePreventer != null)
            {
                _pauseModePreventer.Remove(obj);
                UpdatePauseSFXState();
            }
        }

        #endregion

        #region Music Container and Coroutines Management

        /// <summary>
        /// Will play the given music container, and stop the current one if any
        /// </summary>
        /// <param name="container"></param>
        /// <param name="fade"></param>
        private void PlayContainer(MusicContainer container, bool fade)
        {
            if (container != null)
            {
                // Any running fade or end watcher belongs to the previous clip and would otherwise
                // fire on the new one.
                StopCoroutines();
                if (fade)
                {
                    _fadeInCoroutine = StartCoroutine(FadeInContainer(container));
                }
                else
                {
                    //This boolean condition is here cause we often just want to continue playback on current song from stopping time, when we have a music that is looping w/ no additional audio clip
                    if (!container.ShouldLoop || !(_musicAudioSource.clip == container.GetCurrentAudioClip()))
                    {
                        ConfigureAudioSource(container);
                        _musicAudioSource.Play();
                        _musicAudioSource.volume = 1;
                    }
                    // An end watcher is needed only to switch clips or to pop a one-shot; a
                    // looping single clip never ends.
                    if ((container.AudioClips.Count > 1) || !container.ShouldLoop)
                    {
                        float crossFadeTimeForSwitchingSong = (container.AudioClips.Count > 1) ? _crossfadeTime : 0;
                        _delayedCallbackCoroutine = StartCoroutine(DelayedCallbackAtMusicEnd(_musicAudioSource, container, OnAudioClipPlayEnd, crossFadeTimeForSwitchingSong));
                    }
                }
            }
        }

        /// <summary>
        /// Explicitly compute the remaining duration before the end of the music by using the given audioSource's clip and time
        /// </summary>
        /// <param name="audioSource"></param>
        /// <returns></returns>
        private float ComputeRemainingDuration(AudioSource audioSource)
        {
            if(audioSource != null && audioSource.clip != null)
            {
                float clipDuration = audioSource.clip.length;
                float currentTime = audioSource.time;
                if (currentTime >= clipDuration)
                {
                    // This branch covers a time reported past the clip length, and the result is
                    // kept above zero. Example: length 10 and time 10.5 give 9.5.
                    return Mathf.Max((2f * clipDuration) - currentTime, float.Epsilon);
                }
                return (clipDuration - currentTime);
            }
            // float.Epsilon lets the watcher loop exit on its first check when there is no clip.
            return float.Epsilon;
        }

        /// <summary>
        /// Will stop the given music container, and resume the previous one if any
        /// </summary>
        /// <param name="container"></param>
        /// <param name="fade"></param>
        private void StopContainer(MusicContainer container, bool fade)
        {
            if (container != null)
            {
                StopCoroutines();
                if (fade)
                {
                    _fadeOutCoroutine = StartCoroutine(FadeOutContainer(container));
                }
                else
                {
                    _musicAudioSource.Stop();
                    _musicAudioSource.volume = 1;
                    _musicAudioSource.clip = null;
                }
            }
        }

        /// <summary>
        /// Will crossfade the two music containers, by fading out the old and fading in the new container
        /// </summary>
        /// <param name="newContainer"></param>
        /// <param name="oldContainer"></param>
        private void CrossfadeContainers(MusicContainer newContainer, MusicContainer oldContainer)
        {
            if (newContainer != null)
            {
                StopCoroutines();
                if (oldContainer != null)
                {
                    // This coroutine is not stored, so a later StopCoroutines cannot cancel it,
                    // only the fades it starts.
                    StartCoroutine(CrossfadeContainersCoroutine(newContainer, oldContainer));
                }
                else
                {
                    PlayContainer(newContainer, true);
                }
            }
        }

        /// <summary>
        /// Stop all the old coroutines if any is running
        /// </summary>
        private void StopCoroutines()
        {
            if (_fadeInCoroutine != null)
            {
                StopCoroutine(_fadeInCoroutine);
                _fadeInCoroutine = null;
            }
            if (_fadeOutCoroutine != null)
            {
                StopCoroutine(_fadeOutCoroutine);
                _fadeOutCoroutine = null;
            }
            if (_delayedCallbackCoroutine != null)
            {
                StopCoroutine(_delayedCallbackCoroutine);
                _delayedCallbackCoroutine = null;
            }
        }

        /// <summary>
        /// Configure the audio source for playing the music container
        /// </summary>
        /// <param name="container"></param>
        private void ConfigureAudioSource(MusicContainer container)
        {
            AudioClip clipToPlay = container.GetCurrentAudioClip();
            _musicAudioSource.clip = clipToPlay;
            _musicAudioSource.loop = container.ShouldLoop;
            // Seeking to ClipStopTime resumes a covered container. A fresh container starts at its
            // default of zero, which this code assumes.
            _musicAudioSource.time = container.ClipStopTime;
            _musicAudioSource.volume = 1;
            _musicAudioSource.outputAudioMixerGroup = container.AudioMixerGroup;
        }

        #endregion


        #region Coroutines

        private IEnumerator DelayedCallbackAtMusicEnd(AudioSource musicAudioSource, MusicContainer musicContainer, System.Action<MusicContainer> callback, float fadeOutDuration = 0)
        {
            // The remaining time is measured from the current position, so it is added to that
            // position to get the absolute end time compared with the source time below. This
            // holds wherever playback starts.
            float finalTime = musicAudioSource.time + ComputeRemainingDuration(_musicAudioSource);
            float currentMusicTime = musicAudioSource.time;
            float fadeOutTime = finalTime - fadeOutDuration;
            float fadeValue = 1f;
            // Example: a 1 s fade on a clip ending at 120 starts at 119. At time 119.5 the volume
            // is 0.5.
            float invFadeOutDuration = fadeOutDuration > 0 ? (1f / fadeOutDuration) : 1f;
            // Check when time does not progress anymore (music is ending)
            while (currentMusicTime < finalTime && musicAudioSource.time >= currentMusicTime)
            {
                if(!_isPaused)
                {
                    currentMusicTime = musicAudioSource.time;
                    // Handle fade out while waiting
                    if (fadeOutDuration > 0 && currentMusicTime >= fadeOutTime)
                    {
                        fadeValue = Mathf.Clamp(1f - ((currentMusicTime - fadeOutTime) * invFadeOutDuration), 0f, 1f);
                        _musicAudioSource.volume = fadeValue;
                    }
                }
                // Wait for the next update tick
                yield return null;
            }
            // When time does not progress anymore (music is ending), call the callback
            callback.Invoke(musicContainer);
        }

        private IEnumerator CrossfadeContainersCoroutine(MusicContainer containerToPlay, MusicContainer containerToStop)
        {
            // The fades run one after the other, out then in, so the full transition takes twice
            // _crossfadeTime.
            _fadeOutCoroutine = StartCoroutine(FadeOutContainer(containerToStop));
            yield return _fadeOutCoroutine;
            _fadeInCoroutine = StartCoroutine(FadeInContainer(containerToPlay));
            yield return _fadeInCoroutine;
        }

        private IEnumerator FadeInContainer(MusicContainer containerToPlay)
        {
            ConfigureAudioSource(containerToPlay);
            float startVolume = 0.0f;
            // ConfigureAudioSource just set the volume to 1, so the fade always ends at full
            // volume.
            float endVolume = _musicAudioSource.volume;
            float startTime = Time.time;
            _musicAudioSource.volume = startVolume;
            _musicAudioSource.Play();
            if ((containerToPlay.AudioClips.Count > 1) || !containerToPlay.ShouldLoop)
            {
                float crossFadeTimeForSwitchingSong = (containerToPlay.AudioClips.Count > 1) ? _crossfadeTime : 0;
                _delayedCallbackCoroutine = StartCoroutine(DelayedCallbackAtMusicEnd(_musicAudioSource, containerToPlay, OnAudioClipPlayEnd, crossFadeTimeForSwitchingSong));
            }
            while (Time.time - startTime < _crossfadeTime)
            {
                float t = (Time.time - startTime) / _crossfadeTime;
                _musicAudioSource.volume = Mathf.Lerp(startVolume, endVolume, t);
                yield return null;
            }
            _musicAudioSource.volume = endVolume;
        }

        private IEnumerator FadeOutContainer(MusicContainer containerToStop)
        {
            float startVolume = _musicAudioSource.volume;
            float endVolume = 0.0f;
            float startTime = Time.time;
            // The position is saved before fading so the container can resume from it if it
            // becomes the top again.
            containerToStop.ClipStopTime = _musicAudioSource.time;
            _musicAudioSource.volume = startVolume;
            while (Time.time - startTime < _crossfadeTime)
            {
                float t = (Time.time - startTime) / _crossfadeTime;
                _musicAudioSource.volume = Mathf.Lerp(startVolume, endVolume, t);
                yield return null;
            }
            _musicAudioSource.volume = endVolume;
            _musicAudioSource.Stop();
            // The volume is restored after stopping so the next clip is not silent.
            _musicAudioSource.volume = startVolume;
            _musicAudioSource.clip = null;
        }

        private void UpdatePauseSFXState()
        {
            if(!((IPreventer<object>)_pauseModeActivator).IsEmpty() && ((IPreventer<object>)_pauseModePreventer).IsEmpty())
            {
                // The muffle fades in only when someone asks for it and nobody blocks it.
                _pauseModeFader.Start(_pauseSFXFadeDuration, true);
            }
            else
            {
                _pauseModeFader.Start(_pauseSFXFadeDuration, false);
            }
            UpdatePauseSFXValue();
        }

        private void UpdatePauseSFXValue()
        {
            float value = _pauseModeFader.GetValue();
            // The fader value 0 to 1 maps to -80 dB (silent) up to 0 dB. Example: 0.5 gives -40
            // dB.
            float mixerValue = Mathf.Lerp(-80f, 0f, value);
            // _defaultMixerGroup must be set and its mixer must expose a "PauseSFX" parameter; the
            // result of SetFloat is ignored.
            _ = _defaultMixerGroup.audioMixer.SetFloat(_pauseSFXParameterName, mixerValue);
        }

        #endregion
    }
}

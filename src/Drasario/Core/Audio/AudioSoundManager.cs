/*
 * Pools Unity AudioSource copies per pair of source prefab and parent object, and plays, fades,
 * stops, mutes or deletes them. Every public play call gets a copy from GetAdequateAudioSource.
 * Its behaviour (DoNothing for Try, Replace for Force, Add for Play) decides whether a playing
 * copy blocks the call, is stopped, or gets a sibling. The copy then goes to the private
 * PlayAudioSource, which sets mixer group and volume and starts it directly or through a fade
 * coroutine. The EnhancedAudioComponent overloads first draw a random prefab and afterwards
 * overwrite pitch and volume from it. The pause flag and the fade-out flag are shared by every
 * copy in the pool.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;
using Drasario.Core.Game;

namespace Drasario.Core.Audio
{
    public class AudioSoundManager : TrueSingleton<AudioSoundManager>
    {
        /// <summary>
        /// Selects how GetAdequateAudioSource treats copies already pooled for a key; it only
        /// matters once the key exists, since the first play of any key instantiates one copy
        /// whatever the behaviour.
        /// </summary>
        private enum AudioBehaviour
        {
            DoNothing, Replace, Add
        }
        
        /// <summary>
        /// Cap on copies per key, enforced only in the Add branch; DoNothing and Replace never add
        /// to a list, so a key played only through them keeps its single first copy.
        /// </summary>
        private const int MAX_AUDIOSOURCE_INSTANCES = 5;

        /// <summary>
        /// Maps the combined key from ComputeDictionnaryKey to every copy created for that prefab
        /// and parent. Entries are removed only by TryStopAudioSource with deleteAudioSource.
        /// </summary>
        private Dictionary<int, List<AudioSource>> _currentAudioSources = new Dictionary<int, List<AudioSource>>();
        /// <summary>
        /// Shared by every fade, not kept per source. While any fade-out runs, DoNothing treats
        /// playing sources as reusable.
        /// </summary>
        private bool _isFadingOut;
        /// <summary>
        /// Set by PauseSounds and cleared by ResumeSounds; plays started while it is set are muted
        /// right away, so pausing silences sounds rather than halting them.
        /// </summary>
        private bool _paused;
        
        /// <summary>
        /// Only the most recent fade-in and fade-out handles are kept, so starting a second fade of
        /// the same kind overwrites the handle and ClearCoroutines stops only the latest one.
        /// </summary>
        private CoroutineEx _fadeInCoroutine;
        private CoroutineEx _fadeOutCoroutine;

        /// <summary>
        /// Hooks OnGameModeStopped so tracked fades are cancelled when a game mode stops; nothing
        /// is subscribed if no GameModeManager exists at this point.
        /// </summary>
        private void Initialize()
        {
            if (BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance != null)
            {
                BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.GameModeStopped += OnGameModeStopped;
            }
        }

        private void OnGameModeStopped(IGameMode stoppedGameMode)
        {
            ClearCoroutines();
        }

        /// <summary>
        /// Unsubscribes only while a GameModeManager still exists, so destroying this object after
        /// the manager is gone does not reach for it.
        /// </summary>
        private void OnDestroy()
        {
            ClearCoroutines();
            if (BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.HasInstance)
            {
                BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.GameModeStopped -= OnGameModeStopped;
            }
        }

        /// <summary>
        /// A fade stopped here leaves its source at whatever volume it had reached. A fade-out
        /// stopped here never runs its final step, so _isFadingOut stays set.
        /// </summary>
        private void ClearCoroutines()
        {
            if (_fadeInCoroutine != null)
            {
                CoroutineManager.Stop(_fadeInCoroutine);
                _fadeInCoroutine = null;
            }
            
            if (_fadeOutCoroutine != null)
            {
                CoroutineManager.Stop(_fadeOutCoroutine);
                _fadeOutCoroutine = null;
            }
        }

        /// <summary>
        /// Draws one prefab from the component, plays it with DoNothing behaviour, then applies the
        /// component's random pitch and volume to the returned copy. A null component, or a copy
        /// that was not played, yields null and no settings are applied.
        /// </summary>
        public AudioSource TryPlayAudioSource(EnhancedAudioComponent enhancedAudioComponentToPlay, GameObject parentGameObject,
            bool useCrossfade = false, float crossfadeTime = 0f, AudioMixerGroup audioMixerGroup = null)
        {
            if (enhancedAudioComponentToPlay != null)
            {
                var audioSourcePrefabToPlay = enhancedAudioComponentToPlay.GetRandomAudioSource();
                var audioSourcePlayed = TryPlayAudioSource(audioSourcePrefabToPlay, parentGameObject, useCrossfade, crossfadeTime, 1f, audioMixerGroup);
                ConfigureEnhancedAudioComponent(enhancedAudioComponentToPlay, audioSourcePlayed);

                return audioSourcePlayed;
            }
            
            return null;
        }

        /// <summary>
        /// Returns null without playing when any copy for this prefab and parent is still playing,
        /// so repeated Try calls do not layer the same sound.
        /// </summary>
        public AudioSource TryPlayAudioSource(AudioSource audioSourcePrefabToPlay, GameObject parentGameObject,
            bool useCrossfade = false, float crossfadeTime = 0f, float volumeMultiplier = 1f, AudioMixerGroup audioMixerGroup = null)
        {
            var audioSource = GetAdequateAudioSource(audioSourcePrefabToPlay, parentGameObject, AudioBehaviour.DoNothing);
            return PlayAudioSource(audioSource, audioMixerGroup, useCrossfade, crossfadeTime);
        }

        public AudioSource ForcePlayAudioSource(EnhancedAudioComponent enhancedAudioComponentToPlay, GameObject parentGameObject,
            bool useCrossfade = false, float crossfadeTime = 0f, AudioMixerGroup audioMixerGroup = null)
        {
            if (enhancedAudioComponentToPlay != null)
            {
                var audioSourcePrefabToPlay = enhancedAudioComponentToPlay.GetRandomAudioSource();
                var audioSourcePlayed = ForcePlayAudioSource(audioSourcePrefabToPlay, parentGameObject, useCrossfade, crossfadeTime, 1f, audioMixerGroup);
                ConfigureEnhancedAudioComponent(enhancedAudioComponentToPlay, audioSourcePlayed);

                return audioSourcePlayed;
            }
            
            return null;
        }

        /// <summary>
        /// Stops every playing copy for the key and replays the first copy in the list, so the
        /// sound restarts from the beginning instead of layering.
        /// </summary>
        public AudioSource ForcePlayAudioSource(AudioSource audioSourcePrefabToPlay, GameObject parentGameObject,
            bool useCrossfade = false, float crossfadeTime = 0f, float volumeMultiplier = 1f, AudioMixerGroup audioMixerGroup = null)
        {
            var audioSource = GetAdequateAudioSource(audioSourcePrefabToPlay, parentGameObject, AudioBehaviour.Replace);
            return PlayAudioSource(audioSource, audioMixerGroup, useCrossfade, crossfadeTime, volumeMultiplier);
        }

        public AudioSource PlayAudioSource(EnhancedAudioComponent enhancedAudioComponentToPlay, GameObject parentGameObject,
            bool useCrossfade = false, float crossfadeTime = 0f, AudioMixerGroup audioMixerGroup = null)
        {
            if (enhancedAudioComponentToPlay != null)
            {
                var audioSourcePrefabToPlay = enhancedAudioComponentToPlay.GetRandomAudioSource();
                var audioSourcePlayed = PlayAudioSource(audioSourcePrefabToPlay, parentGameObject, useCrossfade, crossfadeTime, 1f, audioMixerGroup);
                ConfigureEnhancedAudioComponent(enhancedAudioComponentToPlay, audioSourcePlayed);

                return audioSourcePlayed;
            }
            
            return null;
        }

        /// <summary>
        /// Plays on an idle copy, or on a new one while fewer than MAX_AUDIOSOURCE_INSTANCES exist,
        /// letting the same sound overlap itself; with five copies all playing it returns null and
        /// nothing plays.
        /// </summary>
        public AudioSource PlayAudioSource(AudioSource audioSourcePrefabToPlay, GameObject parentGameObject,
            bool useCrossfade = false, float crossfadeTime = 0f, float volumeMultiplier = 1f, AudioMixerGroup audioMixerGroup = null)
        {
            var audioSource = GetAdequateAudioSource(audioSourcePrefabToPlay, parentGameObject, AudioBehaviour.Add);
            return PlayAudioSource(audioSource, audioMixerGroup, useCrossfade, crossfadeTime, volumeMultiplier);
        }

        /// <summary>
        /// Stops every playing copy for the prefab and parent, at once or by one fade-out each.
        /// Returns the array taken before stopping; null means the prefab was null or had never
        /// been played on this parent.
        /// </summary>
        public AudioSource[] TryStopAudioSource(AudioSource audioSourcePrefabToStop, GameObject parentGameObject,
            bool useCrossfade = false, float crossfadeTime = 0f, bool deleteAudioSource = false)
        {
            var audioSourcesStopped = GetAllAudioSources(audioSourcePrefabToStop, parentGameObject);

            if (audioSourcesStopped != null)
            {
                for (var i = 0; i < audioSourcesStopped.Length; i++)
                {
                    if (audioSourcesStopped[i] != null && audioSourcesStopped[i].isPlaying)
                    {
                        if (useCrossfade)
                        {
                            // With deleteAudioSource the coroutine destroys the copy after its
                            // fade ends, by which time the dictionary entry below has already been
                            // removed.
                            _fadeOutCoroutine = CoroutineManager.Start(FadeOutSound(audioSourcesStopped[i], crossfadeTime, deleteAudioSource));
                        }
                        else
                        {
                            audioSourcesStopped[i].Stop();

                            if (deleteAudioSource)
                            {
                                UnityEngine.Object.Destroy(audioSourcesStopped[i].gameObject);
                            }
                        }
                    }
                }

                // Remove all AudioSources form the dictionnary
                if (deleteAudioSource)
                {
                    // The key is dropped even for copies that were idle and so not destroyed;
                    // those objects leave the pool, and the next play on this pair instantiates a
                    // new copy.
                    var key = ComputeDictionnaryKey(audioSourcePrefabToStop, parentGameObject);
                    _currentAudioSources.Remove(key);
                }
            }

            return audioSourcesStopped;
        }

        /// <summary>
        /// Muting instead of pausing keeps each copy's playback position advancing; the _paused
        /// guard makes repeated calls do nothing.
        /// </summary>
        public void PauseSounds()
        {
            if (!_paused)
            {
                _paused = true;

                foreach (var audioSourceList in _currentAudioSources)
                {
                    if (audioSourceList.Value != null)
                    {
                        for (var i = 0; i < audioSourceList.Value.Count; i++)
                        {
                            MuteAudioSource(audioSourceList.Value[i], true);
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Unmutes every pooled copy, including any that were muted by other code before the pause.
        /// </summary>
        public void ResumeSounds()
        {
            if (_paused)
            {
                _paused = false;

                foreach (var audioSourceList in _currentAudioSources)
                {
                    if (audioSourceList.Value != null)
                    {
                        for (var i = 0; i < audioSourceList.Value.Count; i++)
                        {
                            MuteAudioSource(audioSourceList.Value[i], false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The random volume replaces the copy's volume rather than scaling it; both values are
        /// clamped by SetPitch and SetVolume.
        /// </summary>
        private void ConfigureEnhancedAudioComponent(EnhancedAudioComponent audioComponent, AudioSource audioSourcePlayed)
        {
            if (audioSourcePlayed != null)
            {
                // Set the random pitch if necessary
                if (audioComponent.UseRandomPitch)
                {
                    SetPitch(audioSourcePlayed, audioComponent.GetRandomPitch());
                }

                // Set the random volume if necessary
                if (audioComponent.UseRandomVolume)
                {
                    SetVolume(audioSourcePlayed, audioComponent.GetRandomVolume());
                }
            }
        }

        private AudioSource PlayAudioSource(AudioSource audioSourceToPlay, AudioMixerGroup audioMixerGroup, bool useCrossfade, 
            float crossfadeTime, float volumeMultiplier = 1f)
        {
            if (audioSourceToPlay != null)
            {
                // Set the audio mixer group if needed
                if (audioMixerGroup != null)
                {
                    audioSourceToPlay.outputAudioMixerGroup = audioMixerGroup;
                }

                // The multiplier scales the copy's present volume, which persists on a reused
                // copy: volume 0.8 with a multiplier of 0.5 becomes 0.4, and the next play of that
                // copy at 0.5 becomes 0.2.
                if (volumeMultiplier != 1f)
                {
                    SetVolume(audioSourceToPlay, volumeMultiplier * audioSourceToPlay.volume);
                }
                
                // Play the sound
                if (useCrossfade)
                {
                    // Play is called inside FadeInSound rather than here; the coroutine mutes the
                    // copy once the fade completes if sounds are paused at that moment.
                    _fadeInCoroutine = CoroutineManager.Start(FadeInSound(audioSourceToPlay, crossfadeTime));
                }
                else
                {
                    audioSourceToPlay.Play();

                    if (_paused)
                    {
                        MuteAudioSource(audioSourceToPlay, true);
                    }
                }

                return audioSourceToPlay;
            }
            
            return null;
        }

        private void SetPitch(AudioSource audioSource, float pitch)
        {
            // Clamped to 0–3, the same range EnhancedAudioComponent's pitch setters allow.
            audioSource.pitch = Mathf.Clamp(pitch, 0f, 3f);
        }

        private void SetVolume(AudioSource audioSource, float volume)
        {
            // Clamped to AudioSource's 0–1 range, so a multiplier above 1 cannot push a copy past
            // full volume.
            audioSource.volume = Mathf.Clamp(volume, 0f, 1f);
        }

        private AudioSource [] GetAllAudioSources(AudioSource audioSourcePrefab, GameObject prefabParent)
        {
            if (audioSourcePrefab != null)
            {
                // Find in the dictionnary the key of the specific AudioSource and its parent
                var dictionnaryKey = ComputeDictionnaryKey(audioSourcePrefab, prefabParent);
                if (_currentAudioSources.ContainsKey(dictionnaryKey))
                {
                    var audioSources = _currentAudioSources[dictionnaryKey];
                    // Returns a new array, so callers can loop over it while the dictionary entry
                    // is removed.
                    return audioSources.ToArray();
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the copy to play, or null when nothing should play. The first request for a key
        /// instantiates the prefab under the parent at local zero. The parent must not be null,
        /// since both the key and the parenting read it.
        /// </summary>
        private AudioSource GetAdequateAudioSource(AudioSource audioSourcePrefab, GameObject prefabParent, AudioBehaviour audioBehaviour)
        {
            if (audioSourcePrefab != null)
            {
                // Find in the dictionnary the key of the AudioSource and its parent
                var key = ComputeDictionnaryKey(audioSourcePrefab, prefabParent);
                if (!_currentAudioSources.ContainsKey(key))
                {
                    // If it's the first time that we're trying to play this AudioSource, create a new list
                    var audioSource = UnityEngine.Object.Instantiate(audioSourcePrefab);
                    audioSource.transform.SetParent(prefabParent.transform);
                    audioSource.transform.localPosition = Vector3.zero;

                    var newAudioSourcelist = new List<AudioSource>();
                    newAudioSourcelist.Add(audioSource);
                    
                    _currentAudioSources.Add(key, newAudioSourcelist);
                    return audioSource;
                }
                else
                {
                    var audioSources = _currentAudioSources[key];
                    AudioSource foundAudioSource = null;
                    bool shouldReturnFirstAudioSource = false;
                    
                    switch (audioBehaviour)
                    {
                        case AudioBehaviour.DoNothing:
                            
                            // Ends with null as soon as any copy is playing, and otherwise with
                            // the last idle copy in the list; this branch never creates a copy.
                            for (var i = 0; i < audioSources.Count; i++)
                            {
                                if (audioSources[i].isPlaying)
                                {
                                    // If the audio component is already playing, don't do anything
                                    foundAudioSource = null;
                                    break;
                                }
                                else
                                {
                                    // If the audio component isn't playing at this instant, try to replay it
                                    if (!audioSources[i].isPlaying || (audioSources[i].isPlaying && _isFadingOut))
                                    {
                                        foundAudioSource = audioSources[i];
                                    }
                                }
                            }
                            
                            break;
                        
                        case AudioBehaviour.Replace:

                            // After Stop a copy no longer reports playing, so the first copy in
                            // the list is the one returned.
                            for (var i = 0; i < audioSources.Count; i++)
                            {
                                // On all audio component, stop the audio
                                if (audioSources[i].isPlaying)
                                {
                                    audioSources[i].Stop();
                                }
                                
                                // Always give back the first audio component in the list
                                if (!shouldReturnFirstAudioSource && !audioSources[i].isPlaying)
                                {
                                    shouldReturnFirstAudioSource = true;
                                    foundAudioSource = audioSources[i];
                                }
                            }
                            
                            break;
                        
                        case AudioBehaviour.Add:
                            
                            for (var i = 0; i < audioSources.Count; i++)
                            {
                                // Only an idle copy is reused: a playing one, even one being faded
                                // out, keeps its sound (the fade would stop the new one).
                                if (!audioSources[i].isPlaying)
                                {
                                    shouldReturnFirstAudioSource = true;
                                    foundAudioSource = audioSources[i];
                                    break;
                                }
                            }

                            // Create a new AudioSource only if we find a free space in the list and we haven't reach the max
                            if (!shouldReturnFirstAudioSource && audioSources.Count < MAX_AUDIOSOURCE_INSTANCES)
                            {
                                var newAudioSource = UnityEngine.Object.Instantiate(audioSourcePrefab);
                                newAudioSource.transform.SetParent(prefabParent.transform);
                                newAudioSource.transform.localPosition = Vector3.zero;
                                _currentAudioSources[key].Add(newAudioSource);
                                foundAudioSource = newAudioSource;
                            }
                            break;
                    }

                    return foundAudioSource;
                }
            }

            return null;
        }

        /// <summary>
        /// Strips "(Clone)" so a prefab and instances made from it map to the same key when their
        /// base names match. The name hash is then combined with the parent's instance ID, so two
        /// prefabs with the same name on one parent share a pool.
        /// </summary>
        private int ComputeDictionnaryKey(AudioSource audioSourcePrefab, GameObject prefabParent)
        {
            var rawAudioSoucePrefabName = audioSourcePrefab.name;
            var cloneString = "(Clone)";
            var audioSouceNameClean = rawAudioSoucePrefabName.Replace(cloneString, "");
            
            var hashCodeAudioSourcePrefab = audioSouceNameClean.GetHashCode();
            var hashCodePrefabParent = prefabParent.GetInstanceID().GetHashCode();
            var dictionnaryHashCode = CombineHashCodes(hashCodeAudioSourcePrefab, hashCodePrefabParent);
            return dictionnaryHashCode;
        }
        
        private int CombineHashCodes(int hash1, int hash2)
        {
            // Example: hashes 2 and 3 give (527 + 2) * 31 + 3 = 16402; larger inputs wrap around,
            // as C# integer arithmetic is unchecked by default.
            return ((17 * 31) + hash1) * 31 + hash2;
        }

        /// <summary>
        /// Targets the copy's volume at the moment the coroutine starts and ramps it linearly from
        /// 0 over crossfadeTime seconds of scaled time. Example: target 0.8 over 2 s gives 0.2 at
        /// 0.5 s. A crossfadeTime of 0 or less skips the loop and sets the target at once.
        /// </summary>
        private IEnumerator FadeInSound(AudioSource audioSource, float crossfadeTime)
        {
            // Set the start and end volume
            var startVolume = 0f;
            var endVolume = audioSource.volume;

            // Register the fade start time
            var startTime = Time.time;
            
            audioSource.volume = startVolume;
            audioSource.Play();
            
            while (Time.time - startTime < crossfadeTime)
            {
                // The copy can be destroyed mid-fade, for example by TryStopAudioSource with
                // deleteAudioSource, so each frame checks before touching it.
                if (audioSource == null)
                {
                    yield break;
                }

                // Compute a ratio [0 ; 1] of the fade progression
                var fadeProgress = (Time.time - startTime) / crossfadeTime;
                
                // Smoothly changes the volume
                audioSource.volume = Mathf.Lerp(startVolume, endVolume, fadeProgress);

                yield return null;
            }

            if (audioSource == null)
            {
                yield break;
            }

            audioSource.volume = endVolume;

            if (_paused)
            {
                MuteAudioSource(audioSource, true);
            }
        }
        
        /// <summary>
        /// Ramps the current volume down to 0 and stops the copy. It then restores the starting
        /// volume, so a later play of this pooled copy is heard at its former level.
        /// </summary>
        private IEnumerator FadeOutSound(AudioSource audioSource, float crossfadeTime, bool deleteAudioSource)
        {
            // One flag serves all fade-outs: the first to finish clears it while others may still
            // run, and a fade that exits early because its copy was destroyed leaves it set.
            _isFadingOut = true;

            // Set the start and end volume
            var startVolume = audioSource.volume;
            var endVolume = 0f;

            // Register the fade start time
            var startTime = Time.time;
            
            audioSource.volume = startVolume;

            while (Time.time - startTime < crossfadeTime)
            {
                if (audioSource == null)
                {
                    yield break;
                }

                // Compute a ratio [0 ; 1] of the fade progression
                var fadeProgress = (Time.time - startTime) / crossfadeTime;
                
                // Smoothly changes the volume
                audioSource.volume = Mathf.Lerp(startVolume, endVolume, fadeProgress);

                yield return null;
            }

            if (audioSource == null)
            {
                yield break;
            }
            
            audioSource.volume = endVolume;
            audioSource.Stop();
            audioSource.volume = startVolume;

            if (deleteAudioSource)
            {
                UnityEngine.Object.Destroy(audioSource.gameObject);
            }

            _isFadingOut = false;
        }

        private void MuteAudioSource(AudioSource audioSource, bool mute)
        {
            // Unity's overloaded null check also skips copies that were destroyed but are still
            // held in a pool list.
            if (audioSource != null)
            {
                audioSource.mute = mute;
            }
        }
    }
}

using UnityEngine;
using UnityEngine.Audio;
using System.Collections.Generic;
using Drasario.Core.Game;

namespace Drasario.Core.Audio
{
    /// <summary>
    /// This is the class that must be placed directly on your object with your animator controller.
    /// If you can't directly add the script to your object, place your animation sound events slave
    /// on the object with the animator, and add the script to its parent.
    /// </summary>
    public class AnimationSoundEventPlayer : MonoBehaviour
    {
        #region Callbacks for animation sound event slave

        /// <summary>
        /// Called by the AnimationSoundEventSlave once an animation sound event occurred.
        /// </summary>
        /// <param name="audioSourcePrefabToPlay">The audio source prefab to play.</param>
        public void OnAnimationSoundEventReceivedAudioSource(AudioSource audioSourcePrefabToPlay)
        {
            // Scales the sound by how much the matching clip contributes in the layer entered
            // last; 1 if no layer or clip match.
            float normalizedWeight = GetClipWeight(audioSourcePrefabToPlay.clip);

            AudioMixerGroup audioMixerGroupOverride = null;

            // Only a successful play replaces the tracked source; a failed play leaves the
            // previous one running.
            if (AudioSoundManager.Instance.PlayAudioSource(audioSourcePrefabToPlay, gameObject, false, 0.0f, normalizedWeight, audioMixerGroupOverride))
            {
                // If there is an audio source that was played before, we stop it properly.
                if (_currentAudioSourcePrefab != null && _currentAudioSourcePrefab != audioSourcePrefabToPlay)
                {
                    AudioSoundManager.Instance.TryStopAudioSource(_currentAudioSourcePrefab, gameObject);
                    _currentAudioSourcePrefab = null;
                }

                _currentAudioSourcePrefab = audioSourcePrefabToPlay;
            }
        }

        /// <summary>
        /// Called by the AnimationSoundEventSlave once an animation sound event occurred.
        /// </summary>
        /// <param name="audioComponentPrefabToPlay">The audio component prefab to play.</param>
        public void OnAnimationSoundEventReceivedAudioComponent(EnhancedAudioComponent audioComponentPrefabToPlay)
        {
            AudioMixerGroup audioMixerGroupOverride = null;

            // This overload returns the source it played, so the tracked value is that source, not
            // a prefab.
            AudioSource audioSource = AudioSoundManager.Instance.PlayAudioSource(audioComponentPrefabToPlay, gameObject, false, 0.0f, audioMixerGroupOverride);

            if (audioSource != null)
            {
                // If there is an audio source that was played before, we stop it properly.
                if (_currentAudioSourcePrefab != null && _currentAudioSourcePrefab != audioSource)
                {
                    AudioSoundManager.Instance.TryStopAudioSource(_currentAudioSourcePrefab, gameObject);
                    _currentAudioSourcePrefab = null;
                }

                _currentAudioSourcePrefab = audioSource;
            }
        }

        /// <summary>
        /// Called by a state machine when exiting a state.
        /// </summary>
        public void OnAnimationStateExit()
        {
            // The state has finished playing, we can tell the AudioManager that we no longer need this audiosource.
            if (_currentAudioSourcePrefab != null)
            {
                AudioSoundManager.Instance.TryStopAudioSource(_currentAudioSourcePrefab, gameObject);
                _currentAudioSourcePrefab = null;
            }
        }

        /// <summary>
        /// Called by a state machine when entering a state.
        /// </summary>
        public void OnAnimationStateEnter(int layerIndex)
        {
            // Remembered for GetClipWeight; -1 until a state has been entered.
            _currentLayerIndex = layerIndex;
        }

        #endregion

        #region Private Methods

        private UnityEngine.Animator _targetAnimator = null;
        private AnimationSoundEventSlave _targetSlave = null;
        private List<AnimationSoundEventStateMachine> _targetStateMachines = new List<AnimationSoundEventStateMachine>();
        private AudioSource _currentAudioSourcePrefab = null;
        private int _currentLayerIndex = -1;

        /// <summary>
        /// Searches only the object and its direct children, stopping at the first Animator; with
        /// none, no slave is added and no events arrive.
        /// </summary>
        private void Awake()
        {
            _targetAnimator = GetComponent<UnityEngine.Animator>();

            if (_targetAnimator != null)
            {
                AddAnimationSoundEventSlave();
            }
            else
            {
                foreach (Transform child in transform)
                {
                    _targetAnimator = child.GetComponent<UnityEngine.Animator>();

                    if (_targetAnimator != null)
                    {
                        AddAnimationSoundEventSlave();
                        break;
                    }
                }
            }
        }

        private void OnDestroy()
        {
            RemoveAnimationSoundEventSlave();

            _targetAnimator = null;
        }

        private void AddAnimationSoundEventSlave()
        {
            // A new slave is added each time, so it must be removed in OnDestroy to avoid leaving
            // it on the Animator object.
            _targetSlave = _targetAnimator.gameObject.AddComponent<AnimationSoundEventSlave>();

            _targetSlave.AnimationSoundEventReceivedAudioSource += OnAnimationSoundEventReceivedAudioSource;
            _targetSlave.AnimationSoundEventReceivedAudioComponent += OnAnimationSoundEventReceivedAudioComponent;

            // Behaviours are read once here; state machines added to the animator later are not
            // subscribed.
            _targetStateMachines = new List<AnimationSoundEventStateMachine>(_targetAnimator.GetBehaviours<AnimationSoundEventStateMachine>());

            foreach (AnimationSoundEventStateMachine stateMachine in _targetStateMachines)
            {
                stateMachine.StateExit += OnAnimationStateExit;
                stateMachine.StateEnter += OnAnimationStateEnter;
            }
        }

        private void RemoveAnimationSoundEventSlave()
        {
            if (_targetSlave != null)
            {
                _targetSlave.AnimationSoundEventReceivedAudioSource -= OnAnimationSoundEventReceivedAudioSource;
                _targetSlave.AnimationSoundEventReceivedAudioComponent -= OnAnimationSoundEventReceivedAudioComponent;
                Destroy(_targetSlave);
                _targetSlave = null;
            }

            if (_targetStateMachines != null)
            {
                foreach (AnimationSoundEventStateMachine stateMachine in _targetStateMachines)
                {
                    stateMachine.StateExit -= OnAnimationStateExit;
                    stateMachine.StateEnter -= OnAnimationStateEnter;
                }

                _targetStateMachines.Clear();
                // Nulled after clearing, so a second call skips this block.
                _targetStateMachines = null;
            }
        }

        private float GetClipWeight(AudioClip clip)
        {
            // Weight of the clip in the current animator layer, 1 if it cannot be found.
            float normalizedWeight = 1f;

            // Weight lookup requires both a known layer and an Animator; otherwise full weight 1
            // is kept.
            if (_currentLayerIndex != -1 && _targetAnimator != null)
            {
                AnimatorClipInfo[] infos = _targetAnimator.GetCurrentAnimatorClipInfo(_currentLayerIndex);

                foreach (AnimatorClipInfo info in infos)
                {
                    // Compares by reference; if the clip appears several times the last match
                    // wins.
                    if (info.clip == clip)
                    {
                        normalizedWeight = info.weight;
                    }

                }
            }

            return normalizedWeight;
        }

        #endregion
    }
}

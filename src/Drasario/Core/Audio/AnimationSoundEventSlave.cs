using System;
using UnityEngine;

namespace Drasario.Core.Audio
{
    /// <summary>
    /// This class should be placed on the animator when you want to have sound to be played.
    /// If you cant place it on the animator, you should put it on its parent instead.
    /// </summary>
    [AddComponentMenu("")] //doesn't show up in menu if this gets attached
    public class AnimationSoundEventSlave : MonoBehaviour
    {
        #region Events

        private Action<AudioSource> _animationSoundEventReceivedAudioSource;
        public event Action<AudioSource> AnimationSoundEventReceivedAudioSource
        {
            add
            {
                _animationSoundEventReceivedAudioSource -= value;
                _animationSoundEventReceivedAudioSource += value;
            }
            remove
            {
                _animationSoundEventReceivedAudioSource -= value;
            }
        }

        private Action<EnhancedAudioComponent> _animationSoundEventReceivedAudioComponent;
        public event Action<EnhancedAudioComponent> AnimationSoundEventReceivedAudioComponent
        {
            add
            {
                _animationSoundEventReceivedAudioComponent -= value;
                _animationSoundEventReceivedAudioComponent += value;
            }
            remove
            {
                _animationSoundEventReceivedAudioComponent -= value;
            }
        }

        #endregion

        /// <summary>
        /// Play Audio event
        /// </summary>
        /// <param name="audioSourcePrefab">A prefab holding an AudioSource or an EnhancedAudioComponent.</param>
        public void Aser(UnityEngine.Object audioSourcePrefab)
        {
            // Animation events deliver the object as UnityEngine.Object, so a GameObject prefab is
            // expected; a bare component asset fails the cast.
            GameObject interfaceGameObject = audioSourcePrefab as GameObject;

            if(interfaceGameObject != null)
            {
                AudioSource audioSourcePrefabGameObject = interfaceGameObject.GetComponent<AudioSource>();
                EnhancedAudioComponent enhancedAudioComponent = interfaceGameObject.GetComponent<EnhancedAudioComponent>();

                // An AudioSource takes priority; an EnhancedAudioComponent is used only when there
                // is no AudioSource.
                if (audioSourcePrefabGameObject != null)
                {
                    _animationSoundEventReceivedAudioSource?.Invoke(audioSourcePrefabGameObject);
                }
                else if (enhancedAudioComponent != null)
                {
                    _animationSoundEventReceivedAudioComponent?.Invoke(enhancedAudioComponent);
                }
            }
            else
            {
                Debug.LogError("[AnimationSoundEvent] Error. You need to pass an AudioSource prefab or an EnhancedAudioComponent to the event.");
            }
        }

        /// <summary>
        /// Deprecated. You should use the Aser function instead. Dont ask why, animations are weird.
        /// </summary>
        /// <param name="actionName"></param>
        public void OnAnimationSoundEventReceived(string actionName)
        {
            Debug.LogWarning($"[Animation Sound Event ({actionName})] OnAnimationSoundEventReceived is deprecated, you should use Aser instead.");
        }
    }
}

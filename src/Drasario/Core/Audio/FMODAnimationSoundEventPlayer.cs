/*
 * Plays and stops FMOD events named by string through one lazily created FMODEventHandler, placed
 * at _soundTransform. Only one instance is tracked at a time. _lastSound and
 * _currentSoundUnrestartable record which event was started last and whether
 * PlayUnrestartableSound started it. Play calls may first stop the previous sound.
 */
using Drasario.Core.Audio.FMOD;
using UnityEngine;

namespace Drasario.Core.Audio
{
    [RequireComponent(typeof(Animator))]
    public class FMODAnimationSoundEventPlayer : MonoBehaviour
    {
        [SerializeField] private bool _stopLastSoundAtNewPlay = true;
        [SerializeField] private Transform _soundTransform;
        
        /// <summary>
        /// Each method creates the handler before using it if it is missing, so calls in any order
        /// find it set.
        /// </summary>
        private FMODEventHandler _fmodEventHandler;
        private string _lastSound = string.Empty;
        private bool _currentSoundUnrestartable;

        private void OnDestroy()
        {
            _fmodEventHandler = null;
        }

        public void PlaySound(string soundEvent)
        {
            StopLastSoundIfNeeded();
            
            _lastSound = soundEvent;
            _currentSoundUnrestartable = false;
            
            if (_fmodEventHandler == null)
            {
                _fmodEventHandler = new FMODEventHandler();
            }
            
            _fmodEventHandler.TryCreateInstance(soundEvent, _soundTransform);
            _fmodEventHandler.TryStart();
        }

        public void StopSound(string soundEvent)
        {
            StopSoundInternal(soundEvent, global::FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
        }
        
        public void StopSoundInstant(string soundEvent)
        {
            StopSoundInternal(soundEvent, global::FMOD.Studio.STOP_MODE.IMMEDIATE);
        }

        public void StopLastSound()
        {
            StopSoundInternal(_lastSound, global::FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
        }
        
        public void StopLastSoundInstant()
        {
            StopSoundInternal(_lastSound, global::FMOD.Studio.STOP_MODE.IMMEDIATE);
        }

        public void PlayUnrestartableSound(string soundEvent)
        {
            if (_fmodEventHandler == null)
            {
                _fmodEventHandler = new FMODEventHandler();
            }

            // A repeated request for the same unrestartable event is ignored only while the
            // handler still reports playing; once it has finished, the event starts again.
            if (_currentSoundUnrestartable && _lastSound == soundEvent && _fmodEventHandler.IsPlaying())
            {
                // If it's the same event as the last one played and is unrestartable, return
                return;
            }
            
            StopLastSoundIfNeeded();
            
            _lastSound = soundEvent;
            _currentSoundUnrestartable = true;
            
            _fmodEventHandler.TryCreateInstance(soundEvent, _soundTransform);
            _fmodEventHandler.TryStart();
        }

        private void StopSoundInternal(string soundEvent, global::FMOD.Studio.STOP_MODE stopMode)
        {
            // Clearing the name and flag before stopping means StopLastSound after any stop passes
            // an empty name, and lets PlayUnrestartableSound start the same event again.
            _lastSound = string.Empty;
            _currentSoundUnrestartable = false;
            
            if (_fmodEventHandler == null)
            {
                _fmodEventHandler = new FMODEventHandler();
            }
            
            _fmodEventHandler.TryStop(stopMode);
        }

        private void StopLastSoundIfNeeded()
        {
            if (_fmodEventHandler == null)
            {
                _fmodEventHandler = new FMODEventHandler();
            }
            
            // Fades out the previous sound only when the option is on, a sound was started and not
            // since stopped, and the handler reports it playing.
            if (_stopLastSoundAtNewPlay && !(string.IsNullOrEmpty(_lastSound)) && _fmodEventHandler.IsPlaying())
            {
                StopSoundInternal(_lastSound, global::FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            }
        }
    }
}

/*
 * Wraps a PlayableDirector so that play, pause and stop requests go to it and its played, paused
 * and stopped callbacks are relayed to UnityEvents wired in the inspector and then to code
 * subscribers. Start hooks the director callbacks. OnDestroy unhooks them if the director still
 * exists and drops all code subscribers. The Play/Pause/Stop methods only forward to the director,
 * so notifications always arrive through its callbacks, never straight from these methods.
 * Subclasses override the three virtual handlers to add behaviour around the relay and must call
 * base to keep both kinds of event firing.
 */
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.Events;
using UnityEngine.Playables;

namespace Drasario.GCU3.Cinematics
{
    /// <summary>
    /// Base class for timeline cinematic contollers
    /// </summary>
    public abstract class ITimelineCinematicBehaviour : MonoBehaviour
    {
        [SerializeField] 
        private PlayableDirector _playableDirector;
        
        [SerializeField] 
        [Header("Cinematics Events")] 
        private UnityEvent _onPlayEvent;
        
        [SerializeField] 
        private UnityEvent _onPauseEvent;
        
        [SerializeField] 
        private UnityEvent _onStopEvent;
        
        /// <summary>
        /// Backing delegates for the three public events, which use custom accessors so that
        /// duplicate registration can be prevented.
        /// </summary>
        private System.Action _cinematicStartedEvent;
        private System.Action _cinematicPausedEvent;
        private System.Action _cinematicStoppedEvent;
        
        protected PlayableDirector PlayableDirector => _playableDirector;
        
        public event System.Action OnCinematicStarted
        {
            add
            {
                // Removing before adding means registering the same handler twice still leaves a
                // single subscription, so a subscriber that re-registers, for example on every
                // enable, is not invoked twice.
                _cinematicStartedEvent -= value;
                _cinematicStartedEvent += value;
            }
            remove => _cinematicStartedEvent -= value;
        }
        
        public event System.Action OnCinematicPaused
        {
            add
            {
                _cinematicPausedEvent -= value;
                _cinematicPausedEvent += value;
            }
            remove => _cinematicPausedEvent -= value;
        }
        
        public event System.Action OnCinematicStopped
        {
            add
            {
                _cinematicStoppedEvent -= value;
                _cinematicStoppedEvent += value;
            }
            remove => _cinematicStoppedEvent -= value;
        }
        
        
        /// <summary>
        /// The director callbacks are only hooked here, so any play that happens before Start is
        /// not relayed.
        /// </summary>
        protected virtual void Start()
        {
            _playableDirector.played += OnPlayablePlayed;
            _playableDirector.paused += OnPlayablePaused;
            _playableDirector.stopped += OnPlayableStopped;
        }
        
        protected virtual void OnDestroy()
        {
            // Unity's overloaded equality treats a destroyed director as null, so unhooking is
            // skipped if the director was torn down first.
            if (_playableDirector != null)
            {
                _playableDirector.played -= OnPlayablePlayed;
                _playableDirector.paused -= OnPlayablePaused;
                _playableDirector.stopped -= OnPlayableStopped;
            }

            // Clearing the delegates releases references to subscribers, so they are neither kept
            // alive nor called after this component is gone.
            _cinematicStartedEvent = null;
            _cinematicPausedEvent = null;
            _cinematicStoppedEvent = null;
        }

        public void PlayAnimation()
        {
            _playableDirector.Play();
        }
        
        public void PauseAnimation()
        {
            _playableDirector.Pause();
        }
        
        public void StopAnimation()
        {
            _playableDirector.Stop();
        }
        
        /// <summary>
        /// The inspector UnityEvent fires before the code event, and the same order holds for pause
        /// and stop.
        /// </summary>
        protected virtual void OnPlayablePlayed(PlayableDirector playableDirector)
        {
            _onPlayEvent.Invoke();
            _cinematicStartedEvent?.Invoke();
        }
        
        protected virtual void OnPlayablePaused(PlayableDirector playableDirector)
        {
            _onPauseEvent.Invoke();
            _cinematicPausedEvent?.Invoke();
        }
        
        protected virtual void OnPlayableStopped(PlayableDirector playableDirector)
        {
            _onStopEvent.Invoke();
            _cinematicStoppedEvent?.Invoke();
        }
    }
}

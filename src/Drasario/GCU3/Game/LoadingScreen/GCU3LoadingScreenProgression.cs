using System;
using UnityEngine;
using UnityEngine.Playables;

namespace Drasario.GCU3.Game.LoadingScreen
{
    /// <summary>
    /// Handles the progression of any timeline associated to this GCU3LoadingScreen
    /// </summary>
    [Serializable]
    public class GCU3LoadingScreenProgression
    {
        [Tooltip("PlayableDirector that will be used to advance its timeline depending on the loading duration.")]
        [SerializeField] private PlayableDirector _director = null;
        
        private double _duration;
        
        public void Start()
        {
            if (_director == null)
            {
                return;
            }
            
            _duration = _director.duration;
            // Manual update mode lets the loading time alone drive the timeline instead of the
            // director's own clock.
            _director.timeUpdateMode = DirectorUpdateMode.Manual;

            // The director is expected to be stopped before play, otherwise,
            // it will just carry on from where it was last time. We want it
            // to start from zero, therefore we set its time manually and 
            // call Evaluate once.
            _director.time = 0;
            _director.Play();
            _director.Evaluate();
        }

        public void SetProgress(float normalizedProgress)
        {
            if (_director == null)
            {
                return;
            }
            
            // Maps 0..1 onto the timeline length, for example 0.25 of a 8 second timeline gives
            // time 2. The duration is read in Start, so Start must run first.
            _director.time = _duration * normalizedProgress;
            // In manual mode the new time only takes effect once Evaluate is called.
            _director.Evaluate();
        }
    }
}

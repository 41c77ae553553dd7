/*
 * Plays a SplineAnimate in step with the race. It starts on race start, pauses and plays again
 * with game mode pause and resume, can pause when the race finishes, and rewinds on restart. A
 * missing animation is ignored.
 */
using UnityEngine;
using UnityEngine.Splines;

namespace Drasario.GCU3.Game.ScenaricBehaviours
{
    public sealed class SplineAnimateRaceScenaricBehaviour : IRaceScenaricBehaviour
    {
        [SerializeField]
        private SplineAnimate _animate;

        [SerializeField]
        private bool _pauseOnRaceFinished = false;

        protected override void _OnRaceStarted()
        {
            if (_animate != null)
            {
                _animate.Play();
            }
        }

        protected override void _OnGameModePaused()
        {
            if (_animate != null)
            {
                _animate.Pause();
            }
        }

        protected override void _OnGameModeResumed()
        {
            if (_animate != null)
            {
                _animate.Play();
            }
        }

        protected override void _OnRaceFinished()
        {
            if (_animate != null && _pauseOnRaceFinished)
            {
                _animate.Pause();
            }
        }

        protected override void _OnRaceRestarted()
        {
            if (_animate != null)
            {
                // Passing false rewinds without playing; playback starts again at the next race
                // start.
                _animate.Restart(false);
            }
        }
    }
}

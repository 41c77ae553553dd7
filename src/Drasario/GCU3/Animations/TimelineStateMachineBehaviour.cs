/*
 * Drives a PlayableDirector by hand from an Animator state, so a timeline follows the state's
 * speed, including negative speed for reverse play. On enter it finds the director on the
 * animator's object, assigns _timeline in manual update mode and picks a start time. On each
 * update it advances the director time by speed times deltaTime and evaluates. A looping timeline
 * wraps around; any other timeline is clamped at the end it reached, paused, and the exit trigger
 * is set along with _hasScheduleExit. That flag stops further updates until OnStateExit clears it
 * together with the director reference.
 */
using System.Collections.Generic;
using Drasario.Common;
using UnityEngine;
using UnityEngine.Playables;

namespace Drasario.GCU3.Animations
{
	public sealed class TimelineStateMachineBehaviour : StateMachineBehaviour
    {
        [SerializeField]
        private PlayableAsset _timeline;
        [Tooltip("The trigger name to set to the animator when the timeline ends.\nIf loop is activated, the timeline will never trigger its exit.")]
        [SerializeField]
        private string _onTimelineExitTriggerName = string.Empty;
        [Tooltip("If true, will loop. If loop is activated, the timeline will not trigget its exit.")]
        [SerializeField]
        private bool _isLooping;
        [Tooltip("All the animations that are mirrors of this. This way, we can start where it ended before.")]
        [SerializeField]
        private List<PlayableAsset> _isMirrorAnimationOf;

        private PlayableDirector _director;
        private bool _hasScheduleExit;
        
        public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            base.OnStateEnter(animator, stateInfo, layerIndex);
            
            _director = animator.GetComponent<PlayableDirector>();
            // With no director found, _director stays null and OnStateUpdate skips every frame.
            if (_director == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.Animation>(GetType().Name, $"Could not find a {nameof(PlayableDirector)} on {animator.gameObject}");
                return;
            }

            if (_timeline == null)
            {
                // Without a timeline the director is stopped and emptied, so the previous asset
                // does not stay on screen.
                _director.Stop();
                _director.playableAsset = null;
                return;
            }

            // Speed times multiplier below zero means the state runs backwards, so playback starts
            // from the end.
            bool isTimeReversed = stateInfo.speed * stateInfo.speedMultiplier < 0f;
            // This is a mirror animation. So we don't restart at the beginning, but where we last exited.
            if (_isMirrorAnimationOf.Contains(_director.playableAsset))
            {
                // At this point playableAsset and time still belong to the previous timeline.
                // Reverse play keeps that time as is; forward play mirrors it, so a 2 s previous
                // clip left at 0.5 s starts this one at 1.5 s.
                if (isTimeReversed)
                {
                    StartAnimation(_director, _director.time);
                }
                else
                {
                    StartAnimation(_director, _director.duration - _director.time);
                }
                return;
            }

            if (isTimeReversed)
            {
                StartAnimation(_director, _timeline.duration);
            }
            else
            {
                StartAnimation(_director, 0.0);
            }
        }
        
        public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            if (_director != null)
            {
                _director = null;
            }

            _hasScheduleExit = false;
            
            base.OnStateExit(animator, stateInfo, layerIndex);
        }

        public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            base.OnStateUpdate(animator, stateInfo, layerIndex);

            if (_director == null || _timeline == null || _hasScheduleExit)
            {
                return;
            }
            
            float adaptedSpeed = stateInfo.speed * stateInfo.speedMultiplier;
            bool isBackwardMode = adaptedSpeed < 0f;
            // Time is advanced here because StartAnimation sets DirectorUpdateMode.Manual, so the
            // director does not advance on its own.
            _director.time += adaptedSpeed * Time.deltaTime;

            if (_isLooping)
            {
                if (_director.time <= 0f)
                {
                    // Wraps by one duration. For example, with a duration of 2, a time of 2.1
                    // becomes 0.1.
                    _director.time += _director.duration;
                }
                else if (_director.time >= _director.duration)
                {
                    _director.time -= _director.duration;
                }
                _director.Evaluate();

                return;   
            }
            
            if (_director.time <= 0f || _director.time >= _director.duration)
            {
                // The time is pinned to the end in the direction of travel: 0 when going
                // backwards, the duration when going forwards.
                if (isBackwardMode)
                {
                    _director.time = 0d;
                }
                else
                {
                    _director.time = _director.duration;
                }

                _director.Evaluate();
                // Pausing and setting _hasScheduleExit together hold the last frame while the
                // animator transitions away.
                _director.Pause();

                OnTimelineEnd(animator);

                return;
            }

            _director.Evaluate();
        }

        private void StartAnimation(PlayableDirector director, double startTime)
        {
            director.playableAsset = _timeline;
            // Manual mode hands all control of time to OnStateUpdate.
            director.timeUpdateMode = DirectorUpdateMode.Manual;
            director.time = startTime;
            director.Play();
        }

        private void OnTimelineEnd(Animator animator)
        {
            // An empty or whitespace trigger name skips SetTrigger but still marks the exit, so
            // the timeline stays paused on its last frame.
            if (!_onTimelineExitTriggerName.IsNullOrWhiteSpace())
            {
                animator.SetTrigger(_onTimelineExitTriggerName);
            }

            _hasScheduleExit = true;
        }
    }
}

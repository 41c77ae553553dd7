/*
 * Drives a PlayableDirector by hand. StartAnimation plays it, and each animation step moves its
 * time forward by the frame delta until the time reaches the duration, then stops the animation.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Playables;

namespace Drasario.GCU3.UI
{
    public abstract class ITimelineAnimatedRewardUIComponent<T_RewardData> : IAnimatedRewardUIComponent<T_RewardData>
    {
        [SerializeField]
        private PlayableDirector _playableDirector;

        protected double TimelineDuration => _playableDirector.duration;
        protected double TimelineTime => _playableDirector.time;

        public override void StartAnimation(T_RewardData initialValue)
        {
            base.StartAnimation(initialValue);

            _playableDirector.Play();
        }


        protected override void DoAnimationStepReward(T_RewardData currentRewardValue, float deltaTime)
        {
            // The check runs before advancing, so time can overshoot. With duration 1, time 0.98
            // and delta 0.05, time becomes 1.03 and the stop happens the frame after.
            if (_playableDirector.time >= _playableDirector.duration)
            {
                StopAnimation();
                return;
            }

            _playableDirector.time += deltaTime;
        }
    }
}

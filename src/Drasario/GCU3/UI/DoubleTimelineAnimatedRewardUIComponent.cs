/*
 * Counts a double reward on screen from a start value up to RewardData while a timeline plays.
 * Each step lets the base advance the director, then shows a value interpolated by the fraction of
 * the timeline elapsed.
 */
using TMPro;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    public sealed class DoubleTimelineAnimatedRewardUIComponent : ITimelineAnimatedRewardUIComponent<double>
    {
        [SerializeField]
        private ITextFormatter _textFormatting;

        [SerializeField]
        private TextMeshProUGUI _textMeshProUGUI;

        public void StartAnimationWithValue(int startingValue)
        {
            StartAnimation(startingValue);
        }

        protected override void DoAnimationStepReward(double initialRewardValue, float deltaTime)
        {
            base.DoAnimationStepReward(initialRewardValue, deltaTime);

            double timelineRatio = 0;
            // A zero duration keeps the ratio at 0 instead of dividing by zero, so the start value
            // is shown.
            if (TimelineDuration != 0)
            {
                timelineRatio = TimelineTime / TimelineDuration;
            }
            // Example: start 0, reward 100, time 0.5 of a 2-second timeline gives a ratio of 0.25
            // and shows 25. Mathf.Lerp clamps the ratio to 0–1 and works in float, so very large
            // rewards lose precision.
            double currentReward = Mathf.Lerp((float)initialRewardValue, (float)RewardData, (float)timelineRatio);
            _textMeshProUGUI.text = _textFormatting.DoubleToText(currentReward);
        }
    }
}

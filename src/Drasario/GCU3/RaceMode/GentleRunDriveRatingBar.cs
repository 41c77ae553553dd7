/*
 * Drives a race HUD timer bar from the current game mode's GentleRunRaceModeModule. Initialize
 * finds the module and waits for RaceStarted, which sets the slider range, the first time text and
 * the drive-rating subscription. Each LateUpdate copies CurrentTimer into the slider and text,
 * fires a final-seconds event once per rounded second, and maps the timer's share of the slider
 * maximum to a gauge band, raising an event only when the band changes. Trigger callbacks raise a
 * gain or loss event by the sign of the trigger's points, and OnDestroy removes both
 * subscriptions.
 */
using Drasario.Common;
using Drasario.Core.Formatting;
using Drasario.GCU3.Game;
using Drasario.GCU3.Game.DriveRating;
using Drasario.Racing.Racer;
using Drasario.Racing.Race.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Drasario.GCU3.RaceMode
{
    public sealed class GentleRunDriveRatingBar : MonoBehaviour, IRacerViewComponent
    {     
        /// <summary>
        /// Band thresholds use strict greater-than: with a 60 s maximum, 20 s is 33.3% and gives
        /// BadTiming, while 19.8 s is exactly 33% and gives VeryBadTiming.
        /// </summary>
        [SerializeField]
        private float _normalTimingPercentage = 66;

        [SerializeField]
        private float _badTimingPercentage = 33;

        [SerializeField]
        private Slider _timerSlider;

        [SerializeField]
        private TextMeshProUGUI _remainingTimeText;

        [SerializeField]
        private UnityEvent _onPointsGained;

        [SerializeField]
        private UnityEvent _onPointsLost;

        [SerializeField] 
        private UnityEvent _onMaxScoreReached;

        [SerializeField]
        private UnityEvent _onNormalTimeChanged = new UnityEvent();
        [SerializeField]
        private UnityEvent _onBadTimeChanged = new UnityEvent();
        [SerializeField]
        private UnityEvent _onVeryBadTimeChanged = new UnityEvent();

        [Header("Time remaining events")]
        [SerializeField]
        private int _stressfullTimeThresholdInSeconds = 5;

        [SerializeField]
        private UnityEvent _onTimePassedBelowThreshold = new UnityEvent();

        private GentleRunRaceModeModule _gentleRunRaceModeModule;
        private IGCU3RaceMode _raceMode;
        private bool _hasReachedMaxScore;
        private bool _hasReachedMinScore;

        /// <summary>
        /// Starts at -1 so the first LateUpdate always counts as a new second.
        /// </summary>
        private int _lastSecond = -1;

        private enum GaugeState
        {
            None,
            NormalTiming,
            BadTiming,
            VeryBadTiming
        }
        /// <summary>
        /// Starts at None, which the band calculation never produces, so the first LateUpdate
        /// always raises its band's event.
        /// </summary>
        GaugeState _previousGaugeState = GaugeState.None;

        public void Initialize(RacerView racerView)
        {
            _raceMode = Core.Game.GameModeManager.Instance.CurrentGameMode as IGCU3RaceMode;
            if (!_raceMode.TryGetFirstModuleOfType(out _gentleRunRaceModeModule))
            {
                IDrasarioLogger.LogError<GCU3Tags.RaceModes>("There is no GentleRunRaceModeModule !");
                return;
            }
            // Slider and text setup waits for race start, and is only hooked up when the module
            // exists.
            _raceMode.RaceStarted += InitializeValues;
        }

        private void InitializeValues()
        {
            // The maximum is set here, so the percentage computed in LateUpdate depends on this
            // step.
            _timerSlider.maxValue = _gentleRunRaceModeModule.TimerMaxValue;
            _timerSlider.value = _gentleRunRaceModeModule.TimerDefaultValue;
            string remainingTime = StringFormattingTools.FormatTime(System.TimeSpan.FromSeconds(_gentleRunRaceModeModule.CurrentTimer));
            _remainingTimeText.text = remainingTime;
            _hasReachedMaxScore = false;
            _gentleRunRaceModeModule.DriveRatingTriggerActivated += OnDriveRatingTriggerActivated;
        }

        private void OnDestroy()
        {
            if(_raceMode != null)
            { 
                _raceMode.RaceStarted -= InitializeValues;
            }

            if(_gentleRunRaceModeModule != null)
            { 
                _gentleRunRaceModeModule.DriveRatingTriggerActivated -= OnDriveRatingTriggerActivated;
            }
        }

        /// <summary>
        /// This method updates the time remaining on the time bar.
        /// It checks first if the integer value of the remaining time differs from the previous value. If so, it will trigger relevant events if the time remaining is a certain value. 
        /// In any case, the remaining time is associated with the value of the slider, and it's text value as well.
        /// </summary>
        private void LateUpdate()
        {
            // Rounding lets the per-second check run once per whole second rather than every
            // frame; 4.6 s counts as 5.
            int approximatedTime = Mathf.RoundToInt(_gentleRunRaceModeModule.CurrentTimer);
            if (approximatedTime != _lastSecond)
            {
                // If the timer rises again and comes back down, the same second fires the event
                // again, because only a change from the last value is checked.
                if(approximatedTime <= _stressfullTimeThresholdInSeconds && approximatedTime > 0)
                {
                    _onTimePassedBelowThreshold?.Invoke();
                }
                _lastSecond = approximatedTime;
            }

			_timerSlider.value = _gentleRunRaceModeModule.CurrentTimer;

            string remainingTime = StringFormattingTools.FormatTime(System.TimeSpan.FromSeconds(_gentleRunRaceModeModule.CurrentTimer));
            _remainingTimeText.text = remainingTime;


            // Example: 45 s left on a 60 s bar gives 75%, above the normal threshold.
            float percentage = (_gentleRunRaceModeModule.CurrentTimer / _timerSlider.maxValue) * 100f;
            UpdateGaugePercentage(percentage);
        }

        private void OnDriveRatingTriggerActivated(IDriveRatingTrigger trigger)
        {
            // Positive points raise the gain event and return, so the loss branch is skipped; zero
            // points count as a loss.
            if(trigger.CumulatedPoints > 0 && !_hasReachedMaxScore)
            {
                _onPointsGained?.Invoke();
                return; 
            }

            if (trigger.CumulatedPoints <= 0 && !_hasReachedMinScore)
            {
                _onPointsLost?.Invoke();
            }
        }

        private void UpdateGaugePercentage(float percentage)
        {
            GaugeState gaugeState = GaugeState.None;
            if (percentage > _normalTimingPercentage)
            {
                gaugeState = GaugeState.NormalTiming;
            }
            else if(percentage > _badTimingPercentage)
            {
                gaugeState = GaugeState.BadTiming;
            }
            else
            {
                gaugeState = GaugeState.VeryBadTiming;
            }

            // Leaving early when the band is unchanged means band events fire only on transitions,
            // not every frame.
            if(gaugeState == _previousGaugeState)
            {
                return;
            }

            switch (gaugeState)
            { 
                case GaugeState.NormalTiming:
                    _onNormalTimeChanged?.Invoke();
                    break;
                case GaugeState.BadTiming:
                    _onBadTimeChanged?.Invoke();
                    break;
                case GaugeState.VeryBadTiming:
                    _onVeryBadTimeChanged?.Invoke();
                    break;
                case GaugeState.None:
                    break;
            }

            _previousGaugeState = gaugeState;
        }
    }
}

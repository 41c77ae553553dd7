/*
 * Drives a countdown readout on a racer's HUD from the CountdownRaceModeModule's remaining time.
 * Initialize finds the module in the current race mode, subscribes to race start and restart, and
 * hides the view. Until Initialize succeeds, Update does nothing. Each frame LaunchEvents moves
 * the timing state between Normal, Bad and VeryBad and recolors every text. UpdateText then writes
 * the rounded-up seconds and fires the per-second event of that state. Updates stop once the
 * module is finished, and the last text stays on screen.
 */
using System.Collections.Generic;
using Drasario.Core.FileSystem;
using Drasario.Core.Formatting;
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.GCU3.Game;
using Drasario.Racing.Race.UI;
using Drasario.Racing.Racer;
using Drasario.Racing.Game;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

namespace Drasario.GCU3.Race.UI
{
    using RaceMode = Drasario.Racing.Game.RaceMode;
    [UseVisualElements]
    public sealed class CountdownTimeViewComponent : MonoBehaviour, IRacerViewComponent
    {
        [Header("References")]
        [SerializeField] private List<TextMeshProUGUI> _timeTexts = new List<TextMeshProUGUI>();

        [Header("Visibility")]
        [Space(10)]
        [SerializeField] private UnityEvent _onHide = new UnityEvent();
        [SerializeField] private UnityEvent _onShow = new UnityEvent();

        [Header("Normal time")]
        [Space(10)]
        [SerializeField] private Color _normalColor = Color.white;
        [SerializeField] private UnityEvent _onNormalTime = new UnityEvent();
        [SerializeField] private UnityEvent _onNormalTimeChanged = new UnityEvent();

        [Header("Bad time")]
        [Space(10)]
        [SerializeField] private int _badTime = 30;
        [SerializeField] private Color _badColor = Color.red;
        [SerializeField] private UnityEvent _onBadTime = new UnityEvent();
        [SerializeField] private UnityEvent _onBadTimeChanged = new UnityEvent();

        [Header("Very bad time")]
        [Space(10)]
        [SerializeField] private int _veryBadTime = 15;
        [SerializeField] private Color _veryBadColor = Color.red;
        [SerializeField] private UnityEvent _onVeryBadTime = new UnityEvent();
        [SerializeField] private UnityEvent _onVeryBadTimeChanged = new UnityEvent();

        [Header("Special numbers")]
        [Space(10)]
        [SerializeField] private List<int> _specialNumbers = new List<int>();
        [SerializeField] private UnityEvent _onSpecialNumbers = new UnityEvent();


        /// <summary>
        /// -1 means no second has been shown yet, so the first update after Initialize or a restart
        /// always fires a changed event.
        /// </summary>
        private int _previousSecond = -1;
        private CountdownRaceModeModule _countdownRaceModeModule;
        private TimingState _timingState;
        private RaceMode _raceMode;
        private bool _isInit = false;

        /// <summary>
        /// The state field starts at Normal by default, and no color is applied at that point. The
        /// texts keep their inspector color until the time first crosses a threshold or the race
        /// restarts.
        /// </summary>
        private enum TimingState
        {
            Normal,
            Bad,
            VeryBad
        }

        #region Unity Functions

        private void OnDestroy()
        {
            if (_raceMode != null)
            {
                _raceMode.RestartRace -= OnRaceRestarted;
                _raceMode.RaceStarted -= OnRaceStarted;
                _raceMode = null;
            }

            _countdownRaceModeModule = null;
        }

        public void Initialize(RacerView racerView)
        {
            _raceMode = BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.CurrentGameMode as RaceMode;

            // If the module is missing, no handlers are added, Hide is not called, and Update
            // returns at once.
            if (!(_raceMode as IGameMode).TryGetFirstModuleOfType<CountdownRaceModeModule>(out _countdownRaceModeModule))
            {
                IDrasarioLogger.LogError<GCU3Tags>("Can't find the CountdownRaceModeModule !");
                return;
            }

            _raceMode.RestartRace += OnRaceRestarted;
            _raceMode.RaceStarted += OnRaceStarted;
            _previousSecond = -1;

            _isInit = true;
            Hide();
        }

        private void Update()
        {
            if (!_isInit)
                return;
            
            if (_countdownRaceModeModule.IsFinished)
                return;

            // The state is set before the text so the changed event fired in UpdateText belongs to
            // the state entered on the same frame. For example, with _badTime 30 and a time of
            // 29.6, LaunchEvents switches to Bad, and UpdateText shows 30 and fires
            // _onBadTimeChanged rather than _onNormalTimeChanged.
            LaunchEvents();
            UpdateText();
        }
        #endregion


        #region Text Functions

        private void UpdateText()
        {
            // Rounding up makes any time above 14 and up to 15 show as 15, so the readout reaches
            // 0 only when the time is 0 or below. The formatter therefore always receives whole
            // seconds.
            int time = Mathf.CeilToInt(_countdownRaceModeModule.CurrentTime);

            foreach (TextMeshProUGUI text in _timeTexts)
            {
                text.text = StringFormattingTools.FormatTime(System.TimeSpan.FromSeconds(time));
            }

            if (time != _previousSecond)
            {
                _previousSecond = time;

                // Normal time
                if (_timingState == TimingState.Normal)
                {
                    _onNormalTimeChanged?.Invoke();
                }

                // Bad time
                else if (_timingState == TimingState.Bad)
                {
                    _onBadTimeChanged?.Invoke();
                }

                // Very bad time
                else if (_timingState == TimingState.VeryBad)
                {
                    _onVeryBadTimeChanged?.Invoke();
                }

                // Special numbers
                if (_specialNumbers.Contains(time))
                {
                    // This is checked independently of the state, so a special second also gets
                    // its state's changed event on the same frame.
                    _onSpecialNumbers?.Invoke();
                }
            }
        }
        #endregion
        #region Timing State Functions

        private void LaunchEvents()
        {
            // Each branch fires only when a state is entered. VeryBad can be entered from either
            // other state, but Bad only from Normal. A time that rises back above _veryBadTime
            // while staying at or below _badTime keeps VeryBad; only a time above _badTime returns
            // to Normal.
            if (_countdownRaceModeModule.CurrentTime <= _veryBadTime && _timingState != TimingState.VeryBad)
            {
                SetTimingState(TimingState.VeryBad);
                _onVeryBadTime?.Invoke();
            }

            else if (_countdownRaceModeModule.CurrentTime <= _badTime && _timingState != TimingState.Bad && _timingState != TimingState.VeryBad)
            {
                SetTimingState(TimingState.Bad);
                _onBadTime?.Invoke(); 
            }

            else if (_countdownRaceModeModule.CurrentTime > _badTime && _timingState != TimingState.Normal)
            {
                SetTimingState(TimingState.Normal);
                _onNormalTime?.Invoke();
            }
        }

        private void SetTimingState(TimingState timingState)
        {
            Color timingColor = Color.white;

            if (timingState == TimingState.Normal)
            {
                timingColor = _normalColor;
            }

            else if (timingState == TimingState.Bad)
            {
                timingColor = _badColor;
            }

            else
            {
                timingColor = _veryBadColor;
            }

            foreach (TextMeshProUGUI text in _timeTexts)
            {
                text.color = timingColor;
            }

            _timingState = timingState;
        }

        #endregion


        #region Events

        private void OnRaceStarted()
        {
            Show();
        }

        private void OnRaceRestarted()
        {
            // Resets color and state directly and fires _onNormalTime even if the state was
            // already Normal.
            SetTimingState(TimingState.Normal);

            _previousSecond = -1;
            _onNormalTime?.Invoke();

            Hide();
        }

        private void Show()
        {
            _onShow?.Invoke();
        }

        private void Hide()
        {
            _onHide?.Invoke();
        }
        #endregion
    }
}

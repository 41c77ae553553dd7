/*
 * Shows the duel HUD: a countdown taken from DuelRaceModeModule.UpdateRacerLifeTimer in a set of
 * texts, and the distance between the players in another text. Initialize finds the module,
 * subscribes to its distance updates and to race start and restart, then hides the view. Each
 * frame, while no player is dead, LaunchEvents switches between Normal and End around
 * _badTimeStart, and UpdateText writes the rounded-up seconds. SetCountdownTextFreeze lets other
 * code pin a fixed value, and while frozen both steps are skipped. Race start or restart lifts the
 * freeze.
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
    public class DuelViewComponent : MonoBehaviour, IRacerViewComponent
    {
        [Header("To Remove")]
        [SerializeField] private Color _goodColor = Color.white;
        [SerializeField] private Color _badColor = Color.red;

        [Header("References")]
        [SerializeField] private List<TextMeshProUGUI> _timeTexts = new List<TextMeshProUGUI>();
        [SerializeField] private TextMeshProUGUI _distanceText;
        /// <summary>
        /// The timer is End at or below this many seconds and Normal above it. The comparison uses
        /// the raw float timer.
        /// </summary>
        [SerializeField] private int _badTimeStart = 3;

        [Header("Visibility events")]
        [Space(10)]
        [SerializeField] private UnityEvent _onHide = new UnityEvent();
        [SerializeField] private UnityEvent _onShow = new UnityEvent();

        [Header("Timing events")]
        [Space(10)]
        [SerializeField] private UnityEvent _onNormalTime = new UnityEvent();
        [SerializeField] private UnityEvent _onEndTime = new UnityEvent();
        [SerializeField] private UnityEvent _onNormalTimeChanged = new UnityEvent();
        [SerializeField] private UnityEvent _onEndTimeChanged = new UnityEvent();

        private int _previousSecond = -1;
        private DuelRaceModeModule _duelRaceModeModule;
        private TimingState _timingState;
        private RaceMode _raceMode;
        private bool _isInit = false;
        /// <summary>
        /// When true, Update leaves the timer texts and the state untouched. It is set by
        /// SetCountdownTextFreeze and cleared by Initialize, race start and restart.
        /// </summary>
        private bool _isCountdownTextFreeze;

        private enum TimingState
        {
            Normal,
            End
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

            if (_duelRaceModeModule != null)
            {
                _duelRaceModeModule.OnDistanceUpdated -= OnDistanceUpdated;
                _duelRaceModeModule = null;
            }
        }

        public void Initialize(RacerView racerView)
        {
            _raceMode = BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.CurrentGameMode as RaceMode;

            if (!(_raceMode as IGameMode).TryGetFirstModuleOfType<DuelRaceModeModule>(out _duelRaceModeModule))
            {
                IDrasarioLogger.LogError<GCU3Tags>("Can't find the CountdownRaceModeModule !");
                return;
            }

            _duelRaceModeModule.OnDistanceUpdated += OnDistanceUpdated;
            _raceMode.RestartRace += OnRaceRestarted;
            _raceMode.RaceStarted += OnRaceStarted;
            _previousSecond = -1;

            _isInit = true;
            _isCountdownTextFreeze = false;
            Hide();
        }

        /// <summary>
        /// Freezing writes textValue to every timer text at once, but unfreezing writes nothing.
        /// The frozen value stays until the next frame's UpdateText replaces it. _previousSecond is
        /// kept across the freeze, so resuming on the same second fires no changed event.
        /// </summary>
        public void SetCountdownTextFreeze(bool isCountdownTextFreeze, int textValue = 0)
        {
            _isCountdownTextFreeze = isCountdownTextFreeze;

            if (_isCountdownTextFreeze)
            {
                foreach (TextMeshProUGUI text in _timeTexts)
                {
                    text.text = textValue.ToString();
                }
            }
        }

        private void OnDistanceUpdated()
        {
            if (!_duelRaceModeModule.IsOnePlayerDead)
            {
                // The cast truncates toward zero, so a distance of 12.9 shows as "12 M".
                int roundDistance = (int)_duelRaceModeModule.DistanceBetweenPlayer;
                _distanceText.text = $"{roundDistance} M";
            }
        }

        private void Update()
        {
            if (!_isInit)
                return;

            // Once a player is dead, the timer text and state stay as they were on the last frame,
            // and OnDistanceUpdated stops writing the distance too.
            if (_duelRaceModeModule.IsOnePlayerDead)
                return;

            LaunchEvents();
            UpdateText();
        }
        #endregion


        #region Text Functions

        private void UpdateText()
        {
            if (_isCountdownTextFreeze)
                return;

            // Rounded up, so a timer of 3.4 shows 4 and 0.2 shows 1. Values below 0 after rounding
            // are not written, which leaves the last non-negative number on screen.
            int time = Mathf.CeilToInt(_duelRaceModeModule.UpdateRacerLifeTimer);

            if (time >= 0)
            {
                foreach (TextMeshProUGUI text in _timeTexts)
                {
                    text.text = time.ToString();
                }
            }

            if (time != _previousSecond)
            {
                _previousSecond = time;

                // The second is still recorded at 0 or below, but no changed event fires for those
                // seconds.
                if (time <= 0)
                    return;

                // Normal time
                if (_timingState == TimingState.Normal)
                {
                    _onNormalTimeChanged?.Invoke();
                }

                // End time
                else
                {
                    _onEndTimeChanged?.Invoke();
                }
            }
        }
        #endregion

        #region Timing State Functions

        private void LaunchEvents()
        {
            if (_isCountdownTextFreeze)
                return;

            // The state returns to Normal whenever the timer rises above _badTimeStart. With the
            // default of 3, a timer of 3.0 enters End and fires _onEndTime, then UpdateText shows
            // 3 and fires _onEndTimeChanged.
            if (_duelRaceModeModule.UpdateRacerLifeTimer > _badTimeStart && _timingState != TimingState.Normal)
            {
                SetTimingState(TimingState.Normal);
                _onNormalTime?.Invoke();
            }

            else if (_duelRaceModeModule.UpdateRacerLifeTimer <= _badTimeStart && _timingState != TimingState.End)
            {
                SetTimingState(TimingState.End);
                _onEndTime?.Invoke();
            }
        }

        private void SetTimingState(TimingState timingState)
        {
            if (timingState == TimingState.Normal)
            {
                foreach (TextMeshProUGUI text in _timeTexts)
                {
                    text.color = _goodColor;
                }
            }
            else
            {
                foreach (TextMeshProUGUI text in _timeTexts)
                {
                    text.color = _badColor;
                }
            }

            _timingState = timingState;
        }

        #endregion

        #region Events

        private void OnRaceStarted()
        {
            _isCountdownTextFreeze = false;
            Show();
        }

        private void OnRaceRestarted()
        {
            _isCountdownTextFreeze = false;
            // Resets color and state without firing _onNormalTime.
            SetTimingState(TimingState.Normal);

            _previousSecond = -1;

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

/*
 * Shows the viewed racer's current lap, alone or with the total lap count, for example "2/3".
 * RacerViewInitialized reads the lap count and hides the object for races of one lap or fewer.
 * Otherwise it writes the total and subscribes to GameModeStarted. When the mode starts, the
 * handler fetches the racer's progression and subscribes to the new-lap and race-restart events;
 * each of these events calls UpdateText. UpdateText needs the progression, which exists only after
 * that handler has run.
 */
using System.Text;
using Drasario.Core.Game;
using Drasario.Racing.Game;
using Drasario.Racing.Racer;
using TMPro;
using UnityEngine;

namespace Drasario.Racing.Race.UI
{
    public class UIRacerLapCount : UIRacerMetricsBehaviour
    {
        [SerializeField] private string _separatorString = "/";
        [SerializeField] private TextMeshProUGUI _currentLapText;
        [SerializeField] private TextMeshProUGUI _totalLapText;
        [SerializeField] private TextMeshProUGUI _currentAndTotalLapText;

        private RaceMode _raceMode;
        private RacerProgression _racerProgression;

        private int _currentLap = 0;
        private int _totalLap = 0;
        
        private StringBuilder _stringBuilder = new StringBuilder();
        
        
        private void OnNewLap(RacerLapData data)
        {
            // NewLapEvent is static and fires for every racer, so only laps of this view's racer
            // refresh the text.
            if (data.racer == Racer)
            {
                UpdateText();
            }
        }

        private void OnRaceRestarted()
        {
            UpdateText();
        }

        protected virtual void OnGameModeStarted(IGameMode gameMode)
        {
            // One-shot subscription: removing it first keeps setup from running again on a later
            // mode start.
            GameModeManager.Instance.GameModeStarted -= OnGameModeStarted;
            
            _racerProgression = Racer.Progression;
            if (_racerProgression == null)
            {
                Drasario.Common.Logger.LogError(GetType().Name, "No RacerProgression");
                this.gameObject.SetActive(false);
                return;
            }
            
            // A static event keeps a reference to this component until OnDestroy removes the
            // handler.
            RacerProgression.NewLapEvent += OnNewLap;
            _raceMode.RestartRace += OnRaceRestarted;
            
            UpdateText();
        }
        
        protected override void OnDestroy()
        {
            if (_raceMode != null)
            {
                _raceMode.RestartRace -= OnRaceRestarted;
                _raceMode = null;
            }

            if (GameModeManager.HasInstance)
            {
                GameModeManager.Instance.GameModeStarted -= OnGameModeStarted;
            }

            _racerProgression     = null;
            // Runs even if the handler was never added, because removing an absent delegate does
            // nothing.
            RacerProgression.NewLapEvent -= OnNewLap;
            _stringBuilder        = null;
            
            base.OnDestroy();
        }

        protected override void RacerViewInitialized(RacerView racerView)
        {
            _raceMode = racerView.Racer.RaceMode;
            if (_raceMode == null || _raceMode.RaceModeSettings == null)
            {
                Drasario.Common.Logger.LogError(GetType().Name, "No RaceModeSettings");
                this.gameObject.SetActive(false);
                return;
            }
                
            _totalLap = _raceMode.GetLapCount();
            
            // For example, when GetLapCount returns 1, the object is disabled before subscribing
            // to GameModeStarted, so the text is never updated.
            if (_totalLap <= 1)
            {
                // If there is only one lap, it's not necessary to display the lap count
                this.gameObject.SetActive(false);
                return;
            }
            
            if (_totalLapText != null)
            {
                _totalLapText.text = _totalLap.ToString();
            }

            GameModeManager.Instance.GameModeStarted += OnGameModeStarted;
        }

        protected void UpdateText()
        {
            // Adds one to CurrentLap, so a CurrentLap of 0 in a three-lap race with separator "/"
            // shows "1/3".
            _currentLap = _racerProgression.CurrentLap + 1;

            if (_currentAndTotalLapText != null)
            {
                // Clears and reuses the same builder on each update instead of creating a new one.
                _stringBuilder.Length = 0;
                _stringBuilder.Append(_currentLap);
                _stringBuilder.Append(_separatorString);
                _stringBuilder.Append(_totalLap);
                _currentAndTotalLapText.text = _stringBuilder.ToString();
            }

            if (_currentLapText != null)
            {
                _currentLapText.text = _currentLap.ToString();
            }
        }
    }
}

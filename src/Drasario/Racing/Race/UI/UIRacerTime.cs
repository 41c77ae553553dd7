/*
 * Shows the racer's total race time, or the current lap time when UseLapTime is set. It writes the
 * time into a buffer allocated once and updates the label each LateUpdate, unless the game is
 * paused or racer data is missing.
 */
using System;
using Drasario.Common;
using Drasario.Core.UI;
using Drasario.Racing.Racer;
using TMPro;
using UnityEngine;

namespace Drasario.Racing.Race.UI
{
    public class UIRacerTime : UIRacerMetricsBehaviour
    {
        [SerializeField]
        private TextMeshProUGUI _raceTimeText = default;
        public TextMeshProUGUI RaceTimeText => _raceTimeText;

        [SerializeField]
        private bool _adaptSeparatorWithCulture = true;

        /// <summary>
        /// The buffer is allocated once here and rewritten in place on every frame.
        /// </summary>
        private string   _timeStr    = NoAllocStringHelper.AllocateNewTimeCounterMMSSUUU();

        private bool _useLapTime;

        public bool UseLapTime
        {
            get
            {
                return _useLapTime;
            }
            set
            {
                _useLapTime = value;
            }
        }


        private void LateUpdate()
        {
            // While paused, or before the racer and progression exist, the label keeps its last
            // value.
            if (Racer != null && Actor != null && !TrueSingleton<PauseManager>.Instance.IsPaused && Racer.Progression != null)
            {
                TimeSpan time;

                if (!_useLapTime)
                {
                    // For example, 75.5 seconds becomes a TimeSpan of 1 minute 15.5 seconds.
                    time = TimeSpan.FromSeconds(Racer.Progression.TotalTimeInSeconds);
                }
                else
                {
                    time = TimeSpan.FromSeconds(Racer.Progression.LapTimeInSeconds);
                }
                
                NoAllocStringHelper.FormatTimeCounterMMSSUUU(ref _timeStr, time);
                _raceTimeText.text = _timeStr;

                _raceTimeText.SetAllDirty();
            }
        }
    }
}

/*
 * Chooses which progress widget a racer's HUD shows: the progression display for races of one lap
 * or fewer, and the lap counter otherwise. If the racer has no race mode, the whole object is
 * deactivated instead. SwitchBottomOffset forwards a toggle to the bottom offset switcher and logs
 * an error when none is assigned.
 */
using Drasario.Common;
using Drasario.CoreUI;
using Drasario.Racing.Race.UI;
using UnityEngine;
using Logger = Drasario.Common.Logger;

namespace Drasario.GCU3.Race.UI
{
    using Racing = Drasario.Racing;
    public class GCU3RaceProgression : UIRacerMetricsBehaviour
    {
        [SerializeField]
        private GameObject _progression;

        [SerializeField]
        private GameObject _lapCounter;

        [SerializeField]
        private PositionOffsetSwitcher _bottomOffseter;

        protected override void RacerViewInitialized(Racing.Racer.RacerView racerView)
        {
            Racing.Game.RaceMode raceMode = racerView.Racer.RaceMode;
            if (raceMode == null)
            {
                Logger.LogError(this.GetType().Name, "No RaceMode");
                this.gameObject.SetActive(false);
                return;
            }

            // Lap counts of 0 and 1 both count as single-lap races, while 3 laps, for example,
            // selects the lap counter.
            if (raceMode.GetLapCount() <= 1)
            {
                _progression.SetActive(true);
                _lapCounter.SetActive(false);
            }
            else
            {
                _progression.SetActive(false);
                _lapCounter.SetActive(true);
            }
        }

        public void SwitchBottomOffset(bool isOn)
        {
            if (_bottomOffseter == null)
            {
                Logger.LogError(this.GetType().Name, "No BottomOffseter");
                return;
            }

            _bottomOffseter.Switch(isOn);
        }
    }
}

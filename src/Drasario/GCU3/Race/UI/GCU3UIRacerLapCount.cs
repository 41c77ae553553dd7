/*
 * Adds a UnityEvent to the lap counter that fires when RacerProgression reports a new lap for this
 * widget's own racer. The handler is attached when the game mode starts and detached on destroy.
 */
using Drasario.Core.Game;
using Drasario.Racing.Race.UI;
using Drasario.Racing.Racer;
using UnityEngine;
using UnityEngine.Events;

namespace Drasario.GCU3.Race.UI
{
    public class GCU3UIRacerLapCount : UIRacerLapCount
    {
        [SerializeField]
        private UnityEvent _onNewLap = new UnityEvent();

        private void OnNewLap(RacerLapData data)
        {
            // Laps reported for other racers are ignored.
            if(data.racer == Racer)
            {
                _onNewLap?.Invoke();
            }
        }

        protected override void OnGameModeStarted(IGameMode gameMode)
        {
            base.OnGameModeStarted(gameMode);
            RacerProgression.NewLapEvent += OnNewLap;
        }

        protected override void OnDestroy()
        {
            RacerProgression.NewLapEvent -= OnNewLap;
            base.OnDestroy();
        }
    }
}

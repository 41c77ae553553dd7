/*
 * Racer-view component that relays the traffic management module's max-distance events to two
 * inspector UnityEvents. One fires when the maximum distance between racers is reached and the
 * other when that state is canceled.
 */
using Drasario.Core;
using Drasario.Core.Game;
using Drasario.GCU3.Game;
using Drasario.GCU3.RaceMode.Traffic;
using Drasario.Racing.Race.UI;
using Drasario.Racing.Racer;
using UnityEngine;
using UnityEngine.Events;

namespace Drasario.GCU3.UI
{
    /// <summary>
    /// Component that notifies when the maximum distance between racers is reached or released
    /// </summary>
    public sealed class HighwayMaxDistanceNotifier : MonoBehaviour, IRacerViewComponent
    {
        [SerializeField] private UnityEvent _onMaxDistanceReached;
        [SerializeField] private UnityEvent _onMaxDistanceCanceled;

        private TrafficManagementModule _trafficManagementModule;

        public void OnDestroy()
        {
            // This unsubscribes from the module captured in Initialize and drops the reference, so
            // the module keeps no handlers pointing at a destroyed component.
            if (_trafficManagementModule != null)
            {
                _trafficManagementModule.OnMaxDistanceBetweenRacersReached -= OnMaxDistanceBetweenRacersReached;
                _trafficManagementModule.OnMaxDistanceBetweenRacersCanceled -= OnMaxDistanceBetweenRacersCanceled;
                _trafficManagementModule = null;
            }
        }

        public void Initialize(RacerView racerView)
        {
            // Subscription happens only when the current game mode is an IGCU3RaceMode that has a
            // traffic management module. Otherwise neither UnityEvent is ever invoked.
            if (GameModeManager.Instance.CurrentGameMode is IGCU3RaceMode raceMode
                && raceMode.TryGetFirstModuleOfType(out _trafficManagementModule))
            {
                _trafficManagementModule.OnMaxDistanceBetweenRacersReached += OnMaxDistanceBetweenRacersReached;
                _trafficManagementModule.OnMaxDistanceBetweenRacersCanceled += OnMaxDistanceBetweenRacersCanceled;
            }
        }

        private void OnMaxDistanceBetweenRacersReached()
        {
            _onMaxDistanceReached?.Invoke();
        }

        private void OnMaxDistanceBetweenRacersCanceled()
        {
            _onMaxDistanceCanceled?.Invoke();
        }
    }
}

/*
 * Throttles a UnityEvent: TryPlayUnityEvent invokes it only if at least _minIntervalDuration real
 * seconds have passed since the last play.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Drasario.Core.Tools
{
    public class UnityEventPlayWithMinIntervalFilter : MonoBehaviour
    {
        [SerializeField]
        private UnityEvent _unityEvent = new UnityEvent();

        [SerializeField]
        private float _minIntervalDuration = 0.5f;

        private float _lastDate;

        public void TryPlayUnityEvent()
        {
            var realtimeSinceStartup = Time.realtimeSinceStartup;

            // A _lastDate of 0 means the event has never played. For example, with an interval of
            // 0.5, a play at 10.0 blocks calls until 10.5.
            if (_lastDate <= 0 || realtimeSinceStartup - _lastDate >= _minIntervalDuration)
            {
                _lastDate = realtimeSinceStartup;
                _unityEvent?.Invoke();
            }
        }
    }
}

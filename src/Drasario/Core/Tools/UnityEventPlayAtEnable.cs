/*
 * Invokes a serialized UnityEvent each time the component is enabled, or only on its first enable
 * when _playOnce is set.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Drasario.Core.Tools
{
    public class UnityEventPlayAtEnable : MonoBehaviour
    {
        [SerializeField]
        private UnityEvent _unityEvent = new UnityEvent();

        [SerializeField]
        private bool _playOnce = true;

        private bool _played;

        private void OnEnable()
        {
            if (_playOnce)
            {
                if (_played)
                {
                    return;
                }
            }
            // Set on every play, so turning _playOnce on later also blocks further plays.
            _played = true;

            _unityEvent?.Invoke();
        }
    }
}

/*
 * Fires one inspector-configured event each time the component is enabled and another each time it
 * is disabled, including first activation and destruction while active.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Drasario.GCU3.Tools
{
    public sealed class UnityEventPlayAtEnableOrDisable : MonoBehaviour
    {
        #region Fields

        [SerializeField]
        private UnityEvent _onEnable = new UnityEvent();

        [SerializeField]
        private UnityEvent _onDisable = new UnityEvent();

        #endregion

        #region MonoBehaviour

        private void OnEnable()
        {
            _onEnable?.Invoke();
        }

        private void OnDisable()
        {
            _onDisable?.Invoke();
        }

        #endregion
    }
}

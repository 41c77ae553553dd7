    /*
     * Relays two messages, OnSelectedAtStart and OnSelectedAtChange, to matching UnityEvents set
     * up in the inspector.
     */
    using UnityEngine;
    using UnityEngine.Events;
    using UnityEngine.Scripting;

    namespace Drasario.GCU3.UI
    {
        public sealed class TabSelectionListener : MonoBehaviour
        {
            #region Inspector Data
            [SerializeField]
            private UnityEvent _onSelectedAtStart = new UnityEvent();
            [SerializeField]
            private UnityEvent _onSelectedAtChange = new UnityEvent();
    #endregion

            #region Public Interface
            /// <summary>
            /// Preserve keeps Unity's code stripping from removing this method, since no
            /// compile-time call references it.
            /// </summary>
            [UnityEngine.Scripting.Preserve] // Used via code (search keyword: SendMessage)
            public void OnSelectedAtStart()
            {
                _onSelectedAtStart?.Invoke();
            }

            [UnityEngine.Scripting.Preserve] // Used via code (search keyword: SendMessage)
            public void OnSelectedAtChange()
            {
                _onSelectedAtChange?.Invoke();
            }
            #endregion
        }
    }

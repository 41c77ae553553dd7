/*
 * Forwards pointer enter and exit to UnityEvents configured in the inspector. It also offers
 * Select and Unselect, which set or clear this object as the current EventSystem selection; both
 * do nothing when no EventSystem is active.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.Scripting;

namespace Drasario.GCU3.UI
{
    public sealed class SelectOnHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField] private UnityEvent _onHoverEnter;
        [SerializeField] private UnityEvent _onHoverExit;

        #region Public methods

        /// <summary>
        /// Preserve keeps this method from being removed by Unity's managed code stripping.
        /// </summary>
        [Preserve]
        public void Select()
        {
            EventSystem eventSystem = EventSystem.current;
            if (eventSystem == null)
            {
                return;
            }

            eventSystem.SetSelectedGameObject(gameObject);
        }

        [Preserve]
        public void Unselect()
        {
            EventSystem eventSystem = EventSystem.current;
            // The selection is cleared only when this object holds it, so another object's
            // selection is left alone.
            if (eventSystem == null || eventSystem.currentSelectedGameObject != gameObject)
            {
                return;
            }

            eventSystem.SetSelectedGameObject(null);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            _onHoverEnter?.Invoke();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            _onHoverExit?.Invoke();
        }

        #endregion
    }
}

/*
 * Fires one of two UnityEvents depending on whether a Selectable is interactable. The check runs
 * when the component is enabled and on each context change of MenuContextManager. It subscribes in
 * OnEnable and unsubscribes in OnDisable, and only when a manager instance exists at those
 * moments.
 */
using Drasario.CoreUI;
using Drasario.Core;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Drasario.Core.UI;

namespace Drasario.GCU3.UI
{
    public sealed class SelectableInteractabilityTrigger : MonoBehaviour
    {
        #region Serialized properties

        [SerializeField] private Selectable _selectable;

        [SerializeField] private UnityEvent _onInteractable  = new UnityEvent();
        [SerializeField] private UnityEvent _onNonInteractable = new UnityEvent();

        #endregion

        #region MonoBehaviour

        private void OnContextChanged(MenuContext context)
        {
            CheckEvents();
        }

        private void OnEnable()
        {
            // With no manager instance at enable time, neither the subscription nor the initial
            // check happens.
            if (MenuContextManager.HasInstance)
            {
                MenuContextManager.Instance.ContextChange += OnContextChanged;
                CheckEvents();
            }
        }

        private void OnDisable()
        {
            if (MenuContextManager.HasInstance)
            {
                MenuContextManager.Instance.ContextChange -= OnContextChanged;
            }
        }
        
        #endregion

        #region Private methods

        private void CheckEvents()
        {
            // Fires on every check, not only when the state changes, so listeners can receive the
            // same state repeatedly.
            if (_selectable.IsInteractable())
            {
                _onInteractable?.Invoke();
            }
            else
            {
                _onNonInteractable?.Invoke();
            }
        }

        #endregion
    }
}

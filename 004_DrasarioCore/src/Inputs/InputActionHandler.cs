using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using Drasario.Common;

namespace Drasario.Core.Inputs
{
    //=====================================================================================
    public sealed class InputActionHandler : MonoBehaviour
    {
        //-------------------------------------------------------------------------------------
        [SerializeField] private InputActionReference _actionReference;
        [SerializeField] private UnityEvent _onPerformed;
        [SerializeField] private UnityEvent _onStarted;
        [SerializeField] private UnityEvent _onCanceled;

        //-------------------------------------------------------------------------------------
        private InputAction Action
        {
            get
            {
                // If the manager holds a copy of this action, that copy is used so callbacks
                // attach to the instance the manager drives. Otherwise the asset's action is used
                // directly.
                if (InputManager.HasInstance && InputManager.Instance.TryGetAction(_actionReference, out InputAction action))
                {
                    return action;
                }
                // This throws if no reference is assigned and the manager has no match for it.
                return _actionReference.action;
            }
        }

        //-------------------------------------------------------------------------------------
        private void Awake()
        {
            // The action is enabled for the whole lifetime of the component and disabled only on
            // destroy, not while the component is disabled.
            Action?.Enable();
        }

        //-------------------------------------------------------------------------------------
        private void OnDestroy()
        {
            Action?.Disable();
        }

        //-------------------------------------------------------------------------------------
        private void OnEnable()
        {
            // Action is resolved again in each method. If the manager instance appears or
            // disappears in between, subscribe and unsubscribe can reach different InputAction
            // objects.
            InputAction inputAction = Action;
            if (inputAction != null)
            {
                inputAction.performed += OnPerformed;
                inputAction.started += OnStarted;
                inputAction.canceled += OnCanceled;
            }
        }

        //-------------------------------------------------------------------------------------
        private void OnDisable()
        {
            InputAction inputAction = Action;
            if (inputAction != null)
            {
                inputAction.performed -= OnPerformed;
                inputAction.started -= OnStarted;
                inputAction.canceled -= OnCanceled;
            }
        }

        //-------------------------------------------------------------------------------------
        private void OnPerformed(InputAction.CallbackContext context)
        {
            _onPerformed?.Invoke();
        }

        //-------------------------------------------------------------------------------------
        private void OnStarted(InputAction.CallbackContext context)
        {
            _onStarted?.Invoke();
        }

        //-------------------------------------------------------------------------------------
        private void OnCanceled(InputAction.CallbackContext context)
        {
            _onCanceled?.Invoke();
        }
    }
}

/*
 * Forwards one input action's started, performed and canceled callbacks to inspector UnityEvents.
 * The action is resolved through the InputManager when it has one, else taken from the reference.
 * Enabling is reference-counted in a static dictionary shared by every handler, so an action stays
 * enabled until the last handler that enabled it is destroyed. Callbacks are attached in OnEnable
 * and detached in OnDisable, so events fire only while the component is enabled.
 */
using System.Collections.Generic;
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

        /// <summary>
        /// Counts how many live handlers have enabled each InputAction instance. With two handlers
        /// on the same action the count is 2: destroying one leaves 1 and the action enabled, and
        /// destroying the other removes the entry and disables it.
        /// </summary>
        private static readonly Dictionary<InputAction, int> _enableCounts = new Dictionary<InputAction, int>();
        /// <summary>
        /// Kept so OnDestroy decrements the same instance that Awake counted, rather than whatever
        /// Action resolves to at that time.
        /// </summary>
        private InputAction _enabledAction;

        //-------------------------------------------------------------------------------------
        private InputAction Action
        {
            get
            {
                // When the manager exists and TryGetAction succeeds, its action is used. Otherwise
                // the reference's own action is returned.
                if (InputManager.HasInstance && InputManager.Instance.TryGetAction(_actionReference, out InputAction action))
                {
                    return action;
                }
                return _actionReference.action;
            }
        }

        //-------------------------------------------------------------------------------------
        private void Awake()
        {
            // The action is enabled for the whole lifetime of the component and disabled only when
            // the last handler using it is destroyed, not while the component is disabled.
            _enabledAction = Action;
            if (_enabledAction != null)
            {
                // A missing entry leaves count at 0, so the first handler stores 1.
                _enableCounts.TryGetValue(_enabledAction, out int count);
                _enableCounts[_enabledAction] = count + 1;
                _enabledAction.Enable();
            }
        }

        //-------------------------------------------------------------------------------------
        private void OnDestroy()
        {
            if (_enabledAction == null)
            {
                return;
            }
            _enableCounts.TryGetValue(_enabledAction, out int count);
            // The check is <= 1 rather than == 1, so a count of 0 from a missing entry also
            // removes the entry and disables the action.
            if (count <= 1)
            {
                _enableCounts.Remove(_enabledAction);
                _enabledAction.Disable();
            }
            else
            {
                _enableCounts[_enabledAction] = count - 1;
            }
            _enabledAction = null;
        }

        //-------------------------------------------------------------------------------------
        private void OnEnable()
        {
            // Resolved again rather than read from _enabledAction, so the subscription follows the
            // current resolution.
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
            // The null-conditional skips the call when the event field is null.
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

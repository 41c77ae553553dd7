/*
 * Extends the text input field so that a cancel arriving in the same frame the cancel input action
 * was released is consumed rather than handled by the field. Any other cancel goes through the
 * normal handling.
 */
using Drasario.Core.Inputs;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace Drasario.GCU3.MyDorvolia
{
    [RequireComponent(typeof(InputFieldWithCancelPreventerData))]
    internal sealed class InputFieldWithCancelPreventer : TMP_InputField
    {
        private InputFieldWithCancelPreventerData _data;

        protected override void Awake()
        {
            base.Awake();

            _data = GetComponent<InputFieldWithCancelPreventerData>();
        }

        public override void OnCancel(BaseEventData eventData)
        {
            var action = FindInputAction();

            if (action.WasReleasedThisFrame())
            {
                eventData.Use();
            }
            else
            {
                base.OnCancel(eventData);
            }
        }

        private InputAction FindInputAction()
        {
            // The action comes from the input manager when one exists and knows this reference.
            // Otherwise the reference's own action is used.
            if (InputManager.HasInstance && InputManager.Instance.TryGetAction(_data.CancelActionReference, out var action))
            {
                return action;
            }

            return _data.CancelActionReference.action;
        }
    }
}

using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;

namespace Drasario.Core.Inputs
{
    /// <summary>
    /// The project's pointer and navigation input module: the input system's UI module, plus the
    /// per-button mouse state (position and what lies under the pointer) that the custom module
    /// reads to select the hovered selectable.
    /// </summary>
    public abstract class DrasarioPointerInputModule : InputSystemUIInputModule
    {
        private readonly Dictionary<int, MouseState> _mouseStates = new Dictionary<int, MouseState>();

        /// <summary>
        /// The state of mouse pointer <paramref name="id"/> this frame: its position and the first
        /// raycast hit under it, the same for each button.
        /// </summary>
        protected MouseState GetMousePointerEventData(int id)
        {
            if (!_mouseStates.TryGetValue(id, out MouseState state))
            {
                state = new MouseState(new PointerEventData(eventSystem) { pointerId = id });
                _mouseStates.Add(id, state);
            }

            PointerEventData data = state.PointerData;
            Vector2 position = Input.mousePosition;
            data.delta = position - data.position;
            data.position = position;
            eventSystem.RaycastAll(data, m_RaycastResultCache);
            data.pointerCurrentRaycast = FindFirstRaycast(m_RaycastResultCache);
            m_RaycastResultCache.Clear();
            return state;
        }

        protected class MouseState
        {
            private readonly PointerEventData _pointerData;
            private readonly Dictionary<PointerEventData.InputButton, ButtonState> _buttons = new Dictionary<PointerEventData.InputButton, ButtonState>();

            public MouseState(PointerEventData pointerData)
            {
                _pointerData = pointerData;
            }

            public PointerEventData PointerData => _pointerData;

            public ButtonState GetButtonState(PointerEventData.InputButton button)
            {
                if (!_buttons.TryGetValue(button, out ButtonState state))
                {
                    state = new ButtonState(button, new MouseButtonEventData(_pointerData));
                    _buttons.Add(button, state);
                }
                return state;
            }
        }

        protected class ButtonState
        {
            public ButtonState(PointerEventData.InputButton button, MouseButtonEventData eventData)
            {
                Button = button;
                EventData = eventData;
            }

            public PointerEventData.InputButton Button { get; }
            public MouseButtonEventData EventData { get; }
        }

        protected class MouseButtonEventData
        {
            public MouseButtonEventData(PointerEventData buttonData)
            {
                ButtonData = buttonData;
            }

            public PointerEventData ButtonData { get; }
        }
    }
}

/*
 * Input System interaction that performs a hold only when the button stays pressed for the hold
 * duration and the mouse pointer stays within a pixel tolerance of the point where the press
 * began. A press past the press point records the time and the pointer position, starts the action
 * and arms a timeout. When the timeout fires, the distance check either performs the action, which
 * stays performed, or cancels it. Releasing the button while the action is started or performed
 * cancels it.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace Drasario.GCU3.Input
{
    // Adaptation from https://github.com/Unity-Technologies/InputSystem/blob/develop/Packages/com.unity.inputsystem/InputSystem/Interactions/TapInteraction.cs
    public class StableClickHoldInteraction : IInputInteraction
    {
        // --- Public members
        [Tooltip("Max allowed pointer movement in screen pixels.")]
        public float _maxMoveDistance = 10f;
        public float _duration = InputSystem.settings.defaultHoldTime;
        public float _pressPoint = InputSystem.settings.defaultButtonPressPoint;
        // --- Private and protected members
        private double m_TimePressed;
        private Vector2 _pressPosition;
        public void Process(ref InputInteractionContext context)
        {
            if (context.timerHasExpired)
            {
                // Without an attached mouse the stored press position is used, so the distance is
                // zero and the check passes.
                Vector2 currentPosition = Mouse.current != null && Mouse.current.added ? Mouse.current.position.ReadValue() : _pressPosition;
                if (Vector2.Distance(_pressPosition, currentPosition) <= _maxMoveDistance)
                {
                    context.PerformedAndStayPerformed();
                }
                else
                {
                    context.Canceled();
                }
                return;
            }
            switch (context.phase)
            {
                case InputActionPhase.Waiting:
                    if (context.ControlIsActuated(_pressPoint))
                    {
                        m_TimePressed = context.time;
                        // Falls back to zero when no mouse is attached, and the later reads fall
                        // back to this stored value, so a missing mouse counts as no movement.
                        _pressPosition = Mouse.current != null && Mouse.current.added ? Mouse.current.position.ReadValue() : Vector2.zero;
                        context.Started();
                        context.SetTimeout(_duration);
                    }
                    break;
                case InputActionPhase.Started:
                    Vector2 movingPosition = Mouse.current != null && Mouse.current.added ? Mouse.current.position.ReadValue() : _pressPosition;
                    float moveDistance = Vector2.Distance(_pressPosition, movingPosition);
                    // Also lets an input event that arrives after the duration has elapsed perform
                    // the hold, without waiting for the timer.
                    if (context.time - m_TimePressed >= _duration && moveDistance <= _maxMoveDistance)
                    {
                        context.PerformedAndStayPerformed();
                    }
                    // Uses the default press point, so releasing before the duration ends cancels
                    // the action.
                    if (!context.ControlIsActuated())
                    {
                        context.Canceled();
                    }
                    break;
                case InputActionPhase.Performed:
                    if (!context.ControlIsActuated(_pressPoint))
                    {
                        context.Canceled();
                    }
                    break;
            }
        }
        public void Reset()
        {
            // Clears only the stored press state; the configured thresholds are kept.
            _pressPosition = Vector3.zero;
            m_TimePressed = default;
        }
    }
}

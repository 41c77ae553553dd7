/*
 * Input System interaction that performs a tap only when press and release both happen within
 * _tapTime and the mouse pointer moves no more than a pixel tolerance in between. A press arms a
 * timeout slightly longer than the tap time, and if that timeout fires first the tap is canceled.
 * canceledFromTimerExpired then blocks a new start until the control drops below the release
 * point, so a button that stays held cannot trigger again.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Layouts;

namespace Drasario.GCU3.Input
{
    // Adaptation from https://github.com/Unity-Technologies/InputSystem/blob/develop/Packages/com.unity.inputsystem/InputSystem/Interactions/TapInteraction.cs
    public sealed class StableClickTapInteraction : IInputInteraction
    {
        // --- Public members
        [Tooltip("Max allowed pointer movement in screen pixels.")]
        public float _maxMoveDistance = 10f;
        public float _tapTime = InputSystem.settings.defaultTapTime;
        public float _pressPoint = InputSystem.settings.defaultButtonPressPoint;
        // --- Private and protected members
        private double _tapStartTime;
        private bool canceledFromTimerExpired;
        private Vector2 _pressPosition;
        /// <summary>
        /// Example: a press point of 0.5 with a release threshold of 0.75 gives a release point of
        /// 0.375.
        /// </summary>
        private float ReleasePointOrDefault => _pressPoint * InputSystem.settings.buttonReleaseThreshold;
        public void Process(ref InputInteractionContext context)
        {
            if (context.timerHasExpired)
            {
                context.Canceled();
                canceledFromTimerExpired = true;
                return;
            }
            else if (context.isWaiting && context.ControlIsActuated(_pressPoint) && !canceledFromTimerExpired)
            {
                _tapStartTime = context.time;
                context.Started();
                // The small extra margin lets a release at exactly _tapTime be judged by the
                // release branch before the timer cancels the tap.
                context.SetTimeout(_tapTime + 1e-05f);
                _pressPosition = Mouse.current != null && Mouse.current.added ? Mouse.current.position.ReadValue() : Vector2.zero;
                return;
            }
            else if (context.isStarted && !context.ControlIsActuated(ReleasePointOrDefault))
            {
                Vector2 mousePosition = Mouse.current != null && Mouse.current.added ? Mouse.current.position.ReadValue() : _pressPosition;
                float distance = Vector2.Distance(_pressPosition, mousePosition);
                // The distance uses the press position as the fallback, so without a mouse only
                // the timing decides.
                if (context.time - _tapStartTime <= _tapTime && distance <= _maxMoveDistance)
                {
                    context.Performed();
                }
                else
                {
                    context.Canceled();
                }
            }

            // Runs after the start and release branches, and lifts the timeout lock once the
            // button is released.
            if (!context.ControlIsActuated(ReleasePointOrDefault))
            {
                canceledFromTimerExpired = false;
            }
        }

        public void Reset()
        {
            _pressPosition = Vector3.zero;
            _tapStartTime = default;
        }
    }
}

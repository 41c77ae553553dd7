/*
 * Input System processor that turns an absolute pointer position into the offset from the point
 * where a chosen mouse button was first held. The offset is normalised by screen size and scaled
 * per axis. The processor is registered before the first scene loads, under the name that bindings
 * reference. It keeps drag state between reads, and it returns zero when the button is up or when
 * the control does not belong to a mouse.
 */
using Drasario.Common;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace Drasario.GCU3.Input
{
    public sealed class MouseDragDeltaProcessor : InputProcessor<Vector2>
    {
        // --- Public configs
        public enum DragButton
        {
            Left,
            Right,
            Middle
        }
        [Tooltip("The mouse button that'll be used to detect the drag's Start/Stop")]
        public DragButton _dragButton = DragButton.Right;
        [Tooltip("Horizontal drag multiplier. Negative inverts the axis.")]
        public float _sensitivityX = 1f;
        [Tooltip("Vertical drag multiplier. Negative inverts the axis.")]
        public float _sensitivityY = 1f;
        // --- Private and protected
        private Vector2 _originPosition = Vector2.zero;
        private bool _isDragging = false;
        public override CachingPolicy cachingPolicy
        { 
            get
            {
                // The result must be re-evaluated on every read because it depends on the button
                // state and the stored origin, not only on the input value.
                return CachingPolicy.EvaluateOnEveryRead;
            } 
        }
        
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Initialize()
        {
            InputSystem.RegisterProcessor<MouseDragDeltaProcessor>("Drasario/MouseDragDelta");
        }
        public override Vector2 Process(Vector2 value, InputControl control)
        {
            if (control?.device is not Mouse mouse)
                return Vector2.zero;

            ButtonControl dragButtonControl = _dragButton switch
            {
                DragButton.Left  => mouse.leftButton,
                DragButton.Right => mouse.rightButton,
                DragButton.Middle => mouse.middleButton,
                _ => throw new System.ArgumentOutOfRangeException(nameof(_dragButton))
            };
            if (!dragButtonControl.isPressed)
            {
                // Releasing the button clears the drag, so the next press records a fresh origin.
                _isDragging = false;
                return Vector2.zero;
            }

            if (!_isDragging)
            {
                _isDragging = true;
                // The first pressed read records the origin, so that read always yields zero.
                _originPosition = value;
            }
            
            Vector2 rawDeltaPosition = value - _originPosition;

            // Example: on a 1920-wide screen, moving 192 px right of the origin with sensitivity 1
            // gives x = 0.1, and sensitivity -1 gives -0.1.
            rawDeltaPosition.x = (rawDeltaPosition.x / Screen.width) * _sensitivityX;
            rawDeltaPosition.y = (rawDeltaPosition.y / Screen.height) * _sensitivityY;

            return rawDeltaPosition;
        }
    }
}

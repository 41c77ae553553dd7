/*
 * Touch camera input: pointer down and up, pinch start and pinch deltas, with a drag sensitivity
 * vector.
 */
using UnityEngine;

namespace Drasario.Racing.Camera
{
    public interface ICamTouchControl 
    {
        Vector2 DragSensitivity { get; }

        void HandlePointerDown();
        void HandlePointerUp();
        void HandleStartPinch();
        void HandlePinch(float delta);
    }
}

/*
 * A plain value snapshot of mouse position and scroll delta, plus three boolean flags.
 */
namespace Drasario.GCU3.Input
{
    using UnityEngine;

    public struct MouseInputData
    {
        public Vector2 MousePosition;
        public Vector2 ScrollDelta;

        public bool HideMouse;
        public bool LeftButtonDown;
        public bool IsUsingMouse;
    }
}

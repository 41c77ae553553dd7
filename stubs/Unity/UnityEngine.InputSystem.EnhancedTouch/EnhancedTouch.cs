// Stand-in for Unity's Input System package (UnityEngine.InputSystem.EnhancedTouch, TouchPhase): not the package; no touchscreen is connected, so there are never active touches.
using System;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem.EnhancedTouch
{
    public static class EnhancedTouchSupport
    {
        public static bool enabled { get; private set; }

        public static void Enable() => enabled = true;
    }

    public struct Touch
    {
        public TouchPhase phase => TouchPhase.None;

        public static ReadOnlyArray<Touch> activeTouches => new ReadOnlyArray<Touch>(Array.Empty<Touch>());
    }
}

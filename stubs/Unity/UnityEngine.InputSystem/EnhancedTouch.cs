// Stand-in for Unity's Input System package (UnityEngine.InputSystem.EnhancedTouch, TouchPhase): not the package; no touchscreen is connected, so there are never active touches.
using System;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public enum TouchPhase
    {
        None,
        Began,
        Moved,
        Ended,
        Canceled,
        Stationary,
    }
}

namespace UnityEngine.InputSystem.EnhancedTouch
{
    public static class EnhancedTouchSupport
    {
        private static int s_Enabled;

        public static bool enabled => s_Enabled > 0;

        public static void Enable() => ++s_Enabled;

        public static void Disable()
        {
            if (s_Enabled > 0)
                --s_Enabled;
        }
    }

    public class Finger
    {
        internal Finger(Touchscreen screen, int index)
        {
            this.screen = screen;
            this.index = index;
        }

        public Touchscreen screen { get; }
        public int index { get; }
        public bool isActive => false;
        public Vector2 screenPosition => Vector2.zero;
        public Touch currentTouch => default;
        public Touch lastTouch => default;
    }

    public struct Touch : IEquatable<Touch>
    {
        public bool valid => false;
        public Finger finger => null;
        public TouchPhase phase => TouchPhase.None;
        public bool began => phase == TouchPhase.Began;
        public bool inProgress => phase == TouchPhase.Began || phase == TouchPhase.Moved || phase == TouchPhase.Stationary;
        public bool ended => phase == TouchPhase.Ended || phase == TouchPhase.Canceled;
        public int touchId => 0;
        public float pressure => 0;
        public Vector2 radius => Vector2.zero;
        public double startTime => 0;
        public double time => 0;
        public Touchscreen screen => null;
        public Vector2 screenPosition => Vector2.zero;
        public Vector2 startScreenPosition => Vector2.zero;
        public Vector2 delta => Vector2.zero;
        public int tapCount => 0;
        public bool isTap => false;
        public bool isInProgress => inProgress;

        public static ReadOnlyArray<Touch> activeTouches => new ReadOnlyArray<Touch>(Array.Empty<Touch>());
        public static ReadOnlyArray<Finger> fingers => new ReadOnlyArray<Finger>(Array.Empty<Finger>());
        public static ReadOnlyArray<Finger> activeFingers => new ReadOnlyArray<Finger>(Array.Empty<Finger>());
        public static ReadOnlyArray<Touchscreen> screens => new ReadOnlyArray<Touchscreen>(Array.Empty<Touchscreen>());

        public bool Equals(Touch other) => true;
        public override bool Equals(object obj) => obj is Touch;
        public override int GetHashCode() => 0;
    }
}

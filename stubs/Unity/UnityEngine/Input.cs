// Stand-in for the Unity engine's legacy input (UnityEngine.Input, KeyCode, TouchPhase): not the engine; the legacy API reads no keyboard, touchscreen or sensor, so keys and buttons are never held and axes read zero; the mouse position is the Input System's mouse, the one pointer there is (zero while none is connected).
namespace UnityEngine
{
    public static class Input
    {
        private static readonly LegacyGyroscope s_Gyro = new LegacyGyroscope();

        public static Vector3 mousePosition => InputSystem.Mouse.current != null ? (Vector3)InputSystem.Mouse.current.position.ReadValue() : Vector3.zero;
        public static bool anyKey => false;
        public static bool touchSupported => false;
        public static bool touchPressureSupported => false;
        public static int touchCount => 0;
        public static Vector3 acceleration => Vector3.zero;
        public static LegacyGyroscope gyro => s_Gyro;

        public static bool GetKey(KeyCode key) => false;
        public static bool GetKey(string name) => false;
        public static bool GetKeyDown(KeyCode key) => false;
        public static bool GetKeyDown(string name) => false;
        public static bool GetKeyUp(KeyCode key) => false;
        public static bool GetKeyUp(string name) => false;
        public static bool GetMouseButton(int button) => false;
        public static bool GetMouseButtonDown(int button) => false;
        public static bool GetMouseButtonUp(int button) => false;
        public static float GetAxis(string axisName) => 0f;
        public static bool GetButton(string buttonName) => false;

        /// <summary>The gyroscope behind Input.gyro (the engine calls it Gyroscope; renamed here so it does not clash with the Input System's Gyroscope in files that use both namespaces).</summary>
        public sealed class LegacyGyroscope
        {
            public bool enabled { get; set; }
            public Vector3 gravity => Vector3.zero;
        }
    }

    public enum TouchPhase
    {
        Began = 0,
        Moved = 1,
        Stationary = 2,
        Ended = 3,
        Canceled = 4,
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Clear = 12,
        Return = 13,
        Pause = 19,
        Escape = 27,
        Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266,
        KeypadDivide = 267,
        KeypadMultiply = 268,
        KeypadMinus = 269,
        KeypadPlus = 270,
        KeypadEnter = 271,
        KeypadEquals = 272,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        Insert = 277,
        Home = 278,
        End = 279,
        PageUp = 280,
        PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300,
        CapsLock = 301,
        ScrollLock = 302,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }
}

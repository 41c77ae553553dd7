// Stand-in for the Unity engine (UnityEngine.Gizmos, GUI, GUILayout, GUILayoutUtility, GUIStyle, GUIStyleState, GUIContent, Event, EventType,
// EventModifiers): not the engine; nothing is drawn and no GUI events arrive (Event.current is an empty event).
using System;

namespace UnityEngine
{
    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        /// <summary>
        /// Every Gizmos draw call here has an empty body, while Unity draws the shape in the Scene
        /// view when gizmos are shown; color and matrix only hold what is set on them.
        /// </summary>
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawRay(Ray r) { }
        public static void DrawRay(Vector3 from, Vector3 direction) { }
        public static void DrawSphere(Vector3 center, float radius) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
        public static void DrawCube(Vector3 center, Vector3 size) { }
    }

    public class GUIContent
    {
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
        public string text { get; set; } = "";
        public string tooltip { get; set; } = "";
        public static GUIContent none => new GUIContent("");
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        /// <summary>
        /// Copies only fontSize, richText and wordWrap, unlike Unity, which copies every property
        /// of the other style, name included.
        /// </summary>
        public GUIStyle(GUIStyle other) { if (other != null) { fontSize = other.fontSize; richText = other.richText; wordWrap = other.wordWrap; } }
        public string name { get; set; } = "";
        public int fontSize { get; set; }
        public bool richText { get; set; }
        public bool wordWrap { get; set; }
        public static GUIStyle none => new GUIStyle();
    }

    public sealed class GUILayoutOption { internal GUILayoutOption() { } }

    public sealed class GUIStyleState
    {
    }

    public class GUILayoutUtility
    {
    }

    public class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static void Label(Rect position, string text) { }
        public static void Label(Rect position, string text, GUIStyle style) { }
        public static void Label(Rect position, GUIContent content) { }
        public static void Box(Rect position, string text) { }
        public static void Box(Rect position, GUIContent content) { }
        /// <summary>
        /// Always false, and Toggle below returns value unchanged, where Unity reports a click and
        /// returns the toggled state.
        /// </summary>
        public static bool Button(Rect position, string text) => false;
        public static bool Toggle(Rect position, bool value, string text) => value;
    }

    public class GUILayout
    {
        public static void Label(string text, params GUILayoutOption[] options) { }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { }
        public static void Label(GUIContent content, params GUILayoutOption[] options) { }
        public static bool Button(string text, params GUILayoutOption[] options) => false;
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => value;
        public static void Space(float pixels) { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
    }

    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7,
        Layout = 8, DragUpdated = 9, DragPerform = 10, DragExited = 15, Ignore = 11, Used = 12, ValidateCommand = 13,
        ExecuteCommand = 14, ContextClick = 16, MouseEnterWindow = 20, MouseLeaveWindow = 21, TouchDown = 30,
        TouchUp = 31, TouchMove = 32, TouchEnter = 33, TouchLeave = 34, TouchStationary = 35,
    }

    [Flags]
    public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8, Numeric = 16, CapsLock = 32, FunctionKey = 64 }

    public sealed class Event
    {
        public Event() { }
        public Event(Event other) { if (other != null) { type = other.type; modifiers = other.modifiers; mousePosition = other.mousePosition; } }
        /// <summary>
        /// Never null here, while Unity gives null outside GUI callbacks.
        /// </summary>
        public static Event current { get; set; } = new Event { type = EventType.Ignore };
        public EventType type { get; set; } = EventType.Ignore;
        public EventType rawType => type;
        public EventModifiers modifiers { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public int clickCount { get; set; }
        public char character { get; set; }
        public string commandName { get; set; } = "";
        public bool shift => (modifiers & EventModifiers.Shift) != 0;
        public bool control => (modifiers & EventModifiers.Control) != 0;
        public bool alt => (modifiers & EventModifiers.Alt) != 0;
        public bool command => (modifiers & EventModifiers.Command) != 0;
        public void Use() { type = EventType.Used; }
    }
}

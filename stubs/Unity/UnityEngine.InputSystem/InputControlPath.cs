// Stand-in for Unity's Input System package (UnityEngine.InputSystem.InputControlPath): not the package; matches control paths such as "<Gamepad>/buttonSouth" or "/Mouse/leftButton" against the added devices' controls.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine.InputSystem
{
    public static class InputControlPath
    {
        private const string Wildcard = "*";
        private const char Separator = '/';

        [Flags]
        internal enum HumanReadableStringOptions
        {
            None = 0,
            OmitDevice = 1 << 1,
            UseShortNames = 1 << 2,
        }

        private struct Component
        {
            public string layout;
            public string usage;
            public string name;
        }

        private static List<Component> Parse(string path)
        {
            var result = new List<Component>();
            if (string.IsNullOrEmpty(path))
                return result;
            foreach (var part in path.Split(Separator))
            {
                if (part.Length == 0)
                    continue;
                var c = new Component();
                var rest = part;
                if (rest.StartsWith("<"))
                {
                    var end = rest.IndexOf('>');
                    if (end < 0) end = rest.Length - 1;
                    c.layout = rest.Substring(1, end - 1);
                    rest = rest.Substring(end + 1);
                }
                if (rest.StartsWith("{"))
                {
                    var end = rest.IndexOf('}');
                    if (end < 0) end = rest.Length - 1;
                    c.usage = rest.Substring(1, end - 1);
                    rest = rest.Substring(end + 1);
                }
                var paren = rest.IndexOf('(');
                if (paren >= 0)
                    rest = rest.Substring(0, paren);
                c.name = rest.Length > 0 ? rest : null;
                result.Add(c);
            }
            return result;
        }

        private static bool ComponentMatches(Component component, InputControl control)
        {
            if (component.layout != null && component.layout != Wildcard &&
                !InputSystem.IsFirstLayoutBasedOnSecond(control.layout, component.layout))
                return false;
            // Unity matches a usage component such as "{Submit}" against the usages a control
            // carries. Here any path with a usage component never matches, so TryFindControls,
            // Matches and MatchesPrefix all fail on it.
            if (component.usage != null)
                return false; // no control carries usages here
            if (component.name != null && component.name != Wildcard)
            {
                if (string.Equals(component.name, control.name, StringComparison.OrdinalIgnoreCase))
                    return true;
                if (control is InputDevice && component.layout == null &&
                    string.Equals(component.name, control.layout, StringComparison.OrdinalIgnoreCase))
                    return true;
                return false;
            }
            return true;
        }

        private static List<InputControl> Chain(InputControl control)
        {
            var chain = new List<InputControl>();
            for (var c = control; c != null; c = c.parent)
                chain.Insert(0, c);
            return chain;
        }

        /// <summary>True when the path names exactly this control.</summary>
        public static bool Matches(string expected, InputControl control)
        {
            if (string.IsNullOrEmpty(expected) || control == null)
                return false;
            var components = Parse(expected);
            var chain = Chain(control);
            if (components.Count != chain.Count)
                return false;
            for (var i = 0; i < chain.Count; ++i)
                if (!ComponentMatches(components[i], chain[i]))
                    return false;
            return true;
        }

        /// <summary>True when the path names this control or one of its parents.</summary>
        public static bool MatchesPrefix(string expected, InputControl control)
        {
            for (var c = control; c != null; c = c.parent)
                if (Matches(expected, c))
                    return true;
            return false;
        }

        internal static InputControl TryFindControl(InputControl control, string path)
        {
            var found = TryFindControls(control, path);
            return found.Count > 0 ? found[0] : null;
        }

        /// <summary>All controls under (and including) the given device or control that the path names.</summary>
        internal static List<InputControl> TryFindControls(InputControl root, string path)
        {
            var result = new List<InputControl>();
            if (root == null || string.IsNullOrEmpty(path))
                return result;
            var components = Parse(path);
            if (components.Count == 0)
                return result;
            if (!ComponentMatches(components[0], root))
                return result;
            Descend(root, components, 1, result);
            return result;
        }

        private static void Descend(InputControl control, List<Component> components, int index, List<InputControl> result)
        {
            if (index == components.Count)
            {
                result.Add(control);
                return;
            }
            foreach (var child in control.m_Children)
                if (ComponentMatches(components[index], child))
                    Descend(child, components, index + 1, result);
        }

        internal static string TryGetDeviceLayout(string path)
        {
            var components = Parse(path);
            if (components.Count == 0)
                return null;
            if (components[0].layout != null)
                return components[0].layout;
            return components[0].name != null && InputSystem.TryGetLayoutType(components[0].name) != null ? components[0].name : null;
        }

        internal static string ControlPartOf(string path)
        {
            if (string.IsNullOrEmpty(path))
                return null;
            var trimmed = path.TrimStart(Separator);
            var slash = trimmed.IndexOf(Separator);
            return slash < 0 ? null : trimmed.Substring(slash + 1);
        }

        /// <summary>
        /// The device name is placed first and followed by a space, so
        /// "&lt;Gamepad&gt;/buttonSouth" gives "Gamepad Button South", and with OmitDevice it gives
        /// "Button South". Unity instead adds the device in brackets after the control, as in
        /// "Button South [Gamepad]", and uses display names rather than the path's words.
        /// </summary>
        internal static string ToHumanReadableString(string path, HumanReadableStringOptions options = HumanReadableStringOptions.None,
            InputControl control = null)
        {
            if (string.IsNullOrEmpty(path))
                return string.Empty;
            var components = Parse(path);
            var builder = new StringBuilder();
            for (var i = 0; i < components.Count; ++i)
            {
                if (i == 0 && (options & HumanReadableStringOptions.OmitDevice) != 0 && components.Count > 1)
                    continue;
                var c = components[i];
                var text = c.name ?? c.usage ?? c.layout ?? string.Empty;
                if (builder.Length > 0)
                    builder.Append(i == 1 && (options & HumanReadableStringOptions.OmitDevice) == 0 ? " " : "/");
                builder.Append(Words(text));
            }
            return builder.ToString();
        }

        private static string Words(string camel)
        {
            if (string.IsNullOrEmpty(camel))
                return camel;
            var builder = new StringBuilder();
            for (var i = 0; i < camel.Length; ++i)
            {
                var ch = camel[i];
                if (i == 0)
                    builder.Append(char.ToUpperInvariant(ch));
                else if (char.IsUpper(ch) && !char.IsUpper(camel[i - 1]))
                    builder.Append(' ').Append(ch);
                else
                    builder.Append(ch);
            }
            return builder.ToString();
        }
    }
}

// Stand-in for Unity's Input System package (UnityEngine.InputSystem.InputBinding): not the package; a binding's paths, groups and overrides.
using System;

namespace UnityEngine.InputSystem
{
    [Serializable]
    public struct InputBinding : IEquatable<InputBinding>
    {
        internal const char Separator = ';';

        internal string m_Name;
        internal string m_Id;
        internal string m_Path;
        internal string m_Interactions;
        internal string m_Processors;
        internal string m_Groups;
        internal string m_Action;
        internal bool m_IsComposite;
        internal bool m_IsPartOfComposite;
        internal string m_OverridePath;
        internal string m_OverrideInteractions;
        internal string m_OverrideProcessors;

        internal InputBinding(string path, string action = null, string groups = null, string processors = null,
            string interactions = null, string name = null)
        {
            m_Path = path;
            m_Action = action;
            m_Groups = groups;
            m_Processors = processors;
            m_Interactions = interactions;
            m_Name = name;
            m_Id = null;
            m_IsComposite = false;
            m_IsPartOfComposite = false;
            m_OverridePath = null;
            m_OverrideInteractions = null;
            m_OverrideProcessors = null;
        }

        public string name => m_Name;
        public Guid id
        {
            get
            {
                if (string.IsNullOrEmpty(m_Id))
                    return default;
                return Guid.TryParse(m_Id, out var guid) ? guid : default;
            }
        }
        public string path => m_Path;
        public string effectivePath => m_OverridePath ?? m_Path;
        internal string effectiveInteractions => m_OverrideInteractions ?? m_Interactions;
        internal string effectiveProcessors => m_OverrideProcessors ?? m_Processors;

        /// <summary>True when every field set in this binding (used as a mask) matches the other binding.</summary>
        internal bool Matches(InputBinding binding)
        {
            if (m_Name != null && !string.Equals(m_Name, binding.m_Name, StringComparison.OrdinalIgnoreCase))
                return false;
            if (m_Path != null && !string.Equals(m_Path, binding.m_Path, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(m_Path, binding.effectivePath, StringComparison.OrdinalIgnoreCase))
                return false;
            if (m_Action != null && !string.Equals(m_Action, binding.m_Action, StringComparison.OrdinalIgnoreCase))
                return false;
            if (!string.IsNullOrEmpty(m_Id) && id != binding.id)
                return false;
            if (m_Groups != null)
            {
                var groupsOfBinding = (binding.m_Groups ?? string.Empty).Split(Separator);
                var found = false;
                foreach (var g in m_Groups.Split(Separator))
                    foreach (var bg in groupsOfBinding)
                        if (string.Equals(g, bg, StringComparison.OrdinalIgnoreCase))
                            found = true;
                if (!found)
                    return false;
            }
            return true;
        }

        [Flags]
        public enum DisplayStringOptions
        {
            DontUseShortDisplayNames = 1 << 0,
            DontOmitDevice = 1 << 1,
            DontIncludeInteractions = 1 << 2,
            IgnoreBindingOverrides = 1 << 3,
        }

        public string ToDisplayString(DisplayStringOptions options = default, InputControl control = null)
            => ToDisplayString(out _, out _, options, control);

        public string ToDisplayString(out string deviceLayoutName, out string controlPath, DisplayStringOptions options = default,
            InputControl control = null)
        {
            var path = (options & DisplayStringOptions.IgnoreBindingOverrides) != 0 ? m_Path : effectivePath;
            deviceLayoutName = InputControlPath.TryGetDeviceLayout(path);
            controlPath = InputControlPath.ControlPartOf(path);
            if (m_IsComposite)
                return m_Name ?? string.Empty;
            // Only DontOmitDevice and IgnoreBindingOverrides take effect here. Unity uses
            // controls' short display names by default and can put interaction names in front;
            // this stub ignores DontUseShortDisplayNames and DontIncludeInteractions and always
            // spells the path out in words.
            return InputControlPath.ToHumanReadableString(path,
                (options & DisplayStringOptions.DontOmitDevice) != 0
                    ? InputControlPath.HumanReadableStringOptions.None
                    : InputControlPath.HumanReadableStringOptions.OmitDevice, control);
        }

        public bool Equals(InputBinding other) =>
            string.Equals(effectivePath, other.effectivePath, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(effectiveInteractions, other.effectiveInteractions, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(effectiveProcessors, other.effectiveProcessors, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(m_Groups, other.m_Groups, StringComparison.OrdinalIgnoreCase);

        public override bool Equals(object obj) => obj is InputBinding other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(effectivePath?.ToLowerInvariant(), effectiveInteractions, effectiveProcessors, m_Groups);

        public static bool operator ==(InputBinding left, InputBinding right) => left.Equals(right);
        public static bool operator !=(InputBinding left, InputBinding right) => !left.Equals(right);

        public override string ToString() => $"{m_Action}:{effectivePath}";
    }
}

// Stand-in for Unity's Input System package (UnityEngine.InputSystem.Layouts): not the package; device descriptions, matchers and the layout attributes.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine.InputSystem.Layouts
{
    /// <summary>
    /// Device descriptions compare field by field. WithInterface and WithProduct build a matcher
    /// whose pattern array is copied on each call, so a matcher never changes once it is made.
    /// MatchPercentage gives 0 when any pattern fails or its field is null; otherwise it divides
    /// the number of patterns by the number of non-empty fields, capped at 1, so two patterns
    /// against a description with interface, manufacturer and product give 2/3.
    /// </summary>
    [Serializable]
    public struct InputDeviceDescription : IEquatable<InputDeviceDescription>
    {
        public string interfaceName { get; set; }
        public string deviceClass { get; set; }
        public string manufacturer { get; set; }
        public string product { get; set; }
        public string serial { get; set; }
        public string version { get; set; }
        public string capabilities { get; set; }

        public bool empty =>
            string.IsNullOrEmpty(interfaceName) && string.IsNullOrEmpty(deviceClass) &&
            string.IsNullOrEmpty(manufacturer) && string.IsNullOrEmpty(product) &&
            string.IsNullOrEmpty(serial) && string.IsNullOrEmpty(version) && string.IsNullOrEmpty(capabilities);

        public bool Equals(InputDeviceDescription other) =>
            interfaceName == other.interfaceName && deviceClass == other.deviceClass &&
            manufacturer == other.manufacturer && product == other.product &&
            serial == other.serial && version == other.version && capabilities == other.capabilities;

        public override bool Equals(object obj) => obj is InputDeviceDescription other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(interfaceName, deviceClass, manufacturer, product, serial, version, capabilities);

        public static bool operator ==(InputDeviceDescription left, InputDeviceDescription right) => left.Equals(right);
        public static bool operator !=(InputDeviceDescription left, InputDeviceDescription right) => !left.Equals(right);

        public override string ToString() => $"{interfaceName}:{manufacturer} {product} ({serial})";
    }

    /// <summary>Matches device descriptions field by field; a pattern is a regular expression or a plain case-insensitive string.</summary>
    public struct InputDeviceMatcher : IEquatable<InputDeviceMatcher>
    {
        private KeyValuePair<string, string>[] m_Patterns;

        public bool empty => m_Patterns == null || m_Patterns.Length == 0;

        /// <summary>
        /// supportRegex is ignored: every pattern is compared as a case-insensitive string and then
        /// tried as a regular expression, while the Input System treats a pattern as a plain string
        /// when supportRegex is false.
        /// </summary>
        public InputDeviceMatcher WithInterface(string pattern, bool supportRegex = true) => With("interface", pattern);
        public InputDeviceMatcher WithProduct(string pattern, bool supportRegex = true) => With("product", pattern);

        private InputDeviceMatcher With(string key, string pattern)
        {
            var list = m_Patterns == null ? new List<KeyValuePair<string, string>>() : new List<KeyValuePair<string, string>>(m_Patterns);
            list.Add(new KeyValuePair<string, string>(key, pattern));
            return new InputDeviceMatcher { m_Patterns = list.ToArray() };
        }

        /// <summary>0 when any pattern fails; otherwise the share of the description's fields the matcher checked.</summary>
        public float MatchPercentage(InputDeviceDescription deviceDescription)
        {
            if (empty)
                return 0;
            foreach (var p in m_Patterns)
            {
                string value;
                switch (p.Key)
                {
                    case "interface": value = deviceDescription.interfaceName; break;
                    case "deviceClass": value = deviceDescription.deviceClass; break;
                    case "manufacturer": value = deviceDescription.manufacturer; break;
                    case "product": value = deviceDescription.product; break;
                    case "version": value = deviceDescription.version; break;
                    default: value = null; break;
                }
                if (!Matches(value, p.Value))
                    return 0;
            }
            var fields = 0;
            if (!string.IsNullOrEmpty(deviceDescription.interfaceName)) ++fields;
            if (!string.IsNullOrEmpty(deviceDescription.deviceClass)) ++fields;
            if (!string.IsNullOrEmpty(deviceDescription.manufacturer)) ++fields;
            if (!string.IsNullOrEmpty(deviceDescription.product)) ++fields;
            if (!string.IsNullOrEmpty(deviceDescription.version)) ++fields;
            return fields == 0 ? 1f : Mathf.Min(1f, (float)m_Patterns.Length / fields);
        }

        private static bool Matches(string value, string pattern)
        {
            if (value == null)
                return false;
            if (string.Equals(value, pattern, StringComparison.OrdinalIgnoreCase))
                return true;
            try
            {
                return Regex.IsMatch(value, pattern);
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        public bool Equals(InputDeviceMatcher other)
        {
            if (m_Patterns == other.m_Patterns) return true;
            if (m_Patterns == null || other.m_Patterns == null || m_Patterns.Length != other.m_Patterns.Length) return false;
            for (var i = 0; i < m_Patterns.Length; ++i)
                if (m_Patterns[i].Key != other.m_Patterns[i].Key || m_Patterns[i].Value != other.m_Patterns[i].Value)
                    return false;
            return true;
        }

        public override bool Equals(object obj) => obj is InputDeviceMatcher other && Equals(other);
        public override int GetHashCode() => m_Patterns?.Length ?? 0;
        public static bool operator ==(InputDeviceMatcher left, InputDeviceMatcher right) => left.Equals(right);
        public static bool operator !=(InputDeviceMatcher left, InputDeviceMatcher right) => !left.Equals(right);
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Class, AllowMultiple = true)]
    public sealed class InputControlAttribute : Attribute
    {
        public string layout { get; set; }
        public string variants { get; set; }
        public string name { get; set; }
        public string format { get; set; }
        public string usage { get; set; }
        public string[] usages { get; set; }
        public string parameters { get; set; }
        public string processors { get; set; }
        public string alias { get; set; }
        public string[] aliases { get; set; }
        public uint bit { get; set; } = uint.MaxValue;
        public uint offset { get; set; } = uint.MaxValue;
        public int arraySize { get; set; }
        public string displayName { get; set; }
        public bool noisy { get; set; }
        public bool synthetic { get; set; }
        public object minValue { get; set; }
        public object maxValue { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = false)]
    public sealed class InputControlLayoutAttribute : Attribute
    {
        public Type stateType { get; set; }
        public string variants { get; set; }
        public string displayName { get; set; }
        public string description { get; set; }
    }
}

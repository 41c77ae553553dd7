// Stand-in for Unity's Input System package (UnityEngine.InputSystem.InputControl / InputControl<T>): not the package; a control holds its last value, written by InputState.Change or a test.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        internal string m_Name;
        internal string m_Layout;
        internal string m_DisplayName;
        internal string m_ShortDisplayName;
        internal InputDevice m_Device;
        internal InputControl m_Parent;
        internal readonly List<InputControl> m_Children = new List<InputControl>();
        internal string[] m_Usages = Array.Empty<string>();
        internal string[] m_Aliases = Array.Empty<string>();
        internal bool m_Noisy;
        internal bool m_Synthetic;
        internal int m_UpdatedFrame = -1;

        protected InputControl() { }

        public string name => m_Name;
        public string displayName => m_DisplayName ?? m_Name;
        public string shortDisplayName => m_ShortDisplayName;
        public string layout => m_Layout;
        public string variants => null;
        public InputDevice device => m_Device;
        public InputControl parent => m_Parent;
        public ReadOnlyArray<InputControl> children => new ReadOnlyArray<InputControl>(m_Children.ToArray());
        public ReadOnlyArray<string> usages => new ReadOnlyArray<string>(m_Usages);
        public ReadOnlyArray<string> aliases => new ReadOnlyArray<string>(m_Aliases);
        public bool noisy => m_Noisy;
        public bool synthetic => m_Synthetic;

        public string path
        {
            get
            {
                if (m_Parent == null)
                    return "/" + m_Name;
                return m_Parent.path + "/" + m_Name;
            }
        }

        public InputControl this[string path]
        {
            get
            {
                var control = TryGetChildControl(path);
                if (control == null)
                    throw new KeyNotFoundException($"Cannot find control '{path}' as child of '{this}'");
                return control;
            }
        }

        public InputControl TryGetChildControl(string path)
        {
            if (string.IsNullOrEmpty(path))
                return null;
            var parts = path.Split('/');
            InputControl current = this;
            foreach (var part in parts)
            {
                if (part.Length == 0)
                    continue;
                InputControl next = null;
                foreach (var child in current.m_Children)
                {
                    if (string.Equals(child.m_Name, part, StringComparison.OrdinalIgnoreCase))
                    {
                        next = child;
                        break;
                    }
                }
                if (next == null)
                    return null;
                current = next;
            }
            return current;
        }

        public TControl TryGetChildControl<TControl>(string path) where TControl : InputControl
            => TryGetChildControl(path) as TControl;

        public abstract Type valueType { get; }

        public abstract object ReadValueAsObject();

        /// <summary>Magnitude of the current value; -1 when the control has no magnitude.</summary>
        public virtual float EvaluateMagnitude() => -1f;

        public float magnitude => EvaluateMagnitude();

        public bool CheckStateIsAtDefault() => IsAtDefault();

        internal abstract bool IsAtDefault();

        /// <summary>Writes a boxed value of this control's value type (used when a test feeds an action through a control).</summary>
        internal abstract void WriteValueFromObject(object value);

        protected virtual void FinishSetup() { }

        internal void CallFinishSetup()
        {
            foreach (var child in m_Children)
                child.CallFinishSetup();
            FinishSetup();
        }

        internal TControl AddChild<TControl>(string name, string layout, string displayName = null)
            where TControl : InputControl, new()
        {
            var control = new TControl
            {
                m_Name = name,
                m_Layout = layout,
                m_DisplayName = displayName,
                m_Parent = this,
            };
            control.SetDevice(m_Device ?? this as InputDevice);
            m_Children.Add(control);
            return control;
        }

        internal void SetDevice(InputDevice device)
        {
            m_Device = device;
            foreach (var child in m_Children)
                child.SetDevice(device);
        }

        public override string ToString() => $"{layout}:{path}";
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        internal TValue m_Value;
        internal TValue m_PreviousValue;

        public override Type valueType => typeof(TValue);

        public TValue value => ReadValue();

        public TValue ReadValue() => ReadCurrentValue();

        public TValue ReadUnprocessedValue() => ReadCurrentValue();

        public TValue ReadValueFromPreviousFrame() => m_PreviousValue;

        public TValue ReadDefaultValue() => default;

        public override object ReadValueAsObject() => ReadValue();

        internal virtual TValue ReadCurrentValue() => m_Value;

        internal virtual void WriteValue(TValue value)
        {
            m_PreviousValue = ReadCurrentValue();
            m_Value = value;
            m_UpdatedFrame = Time.frameCount;
            if (m_Device != null && !ReferenceEquals(m_Device, this))
                m_Device.m_UpdatedFrame = m_UpdatedFrame;
        }

        internal override bool IsAtDefault() => EqualityComparer<TValue>.Default.Equals(ReadCurrentValue(), default);

        internal override void WriteValueFromObject(object value)
        {
            if (value is TValue typed)
                WriteValue(typed);
            else if (value != null)
                WriteValue((TValue)Convert.ChangeType(value, typeof(TValue)));
            else
                WriteValue(default);
        }
    }

    public static class InputControlExtensions
    {
        public static bool IsPressed(this InputControl control, float buttonPressPoint = 0)
        {
            if (control == null) throw new ArgumentNullException(nameof(control));
            if (control is Controls.ButtonControl button && buttonPressPoint <= 0)
                return button.isPressed;
            return IsActuated(control, buttonPressPoint <= 0 ? InputSystem.settings.defaultButtonPressPoint : buttonPressPoint);
        }

        public static bool IsActuated(this InputControl control, float threshold = 0)
        {
            if (control == null) throw new ArgumentNullException(nameof(control));
            if (control.CheckStateIsAtDefault())
                return false;
            var magnitude = control.EvaluateMagnitude();
            if (magnitude < 0)
                return true;
            if (Mathf.Approximately(threshold, 0))
                return magnitude > 0;
            return magnitude >= threshold;
        }

        public static TControl FindInParentChain<TControl>(this InputControl control) where TControl : InputControl
        {
            for (var c = control; c != null; c = c.parent)
                if (c is TControl t)
                    return t;
            return null;
        }
    }
}

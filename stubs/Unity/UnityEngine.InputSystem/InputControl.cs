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
        internal InputDevice m_Device;
        internal InputControl m_Parent;
        internal readonly List<InputControl> m_Children = new List<InputControl>();
        internal int m_UpdatedFrame = -1;

        protected InputControl() { }

        public string name => m_Name;
        public string displayName => m_DisplayName ?? m_Name;
        public string layout => m_Layout;
        public InputDevice device => m_Device;
        public InputControl parent => m_Parent;

        public string path
        {
            get
            {
                if (m_Parent == null)
                    return "/" + m_Name;
                return m_Parent.path + "/" + m_Name;
            }
        }

        public abstract Type valueType { get; }

        /// <summary>The control at the path below this one ("enter", "dpad/down"; names compared without case), or null.</summary>
        public InputControl TryGetChildControl(string path)
        {
            if (string.IsNullOrEmpty(path)) throw new ArgumentNullException(nameof(path));
            return InputControlPath.TryFindControl(this, "/" + m_Name + "/" + path.TrimStart('/'));
        }

        public abstract object ReadValueAsObject();

        /// <summary>Magnitude of the current value; -1 when the control has no magnitude.</summary>
        public virtual float EvaluateMagnitude() => -1f;

        public float magnitude => EvaluateMagnitude();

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

        public override Type valueType => typeof(TValue);

        public TValue value => ReadValue();

        public TValue ReadValue() => ReadCurrentValue();

        public override object ReadValueAsObject() => ReadValue();

        /// <summary>
        /// The value is the m_Value field itself, set through WriteValue. Unity controls instead
        /// read their value out of the device's state memory.
        /// </summary>
        internal virtual TValue ReadCurrentValue() => m_Value;

        internal virtual void WriteValue(TValue value)
        {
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

        internal static bool IsActuated(this InputControl control, float threshold = 0)
        {
            if (control == null) throw new ArgumentNullException(nameof(control));
            if (control.IsAtDefault())
                return false;
            var magnitude = control.EvaluateMagnitude();
            if (magnitude < 0)
                return true;
            if (Mathf.Approximately(threshold, 0))
                return magnitude > 0;
            return magnitude >= threshold;
        }
    }
}

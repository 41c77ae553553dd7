// Stand-in for Unity's Input System package (UnityEngine.InputSystem.InputAction): not the package; an action holds its bindings, its enabled state and phase, and raises started/performed/canceled when a value is fed to it (FeedValue) or a bound control changes; a button action with the Hold interaction performs once held for the default hold time (checked at each input update).
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public enum InputActionType
    {
        Value,
        Button,
        PassThrough,
    }

    public enum InputActionPhase
    {
        Disabled,
        Waiting,
        Started,
        Performed,
        Canceled,
    }

    public enum InputActionChange
    {
        ActionEnabled,
        ActionDisabled,
        ActionMapEnabled,
        ActionMapDisabled,
        ActionStarted,
        ActionPerformed,
        ActionCanceled,
        BoundControlsAboutToChange,
        BoundControlsChanged,
    }

    [Serializable]
    public sealed class InputAction : IDisposable
    {
        internal string m_Name;
        internal InputActionType m_Type;
        internal Guid m_Id = Guid.NewGuid();
        /// <summary>
        /// Processors are stored but never applied to values, unlike the package, which runs them
        /// on each value before the action sees it.
        /// </summary>
        internal string m_Processors;
        internal string m_Interactions;
        internal readonly List<InputBinding> m_Bindings = new List<InputBinding>();
        internal InputActionMap m_ActionMap;
        internal bool m_Enabled;
        internal InputActionPhase m_Phase = InputActionPhase.Disabled;
        internal object m_Value;
        internal InputControl m_ActiveControl;
        internal double m_LastTime;
        internal int m_ReleasedFrame = -1;
        internal int m_PerformedFrame = -1;
        internal bool m_IsPressed;
        internal double m_HoldStart = -1;

        public InputAction(string name = null, InputActionType type = default, string binding = null,
            string interactions = null, string processors = null)
        {
            m_Name = name;
            m_Type = type;
            m_Interactions = interactions;
            m_Processors = processors;
            if (!string.IsNullOrEmpty(binding))
                m_Bindings.Add(new InputBinding(binding, name) { m_Interactions = interactions, m_Processors = processors });
        }

        public InputAction() : this(null) { }

        public string name => m_Name;
        public InputActionType type => m_Type;
        public Guid id => m_Id;
        public string interactions => m_Interactions;
        public InputActionMap actionMap => m_ActionMap;

        public ReadOnlyArray<InputBinding> bindings => new ReadOnlyArray<InputBinding>(m_Bindings.ToArray());

        /// <summary>The controls of the added devices that the bindings' effective paths name (none while no device is added).</summary>
        public ReadOnlyArray<InputControl> controls
        {
            get
            {
                var result = new List<InputControl>();
                var devices = m_ActionMap?.devices ?? InputSystem.devices;
                foreach (var binding in m_Bindings)
                {
                    if (binding.m_IsComposite)
                        continue;
                    var path = binding.effectivePath;
                    if (string.IsNullOrEmpty(path))
                        continue;
                    foreach (var device in devices)
                        foreach (var control in InputControlPath.TryFindControls(device, path))
                            if (!result.Contains(control))
                                result.Add(control);
                }
                return new ReadOnlyArray<InputControl>(result.ToArray());
            }
        }

        public InputControl activeControl => m_ActiveControl;
        public InputActionPhase phase => m_Phase;
        public bool inProgress => m_Phase == InputActionPhase.Started || m_Phase == InputActionPhase.Performed;
        public bool enabled => m_Enabled;
        public bool triggered => WasPerformedThisFrame();

        public event Action<CallbackContext> started;
        public event Action<CallbackContext> canceled;
        public event Action<CallbackContext> performed;

        public void Enable()
        {
            if (m_Enabled)
                return;
            m_Enabled = true;
            m_Phase = InputActionPhase.Waiting;
            InputSystem.s_EnabledActions.Add(this);
            InputSystem.NotifyActionChange(this, InputActionChange.ActionEnabled);
        }

        public void Disable()
        {
            if (!m_Enabled)
                return;
            if (inProgress)
            {
                m_Value = null;
                ChangePhase(InputActionPhase.Canceled, m_ActiveControl);
            }
            m_Enabled = false;
            m_Phase = InputActionPhase.Disabled;
            m_IsPressed = false;
            m_ActiveControl = null;
            InputSystem.s_EnabledActions.Remove(this);
            InputSystem.NotifyActionChange(this, InputActionChange.ActionDisabled);
        }

        public void Reset()
        {
            var wasEnabled = m_Enabled;
            if (inProgress)
            {
                m_Value = null;
                ChangePhase(InputActionPhase.Canceled, m_ActiveControl);
            }
            m_Value = null;
            m_IsPressed = false;
            m_ActiveControl = null;
            m_Phase = wasEnabled ? InputActionPhase.Waiting : InputActionPhase.Disabled;
        }

        public TValue ReadValue<TValue>() where TValue : struct => ConvertValue<TValue>(m_Value);

        public bool IsPressed() => m_IsPressed;
        public bool WasReleasedThisFrame() => m_ReleasedFrame == Time.frameCount;
        public bool WasPerformedThisFrame() => m_PerformedFrame == Time.frameCount;

        /// <summary>
        /// Stand-in addition (not part of Unity's API): feeds the action a value as if a bound control
        /// had produced it. Nothing happens while the action is disabled. Button and Value actions go
        /// Waiting -> Started -> Performed when the value actuates (a button from the press point, a
        /// value from any non-zero magnitude), a Value action performs again on each new actuated value,
        /// and both cancel when the value falls back; PassThrough actions perform on every value.
        /// started/performed/canceled, the map's actionTriggered, PlayerInput.onActionTriggered and
        /// InputSystem.onActionChange are raised accordingly; ReadValue returns the last value fed.
        /// </summary>
        public void FeedValue<TValue>(TValue value, InputControl control = null) where TValue : struct
            => Feed(value, control);

        internal void Feed(object value, InputControl control)
        {
            if (!m_Enabled)
                return;
            if (inProgress && Equals(value, m_Value))
                return;

            var magnitude = Magnitude(value);
            var pressPoint = InputSystem.settings.defaultButtonPressPoint;
            var wasPressed = m_IsPressed;
            m_IsPressed = magnitude >= pressPoint;
            if (wasPressed && !m_IsPressed)
                m_ReleasedFrame = Time.frameCount;

            m_Value = value;
            m_ActiveControl = control ?? m_ActiveControl;

            if (m_Type == InputActionType.PassThrough)
            {
                ChangePhase(InputActionPhase.Performed, control);
                return;
            }

            var actuated = m_Type == InputActionType.Button ? m_IsPressed : magnitude > 0f;
            if (actuated)
            {
                if (m_Phase == InputActionPhase.Waiting)
                {
                    ChangePhase(InputActionPhase.Started, control);
                    if (IsHold)
                        m_HoldStart = m_LastTime;
                    else
                        ChangePhase(InputActionPhase.Performed, control);
                }
                else if (m_Type == InputActionType.Value)
                {
                    ChangePhase(InputActionPhase.Performed, control);
                }
            }
            else if (inProgress)
            {
                m_HoldStart = -1;
                ChangePhase(InputActionPhase.Canceled, control);
                m_Phase = InputActionPhase.Waiting;
                m_ActiveControl = null;
            }
        }

        private static double Now => Time.realtimeSinceStartup;

        /// <summary>
        /// Only a Hold interaction is recognised, by a substring test, and only on button actions.
        /// Its duration parameter is ignored and defaultHoldTime is always used. Any other
        /// interaction, such as Tap or Press, has no effect here, whereas the package applies each
        /// listed interaction with its parameters.
        /// </summary>
        private bool IsHold => m_Type == InputActionType.Button && m_Interactions != null && m_Interactions.Contains("Hold");

        /// <summary>At the input update: a hold started and held for the default hold time performs.</summary>
        internal void UpdateHold()
        {
            if (m_Phase != InputActionPhase.Started || m_HoldStart < 0 || Now - m_HoldStart < InputSystem.settings.defaultHoldTime)
                return;
            m_HoldStart = -1;
            ChangePhase(InputActionPhase.Performed, m_ActiveControl);
        }

        private void ChangePhase(InputActionPhase newPhase, InputControl control)
        {
            m_Phase = newPhase;
            m_LastTime = Now;
            var context = new CallbackContext(this, newPhase, m_Value, control ?? m_ActiveControl, m_LastTime);
            Action<CallbackContext> handler;
            InputActionChange change;
            switch (newPhase)
            {
                case InputActionPhase.Started:
                    handler = started;
                    change = InputActionChange.ActionStarted;
                    break;
                case InputActionPhase.Performed:
                    m_PerformedFrame = Time.frameCount;
                    handler = performed;
                    change = InputActionChange.ActionPerformed;
                    break;
                default:
                    handler = canceled;
                    change = InputActionChange.ActionCanceled;
                    break;
            }
            handler?.Invoke(context);
            m_ActionMap?.RaiseActionTriggered(context);
            InputSystem.NotifyActionChange(this, change);
        }

        internal static float Magnitude(object value)
        {
            switch (value)
            {
                case null: return 0f;
                case float f: return Mathf.Abs(f);
                case double d: return (float)Math.Abs(d);
                case int i: return Math.Abs(i);
                case bool b: return b ? 1f : 0f;
                case Vector2 v2: return v2.magnitude;
                case Vector3 v3: return v3.magnitude;
                default: return value.Equals(Activator.CreateInstance(value.GetType())) ? 0f : 1f;
            }
        }

        internal static TValue ConvertValue<TValue>(object value) where TValue : struct
        {
            switch (value)
            {
                case null: return default;
                case TValue typed: return typed;
            }
            // Where the stored value's type differs from TValue, this converts it: a magnitude to
            // bool, Vector2 to Vector3 and back, bool to 1 or 0, and IConvertible values through
            // Convert.ChangeType. For example, a fed float of 0.7 read as int gives 1. The
            // package's ReadValue throws instead when the requested type does not match the
            // control's value type.
            if (typeof(TValue) == typeof(bool))
                return (TValue)(object)(Magnitude(value) >= InputSystem.settings.defaultButtonPressPoint);
            if (typeof(TValue) == typeof(Vector3) && value is Vector2 v2)
                return (TValue)(object)(Vector3)v2;
            if (typeof(TValue) == typeof(Vector2) && value is Vector3 v3)
                return (TValue)(object)(Vector2)v3;
            if (value is bool b && (typeof(TValue) == typeof(float) || typeof(TValue) == typeof(double) || typeof(TValue) == typeof(int)))
                value = b ? 1 : 0;
            if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(typeof(TValue)))
                return (TValue)Convert.ChangeType(value, typeof(TValue));
            throw new InvalidOperationException(
                $"Cannot read value of type '{typeof(TValue).Name}' from action holding a value of type '{value.GetType().Name}'");
        }

        public void Dispose()
        {
            Disable();
        }

        public override string ToString() => m_ActionMap != null ? $"{m_ActionMap.name}/{m_Name}" : m_Name ?? "<Unnamed>";

        public struct CallbackContext
        {
            private readonly InputAction m_Action;
            private readonly InputActionPhase m_Phase;
            private readonly object m_Value;
            private readonly InputControl m_Control;
            private readonly double m_Time;

            internal CallbackContext(InputAction action, InputActionPhase phase, object value, InputControl control, double time)
            {
                m_Action = action;
                m_Phase = phase;
                m_Value = value;
                m_Control = control;
                m_Time = time;
            }

            public InputActionPhase phase => m_Phase;
            public bool started => m_Phase == InputActionPhase.Started;
            public bool performed => m_Phase == InputActionPhase.Performed;
            public bool canceled => m_Phase == InputActionPhase.Canceled;
            public InputAction action => m_Action;
            public InputControl control => m_Control;
            public double time => m_Time;

            public TValue ReadValue<TValue>() where TValue : struct => ConvertValue<TValue>(m_Value);

            public override string ToString() => $"{{ action={m_Action} phase={m_Phase} time={m_Time} control={m_Control} value={m_Value} }}";
        }
    }
}

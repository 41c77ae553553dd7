// Stand-in for Unity's Input System package (processors, interactions, binding composites): not the package; the base classes and contexts the game derives from and calls.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public abstract class InputProcessor
    {
        public enum CachingPolicy
        {
            CacheResult = 0,
            EvaluateOnEveryRead = 1,
        }

        public abstract object ProcessAsObject(object value, InputControl control);

        public virtual CachingPolicy cachingPolicy => CachingPolicy.CacheResult;
    }

    public abstract class InputProcessor<TValue> : InputProcessor where TValue : struct
    {
        public abstract TValue Process(TValue value, InputControl control);

        public override object ProcessAsObject(object value, InputControl control)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            if (!(value is TValue typed))
                throw new ArgumentException($"Expecting value of type '{typeof(TValue).Name}' but got value '{value}' of type '{value.GetType().Name}'", nameof(value));
            return Process(typed, control);
        }
    }

    public interface IInputInteraction
    {
        void Process(ref InputInteractionContext context);
        void Reset();
    }

    public interface IInputInteraction<TValue> : IInputInteraction where TValue : struct
    {
    }

    /// <summary>
    /// What an interaction sees while it runs. The stand-in builds one for a control and tracks the phase the
    /// interaction drives it to (see <see cref="InputInteractionContext(InputAction, InputControl, InputActionPhase, double)"/>).
    /// </summary>
    public struct InputInteractionContext
    {
        private InputAction m_Action;
        private InputControl m_Control;
        private InputActionPhase m_Phase;
        private double m_Time;
        private double m_StartTime;
        private bool m_TimerHasExpired;
        private float m_Timeout;

        public InputInteractionContext(InputAction action, InputControl control, InputActionPhase phase, double time, bool timerHasExpired = false)
        {
            m_Action = action;
            m_Control = control;
            m_Phase = phase;
            m_Time = time;
            m_StartTime = time;
            m_TimerHasExpired = timerHasExpired;
            m_Timeout = -1;
        }

        public InputAction action => m_Action;
        public InputControl control => m_Control;
        public InputActionPhase phase => m_Phase;
        public double time => m_Time;
        public double startTime => m_StartTime;
        public bool timerHasExpired => m_TimerHasExpired;
        public bool isWaiting => m_Phase == InputActionPhase.Waiting;
        public bool isStarted => m_Phase == InputActionPhase.Started;
        /// <summary>Last timeout the interaction asked for (-1 when none); the stand-in runs no timers.</summary>
        public float timeout => m_Timeout;

        public float ComputeMagnitude() => m_Control?.EvaluateMagnitude() ?? 0f;

        public bool ControlIsActuated(float threshold = 0)
            => m_Control != null && m_Control.IsActuated(threshold);

        public void Started()
        {
            m_StartTime = m_Time;
            m_Phase = InputActionPhase.Started;
        }

        public void Performed() => m_Phase = InputActionPhase.Performed;
        public void PerformedAndStayStarted() => m_Phase = InputActionPhase.Started;
        public void PerformedAndStayPerformed() => m_Phase = InputActionPhase.Performed;
        public void Canceled() => m_Phase = InputActionPhase.Canceled;
        public void Waiting() => m_Phase = InputActionPhase.Waiting;
        public void SetTimeout(float seconds) => m_Timeout = seconds;
        public void SetTotalTimeoutCompletionTime(float seconds) { }

        public TValue ReadValue<TValue>() where TValue : struct
            => m_Control is InputControl<TValue> typed ? typed.ReadValue() : default;
    }

    public abstract class InputBindingComposite
    {
        public abstract Type valueType { get; }
        public abstract int valueSizeInBytes { get; }
        public abstract object ReadValueAsObject(ref InputBindingCompositeContext context);
        public virtual float EvaluateMagnitude(ref InputBindingCompositeContext context) => -1;
        protected virtual void FinishSetup(ref InputBindingCompositeContext context) { }
    }

    public abstract class InputBindingComposite<TValue> : InputBindingComposite where TValue : struct
    {
        public override Type valueType => typeof(TValue);
        public override int valueSizeInBytes => System.Runtime.InteropServices.Marshal.SizeOf<TValue>();
        public abstract TValue ReadValue(ref InputBindingCompositeContext context);
        public override object ReadValueAsObject(ref InputBindingCompositeContext context) => ReadValue(ref context);
    }

    /// <summary>
    /// The parts of a composite as the composite reads them. The stand-in builds one from the controls of each
    /// part number (the int fields the composite declares with [InputControl]).
    /// </summary>
    public struct InputBindingCompositeContext
    {
        private Dictionary<int, InputControl> m_Parts;

        public InputBindingCompositeContext(IDictionary<int, InputControl> parts)
        {
            m_Parts = parts == null ? new Dictionary<int, InputControl>() : new Dictionary<int, InputControl>(parts);
        }

        private InputControl Part(int partNumber)
            => m_Parts != null && m_Parts.TryGetValue(partNumber, out var control) ? control : null;

        public float EvaluateMagnitude(int partNumber) => Part(partNumber)?.EvaluateMagnitude() ?? 0f;

        public TValue ReadValue<TValue>(int partNumber) where TValue : struct, IComparable<TValue>
            => Part(partNumber) is InputControl<TValue> typed ? typed.ReadValue() : default;

        public TValue ReadValue<TValue>(int partNumber, out InputControl sourceControl) where TValue : struct, IComparable<TValue>
        {
            sourceControl = Part(partNumber);
            return sourceControl is InputControl<TValue> typed ? typed.ReadValue() : default;
        }

        public bool ReadValueAsButton(int partNumber)
        {
            var control = Part(partNumber);
            if (control == null)
                return false;
            if (control is Controls.ButtonControl button)
                return button.isPressed;
            return control.IsActuated(InputSystem.settings.defaultButtonPressPoint);
        }

        public object ReadValueAsObject(int partNumber) => Part(partNumber)?.ReadValueAsObject();
    }
}

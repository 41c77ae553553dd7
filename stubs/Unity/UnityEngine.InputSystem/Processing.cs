// Stand-in for Unity's Input System package (processors, interactions, binding composites): not the package; the base classes the game derives from, and the contexts its overrides read. The stand-in's actions do not run them; a test can build a context and call them.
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

        public virtual CachingPolicy cachingPolicy => CachingPolicy.CacheResult;
    }

    public abstract class InputProcessor<TValue> : InputProcessor where TValue : struct
    {
        public abstract TValue Process(TValue value, InputControl control);
    }

    public interface IInputInteraction
    {
        void Process(ref InputInteractionContext context);
        void Reset();
    }

    /// <summary>
    /// What an interaction sees while it runs: the phase it drives, the control it reads and the time. Stand-in
    /// addition: the public constructor lets a test build one for a control and read back the phase (and the
    /// timeout) the interaction set; no timer runs here.
    /// </summary>
    public struct InputInteractionContext
    {
        private readonly InputAction m_Action;
        private readonly InputControl m_Control;
        private InputActionPhase m_Phase;
        private readonly double m_Time;
        private readonly bool m_TimerHasExpired;
        private float m_Timeout;

        public InputInteractionContext(InputAction action, InputControl control, InputActionPhase phase, double time, bool timerHasExpired = false)
        {
            m_Action = action;
            m_Control = control;
            m_Phase = phase;
            m_Time = time;
            m_TimerHasExpired = timerHasExpired;
            m_Timeout = -1;
        }

        public InputAction action => m_Action;
        public InputControl control => m_Control;
        public InputActionPhase phase => m_Phase;
        public double time => m_Time;
        public bool timerHasExpired => m_TimerHasExpired;
        public bool isWaiting => m_Phase == InputActionPhase.Waiting;
        public bool isStarted => m_Phase == InputActionPhase.Started;
        /// <summary>The last timeout the interaction asked for (-1 when none).</summary>
        public float timeout => m_Timeout;

        public bool ControlIsActuated(float threshold = 0) => m_Control != null && m_Control.IsActuated(threshold);

        public void Started() => m_Phase = InputActionPhase.Started;
        public void Performed() => m_Phase = InputActionPhase.Performed;
        public void PerformedAndStayPerformed() => m_Phase = InputActionPhase.Performed;
        public void Canceled() => m_Phase = InputActionPhase.Canceled;
        public void SetTimeout(float seconds) => m_Timeout = seconds;
    }

    public abstract class InputBindingComposite
    {
        public virtual float EvaluateMagnitude(ref InputBindingCompositeContext context) => -1;
    }

    public abstract class InputBindingComposite<TValue> : InputBindingComposite where TValue : struct
    {
        public abstract TValue ReadValue(ref InputBindingCompositeContext context);
    }

    /// <summary>
    /// The parts of a composite as the composite reads them. Stand-in addition: the public constructor takes the
    /// control of each part number (the int fields the composite declares with [InputControl]).
    /// </summary>
    public struct InputBindingCompositeContext
    {
        private readonly Dictionary<int, InputControl> m_Parts;

        public InputBindingCompositeContext(IDictionary<int, InputControl> parts)
        {
            m_Parts = parts == null ? new Dictionary<int, InputControl>() : new Dictionary<int, InputControl>(parts);
        }

        private InputControl Part(int partNumber)
            => m_Parts != null && m_Parts.TryGetValue(partNumber, out var control) ? control : null;

        public TValue ReadValue<TValue>(int partNumber) where TValue : struct, IComparable<TValue>
            => Part(partNumber) is InputControl<TValue> typed ? typed.ReadValue() : default;

        public bool ReadValueAsButton(int partNumber)
        {
            var control = Part(partNumber);
            if (control is Controls.ButtonControl button)
                return button.isPressed;
            return control != null && control.IsActuated(InputSystem.settings.defaultButtonPressPoint);
        }
    }
}

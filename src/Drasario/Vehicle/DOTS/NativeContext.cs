/*
 * Holds one context's state and timers and turns them into a 0..1 activation ratio. Disabled gives
 * 0 and Activated gives 1, while the two ramp states divide ActivationTimer by the matching
 * duration. SetActivationTimer rescales that timer so that a ramp can change direction without a
 * jump in the ratio.
 */
namespace Drasario.Vehicle.DOTS
{
    public struct NativeContext
    {
        /// <summary>
        /// Current state of the context
        /// </summary>
        public ContextState State;

        /// <summary>
        /// Timer for current state
        /// </summary>
        public float StateTimer;

        /// <summary>
        /// Timer for the activation and deactivation phases
        /// </summary>
        public float ActivationTimer;

        /// <summary>
        /// Value [0, ActivationTime] used in the activation and deactivation NativeContext.State
        /// </summary>
        public float ActivationTime;

        /// <summary>
        /// Value [0, DeactivationTime] used in the deactivation State
        /// </summary>
        public float DeactivationTime;

        /// <summary>
        /// Every context starts Disabled with both timers at zero.
        /// </summary>
        public NativeContext(float activationTime, float deactivationTime)
        {
            State = ContextState.Disabled;
            StateTimer = 0f;
            ActivationTimer = 0f;

            ActivationTime = activationTime;
            DeactivationTime = deactivationTime;
        }

        public bool IsActivatable()
        {
            return State == ContextState.Deactivation
             || State == ContextState.Disabled;
        }

        public bool IsDeactivatable()
        {
            return State == ContextState.Activation
            || State == ContextState.Activated;
        }

        /// <summary>
        /// Example: in Activation with ActivationTime 0.5 and ActivationTimer 0.25, the ratio is
        /// 0.5. A zero duration returns 1 for Activation and 0 for Deactivation instead of dividing
        /// by zero; an unlisted state throws.
        /// </summary>
        public float GetRatio()
        {
            switch (State)
            {
                case ContextState.Disabled:
                    return 0f;
                case ContextState.Activated:
                    return 1f;
                case ContextState.Activation:
                    return ActivationTime == 0f ? 1f : ActivationTimer / ActivationTime;
                case ContextState.Deactivation:
                    return DeactivationTime == 0f ? 0f : ActivationTimer / DeactivationTime;
                default:
                    throw new System.NotImplementedException();
            }
        }

        /// <summary>
        /// GetRatio reads the State stored when this is called. Example: with State still
        /// Deactivation at ratio 0.4, requesting Activation with ActivationTime 0.5 sets
        /// ActivationTimer to 0.2, which yields 0.4 again.
        /// </summary>
        internal void SetActivationTimer(ContextState state)
        {
            switch (state)
            {
                case ContextState.Activation:
                    ActivationTimer = GetRatio() * ActivationTime;
                    break;
                case ContextState.Activated:
                    ActivationTimer = DeactivationTime;
                    break;
                case ContextState.Deactivation:
                    ActivationTimer = GetRatio() * DeactivationTime;
                    break;
                case ContextState.Disabled:
                    ActivationTimer = 0f;
                    break;
            }
        }
    }
}

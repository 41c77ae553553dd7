/*
 * Runs a small state machine on a NativeContext. TrySetState switches state and resets the
 * per-state timer. UpdateState advances the timers each step and completes a pending Activation or
 * Deactivation. TryDeactivate starts deactivation when the context allows it.
 */
namespace Drasario.Vehicle.DOTS
{
    public static class ContextUpdateHelper
    {
        public static bool TrySetState(ref NativeContext nativeContext,
            ContextState state)
        {
            // Rejects a change to the current state, Activation when already Activated, and
            // Deactivation when already Disabled. It returns false and leaves every timer
            // untouched.
            if (nativeContext.State == state
                || (nativeContext.State == ContextState.Activated
                    && state == ContextState.Activation)
                || (nativeContext.State == ContextState.Disabled
                    && state == ContextState.Deactivation))
            {
                return false;
            }

            // This runs while State still holds the previous value.
            nativeContext.SetActivationTimer(state);
            nativeContext.State = state;
            nativeContext.StateTimer = 0f;
            return true;
        }

        public static void UpdateState(ref NativeContext nativeContext,
            float deltaTime)
        {
            // StateTimer counts time in the current state for every state, including those handled
            // by the default branch.
            nativeContext.StateTimer += deltaTime;
            switch (nativeContext.State)
            {
                case ContextState.Activation:
                    // ActivationTimer counts up. For example, with ActivationTime 0.5 and steps of
                    // 0.02, the context becomes Activated after about 25 steps.
                    nativeContext.ActivationTimer += deltaTime;
                    if (nativeContext.ActivationTimer >= nativeContext.ActivationTime)
                    {
                        TrySetState(ref nativeContext,
                            ContextState.Activated);
                    }
                    break;

                case ContextState.Deactivation:
                    // Deactivation counts the same timer back down and reaches Disabled once it
                    // hits zero or less.
                    nativeContext.ActivationTimer -= deltaTime;
                    if (nativeContext.ActivationTimer <= 0)
                    {
                        TrySetState(ref nativeContext,
                            ContextState.Disabled);
                    }
                    break;

                default:
                    return;
            }
        }
        
        public static bool TryDeactivate(ref NativeContext nativeContext)
        {
            // This returns true even when TrySetState rejects the change, for example when the
            // state is already Deactivation.
            if (!nativeContext.IsDeactivatable())
            {
                return false;
            }
            
            TrySetState(ref nativeContext, ContextState.Deactivation);
            return true;
        }
    }
}

/*
 * Burst-friendly form of the extra-friction context: a context state plus two native curves.
 * Update first advances the state timers. While the state is Activated, it samples both curves at
 * the vehicle's absolute speed in km/h and writes the results into the vehicle dynamics. It then
 * requests a transition. Because IsActivatable returns true and IsDeactivatable returns false,
 * each update requests Activation, or Activated when the activation time is zero.
 */
using Drasario.Core;
using Drasario.DOTS;
using Drasario.Vehicle.DOTS;
using Unity.Collections;
using Unity.Mathematics;

namespace Drasario.GCU3.Dynamics
{
    public struct NativeExtraFrictionAIContext
    {
        public NativeContext NativeContext;
        internal NativeCurve ExtraLongitudinalFrictionAgainstVelocityInKmph;
        internal NativeCurve ExtraLateralFrictionAgainstVelocityInKmph;

        public NativeExtraFrictionAIContext(ExtraFrictionAIContextData extraFrictionAIContextData)
        {
            NativeContext = new NativeContext(extraFrictionAIContextData.ActivationTime, extraFrictionAIContextData.DeactivationTime);
            ExtraLongitudinalFrictionAgainstVelocityInKmph =
                new NativeCurve(extraFrictionAIContextData.ExtraLongitudinalFrictionAgainstVelocityInKmph, Allocator.Persistent);
            ExtraLateralFrictionAgainstVelocityInKmph = new NativeCurve(extraFrictionAIContextData.ExtraLateralFrictionAgainstVelocityInKmph, Allocator.Persistent);
        }

        public void Update(ref NativeVehicleDynamics nativeVehicleDynamics, float deltaTime)
        {
            // The state advances before the friction is written, so friction applies on the same
            // step in which the state reaches Activated.
            ContextUpdateHelper.UpdateState(ref NativeContext, deltaTime);

            // Only Activated writes friction; in every other state this method leaves the
            // vehicle's extra friction fields as they were.
            switch (NativeContext.State)
            {
                case ContextState.Activated:
                    UpdateFrictionCoefficients(ref nativeVehicleDynamics);
                    break;
                case ContextState.Disabled:
                    break;
                case ContextState.Deactivation:
                    break;
                case ContextState.Activation:
                    break;
            }

            if (IsActivatable())
            {
                // A positive activation time goes through the timed Activation state; a zero or
                // negative time requests Activated directly.
                if (NativeContext.ActivationTime > 0)
                {
                    ContextUpdateHelper.TrySetState(ref NativeContext, ContextState.Activation);
                }
                else
                {
                    ContextUpdateHelper.TrySetState(ref NativeContext, ContextState.Activated);
                }
            }
            else if (IsDeactivatable())
            {
                if (NativeContext.ActivationTime > 0)
                {
                    ContextUpdateHelper.TrySetState(ref NativeContext, ContextState.Deactivation);
                }
                else
                {
                    ContextUpdateHelper.TrySetState(ref NativeContext, ContextState.Disabled);
                }
            }
        }

        private void UpdateFrictionCoefficients(ref NativeVehicleDynamics nativeVehicleDynamics)
        {
            // The absolute value makes forward and reverse motion use the same curve point, so −10
            // m/s and 10 m/s give identical friction.
            float KmphVelocity = math.abs(nativeVehicleDynamics.LongitudinalVelocity) * Speed.MS_TO_KMH;
            nativeVehicleDynamics.ExtraLongitudinalFriction = ExtraLongitudinalFrictionAgainstVelocityInKmph.Evaluate(KmphVelocity);
            nativeVehicleDynamics.ExtraLateralFriction = ExtraLateralFrictionAgainstVelocityInKmph.Evaluate(KmphVelocity);
        }

        /// <summary>
        /// Constant result, so the deactivation branch in Update is never reached.
        /// </summary>
        private bool IsActivatable()
        {
            return true;
        }

        private bool IsDeactivatable()
        {
            return false;
        }
    }
}

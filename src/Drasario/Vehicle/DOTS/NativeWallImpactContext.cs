/*
 * Tracks a timed wall-impact effect that lowers the vehicle's GearboxEfficiencyRatio after
 * qualifying wall hits. Each Update advances the NativeContext state machine and writes the
 * efficiency from the stored peak impact ratio scaled by a curve over activation progress. It then
 * moves the context toward Activation or Activated on a qualifying impact while Disabled, or
 * toward Deactivation or Disabled once Activated. Impact normal speed sets both the reduction size
 * and the deactivation time through curves taken from WallImpactContextData.
 */
using Drasario.DOTS;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

namespace Drasario.Vehicle.DOTS
{
    public struct NativeWallImpactContext
    {
        public NativeContext NativeContext;

        internal NativeCurve DeactivationTimeVersusImpactNormalVelocityInKmphNative;
        internal NativeCurve GearboxEfficiencyReductionRatioVersusImpactNormalVelocityInKmphNative;
        internal NativeCurve GearboxEfficiencyReductionRatioVersusActivationRatioNative;

        public float GearboxEfficiencyReductionRatioVersusImpactNormalVelocity;

        public NativeWallImpactContext(WallImpactContextData wallImpactContextData)
        {
            // Assigning a fresh struct to this zeroes every field, including the stored peak
            // ratio, before the context and curves are set.
            this = new NativeWallImpactContext()
            {
                NativeContext = new NativeContext(wallImpactContextData.ActivationTime, wallImpactContextData.DeactivationTime)
            };

            DeactivationTimeVersusImpactNormalVelocityInKmphNative = wallImpactContextData.DeactivationTimeVersusImpactNormalVelocityInKmphNative;
            GearboxEfficiencyReductionRatioVersusImpactNormalVelocityInKmphNative = wallImpactContextData.GearboxEfficiencyReductionRatioVersusImpactNormalVelocityInKmphNative;
            GearboxEfficiencyReductionRatioVersusActivationRatioNative = wallImpactContextData.GearboxEfficiencyReductionRatioVersusActivationRatioNative;
        }

        public void Reset()
        {
            // Returns to Disabled with the activation timer refilled.
            // GearboxEfficiencyReductionRatioVersusImpactNormalVelocity keeps its value until the
            // next scan in the Disabled state clears it.
            NativeContext.State = ContextState.Disabled;
            NativeContext.ActivationTimer = NativeContext.ActivationTime;
            NativeContext.StateTimer = 0.0f;
        }

        internal void Update(ref NativeVehicleDynamics nativeVehicleDynamics, in DynamicBuffer<Physics.Dynamics.CollisionEventArgs> collisionEventArgsBuffer, float deltaTime)
        {
            // Nothing changes, GearboxEfficiencyRatio included, when the vehicle cannot update, is
            // inactive or has a WallImpactRatio of zero or less.
            if (nativeVehicleDynamics.CanUpdateCarDynamics() && nativeVehicleDynamics.IsActive && nativeVehicleDynamics.WallImpactRatio > 0.0f)
            {
                ContextUpdateHelper.UpdateState(ref NativeContext, deltaTime);

                // Uses the state as just advanced but before this frame's transitions, so a new
                // impact affects efficiency from the next Update on. Example: WallImpactRatio 0.5,
                // peak ratio 0.4 and an activation curve value of 1.0 give 1 - 0.5 * 0.4 = 0.8.
                nativeVehicleDynamics.GearboxEfficiencyRatio = 1.0f - nativeVehicleDynamics.WallImpactRatio * ComputeGearBoxEfficiencyReductionRatio();

                if (IsActivatable(in collisionEventArgsBuffer))
                {
                    // A zero ActivationTime skips the ramp and goes straight to Activated. The
                    // same rule applies below to DeactivationTime, which IsActivatable sets from
                    // each impact.
                    if (NativeContext.ActivationTime > 0.0f)
                    {
                        ContextUpdateHelper.TrySetState(ref NativeContext, ContextState.Activation);
                        return;
                    }

                    ContextUpdateHelper.TrySetState(ref NativeContext, ContextState.Activated);
                    return;
                }

                if (IsDeactivatable())
                {
                    if (NativeContext.DeactivationTime > 0.0f)
                    {
                        ContextUpdateHelper.TrySetState(ref NativeContext, ContextState.Deactivation);
                        return;
                    }

                    ContextUpdateHelper.TrySetState(ref NativeContext, ContextState.Disabled);
                }
            }
        }

        private bool IsActivatable(in DynamicBuffer<Physics.Dynamics.CollisionEventArgs> collisionEventArgsBuffer)
        {
            // Impacts are only scanned while Disabled, so hits during an active effect neither
            // extend nor strengthen it.
            if (NativeContext.State != ContextState.Disabled)
            {
                return false;
            }

            // Both values are cleared on every Disabled scan, so they come only from this frame's
            // buffer. Across several qualifying events, the largest deactivation time and the
            // largest reduction are each kept on their own.
            GearboxEfficiencyReductionRatioVersusImpactNormalVelocity = 0.0f;
            NativeContext.DeactivationTime = 0.0f;

            for (int index = 0, count = collisionEventArgsBuffer.Length; index < count; index++)
            {
                Physics.Dynamics.CollisionEventArgs collisionEventArgs = collisionEventArgsBuffer[index];

                // Only wall impacts whose speed maps to a positive reduction count; slow
                // touches that evaluate to zero add nothing.
                if (collisionEventArgs.IsCollidingWall && collisionEventArgs.CollisionType == Physics.Dynamics.CollisionType.Impact && GearboxEfficiencyReductionRatioVersusImpactNormalVelocityInKmphNative.Evaluate(collisionEventArgs.NormalVelocityInKmph) > 0.0f)
                {
                    NativeContext.DeactivationTime = math.max(DeactivationTimeVersusImpactNormalVelocityInKmphNative.Evaluate(collisionEventArgs.NormalVelocityInKmph), NativeContext.DeactivationTime);
                    GearboxEfficiencyReductionRatioVersusImpactNormalVelocity = math.max(GearboxEfficiencyReductionRatioVersusImpactNormalVelocityInKmphNative.Evaluate(collisionEventArgs.NormalVelocityInKmph), GearboxEfficiencyReductionRatioVersusImpactNormalVelocity);
                }
            }

            return GearboxEfficiencyReductionRatioVersusImpactNormalVelocity > 0.0f;
        }

        private bool IsDeactivatable() => NativeContext.State == ContextState.Activated;

        private float ComputeGearBoxEfficiencyReductionRatio() => GearboxEfficiencyReductionRatioVersusImpactNormalVelocity * GearboxEfficiencyReductionRatioVersusActivationRatioNative.Evaluate(NativeContext.GetRatio());
    }
}

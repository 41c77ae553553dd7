/*
 * Blends an extra "carried" velocity and angular velocity in and out over time. Before each
 * update, NumberTriggers and the target velocities must be filled in, because the update clears
 * them at its end. The update then copies the ramp times from the blob, moves Ratio between 0 and
 * 1, and scales the averaged target by Ratio into Velocity and AngularVelocity. When no triggers
 * arrive, the last averaged value fades out and the state ends in Deactivated.
 */
using Unity.Entities;
using Unity.Mathematics;

namespace Drasario.Physics.Dynamics
{
    public struct NativeVelocityCarry
    {
        public enum State { Activation, Activated, Deactivation, Deactivated }

        public float ActivationTime;
        public float DeactivationTime;
        /// <summary>
        /// Count of triggers recorded since the last reset; zero starts or continues the fade-out.
        /// </summary>
        public int NumberTriggers;
        
        /// <summary>
        /// Blend factor in the range 0 to 1. It climbs at deltaTime/ActivationTime per update and
        /// falls at deltaTime/DeactivationTime.
        /// </summary>
        public float Ratio;
        public State CurrentState;

        public float3 TargetVelocity;
        public float3 TargetAngularVelocity;

        public Entity ParentEntity;

        /// <summary>
        /// Target divided by the trigger count. It keeps its last value during Deactivation so the
        /// fade-out has something to scale.
        /// </summary>
        public float3 LerpingVelocity;
        public float3 LerpingAngularVelocity;

        /// <summary>
        /// The resulting carried velocities, equal to LerpingVelocity scaled by Ratio.
        /// </summary>
        public float3 Velocity;
        public float3 AngularVelocity;

        public void Init()
        {
            ActivationTime = 0.0f;
            DeactivationTime = 0.0f;

            CurrentState = State.Deactivated;
            Ratio = 0.0f;
            NumberTriggers = 0;

            TargetVelocity = float3.zero;
            TargetAngularVelocity = float3.zero;

            LerpingVelocity = float3.zero;
            LerpingAngularVelocity = float3.zero;

            Velocity = float3.zero;
            AngularVelocity = float3.zero;

            ParentEntity = Entity.Null;
        }
    }
    
    public static class NativeVelocityCarryHelper
    {
        /// <summary>
        /// The order of these calls matters. The state must be settled before the velocities are
        /// scaled, and the reset comes last so the next update sees only newly written triggers.
        /// </summary>
        public static void Update(ref NativeVelocityCarry nativeVelocityCarry, float deltaTime, in DynamicsDataBlob dynamicsDataBlob)
        {
            nativeVelocityCarry.ActivationTime = dynamicsDataBlob.VelocityCarryActivationTime;
            nativeVelocityCarry.DeactivationTime = dynamicsDataBlob.VelocityCarryDeactivationTime;

            UpdateState(ref nativeVelocityCarry, deltaTime);
            UpdateVelocities(ref nativeVelocityCarry);
            ResetData(ref nativeVelocityCarry);
        }
        
        public static void UpdateVelocities(ref NativeVelocityCarry nativeVelocityCarry)
        {
            switch (nativeVelocityCarry.CurrentState)
            {
                case NativeVelocityCarry.State.Activation:
                    // NumberTriggers is above zero here because UpdateState only picks Activation
                    // when it is. Example: target (4,0,0) with 2 triggers gives (2,0,0), and a
                    // Ratio of 0.5 then gives a Velocity of (1,0,0).
                    nativeVelocityCarry.LerpingVelocity = nativeVelocityCarry.TargetVelocity / nativeVelocityCarry.NumberTriggers;
                    nativeVelocityCarry.LerpingAngularVelocity = nativeVelocityCarry.TargetAngularVelocity / nativeVelocityCarry.NumberTriggers;
                    nativeVelocityCarry.Velocity = math.lerp(float3.zero, nativeVelocityCarry.LerpingVelocity, nativeVelocityCarry.Ratio);
                    nativeVelocityCarry.AngularVelocity = math.lerp(float3.zero, nativeVelocityCarry.LerpingAngularVelocity, nativeVelocityCarry.Ratio);
                    break;
                case NativeVelocityCarry.State.Activated:
                    nativeVelocityCarry.LerpingVelocity = nativeVelocityCarry.TargetVelocity / nativeVelocityCarry.NumberTriggers;
                    nativeVelocityCarry.LerpingAngularVelocity = nativeVelocityCarry.TargetAngularVelocity / nativeVelocityCarry.NumberTriggers;
                    nativeVelocityCarry.Velocity = nativeVelocityCarry.LerpingVelocity;
                    nativeVelocityCarry.AngularVelocity = nativeVelocityCarry.LerpingAngularVelocity;
                    break;
                case NativeVelocityCarry.State.Deactivation:
                    // The averaged value is not recomputed here because the targets were already
                    // cleared by the previous reset, so the last value just fades as Ratio falls.
                    nativeVelocityCarry.Velocity = math.lerp(float3.zero, nativeVelocityCarry.LerpingVelocity, nativeVelocityCarry.Ratio);
                    nativeVelocityCarry.AngularVelocity = math.lerp(float3.zero, nativeVelocityCarry.LerpingAngularVelocity, nativeVelocityCarry.Ratio);
                    break;
                case NativeVelocityCarry.State.Deactivated:
                    nativeVelocityCarry.LerpingVelocity = float3.zero;
                    nativeVelocityCarry.LerpingAngularVelocity = float3.zero;
                    nativeVelocityCarry.Velocity = float3.zero;
                    nativeVelocityCarry.AngularVelocity = float3.zero;
                    break;
                default: throw new System.NotImplementedException();
            }
        }

        public static void UpdateState(ref NativeVelocityCarry nativeVelocityCarry, float deltaTime)
        {
            // Every call starts from Activation or Deactivation, chosen by whether any triggers
            // arrived, so the state is decided again on every update.
            nativeVelocityCarry.CurrentState = (nativeVelocityCarry.NumberTriggers > 0) ? NativeVelocityCarry.State.Activation : NativeVelocityCarry.State.Deactivation;

            switch (nativeVelocityCarry.CurrentState)
            {
                case NativeVelocityCarry.State.Deactivation:
                case NativeVelocityCarry.State.Activation:
                    if (nativeVelocityCarry.NumberTriggers > 0)
                    {
                        // Example: ActivationTime 0.5 and deltaTime 0.1 add 0.2 per update,
                        // reaching 1 after five updates. A time at or below float.Epsilon jumps
                        // straight to 1.
                        nativeVelocityCarry.Ratio = nativeVelocityCarry.ActivationTime > float.Epsilon ? nativeVelocityCarry.Ratio + (deltaTime / nativeVelocityCarry.ActivationTime) : 1.0f;
                        nativeVelocityCarry.Ratio = math.min(nativeVelocityCarry.Ratio, 1.0f);

                        // The exact comparison works because the clamp on the line above sets
                        // Ratio to exactly 1.0.
                        if (nativeVelocityCarry.Ratio == 1.0f) nativeVelocityCarry.CurrentState = NativeVelocityCarry.State.Activated;
                    }
                    else
                    {
                        nativeVelocityCarry.Ratio = nativeVelocityCarry.DeactivationTime > float.Epsilon ? nativeVelocityCarry.Ratio - (deltaTime / nativeVelocityCarry.DeactivationTime) : 0.0f;
                        nativeVelocityCarry.Ratio = math.max(nativeVelocityCarry.Ratio, 0.0f);

                        // Deactivated is reached only once the clamp pins Ratio to exactly 0.
                        if (nativeVelocityCarry.Ratio == 0.0f) nativeVelocityCarry.CurrentState = NativeVelocityCarry.State.Deactivated;
                    }
                    break;
                case NativeVelocityCarry.State.Activated:
                case NativeVelocityCarry.State.Deactivated:
                    break;
                default: throw new System.NotImplementedException();
            }
        }

        /// <summary>
        /// Clears the per-update inputs. Without new triggers before the next update, the carry
        /// begins fading out.
        /// </summary>
        public static void ResetData(ref NativeVelocityCarry nativeVelocityCarry)
        {
            nativeVelocityCarry.NumberTriggers = 0;
            nativeVelocityCarry.TargetVelocity = float3.zero;
            nativeVelocityCarry.TargetAngularVelocity = float3.zero;
            nativeVelocityCarry.ParentEntity = Entity.Null;
        }
    }
}

/*
 * Turns wall impacts into a damping ratio. Each active update advances NativeContext, then
 * requests activation if any collision event in the buffer is an Impact on a wall, or deactivation
 * otherwise. It then writes NativeVehicleDynamics.WallDampingRatio from a curve of the context's
 * 0..1 ratio.
 */
using Unity.Entities;
using Drasario.Physics.Dynamics;
using Drasario.DOTS;

namespace Drasario.Vehicle.DOTS
{
    public struct NativeWallDampingContext
    {
        public NativeContext NativeContext;

        /// <summary>
        /// The input is NativeContext.GetRatio(), so the curve's value at 0 applies while Disabled
        /// and its value at 1 while Activated.
        /// </summary>
        internal NativeCurve WallDampingRatioVersusActivationRatio;

        internal NativeWallDampingContext(WallDampingContextData wallDampingContextData)
        {
            NativeContext = new NativeContext(wallDampingContextData.ActivationTime, wallDampingContextData.DeactivationTime);
            WallDampingRatioVersusActivationRatio = wallDampingContextData.WallDampingRatioVersusActivationRatioNativeCurve;
        }

        internal void Update(ref NativeVehicleDynamics nativeVehicleDynamics, in DynamicBuffer<CollisionEventArgs> collisionEventArgsBuffer, float deltaTime)
        {
            // While the dynamics cannot update or the vehicle is inactive, the timers freeze and
            // WallDampingRatio keeps its last value.
            if (nativeVehicleDynamics.CanUpdateCarDynamics() && nativeVehicleDynamics.IsActive)
            {
                ContextUpdateHelper.UpdateState(ref NativeContext, deltaTime);

                if (IsActivatable(collisionEventArgsBuffer))
                {
                    if (NativeContext.ActivationTime > 0f)
                    {
                        ContextUpdateHelper.TrySetState(ref NativeContext, ContextState.Activation);
                    }
                    else
                    {
                        ContextUpdateHelper.TrySetState(ref NativeContext, ContextState.Activated);
                    }
                }
                else if (NativeContext.DeactivationTime > 0f)
                {
                    ContextUpdateHelper.TrySetState(ref NativeContext, ContextState.Deactivation);
                }
                else
                {
                    ContextUpdateHelper.TrySetState(ref NativeContext, ContextState.Disabled);
                }

                // Written on every active step, Disabled included, so the damping follows the ramp
                // in both directions.
                nativeVehicleDynamics.WallDampingRatio = WallDampingRatioVersusActivationRatio.Evaluate(NativeContext.GetRatio());
            }
        }

        /// <summary>
        /// Only events flagged as a wall hit and typed Impact activate the context. An empty buffer
        /// never does.
        /// </summary>
        bool IsActivatable(in DynamicBuffer<CollisionEventArgs> collisionEventArgsBuffer)
        {
            var length = collisionEventArgsBuffer.Length;
            for (int i = 0; i < length; i++)
            {
                var collisionEventArgs = collisionEventArgsBuffer[i];
                if (collisionEventArgs.IsCollidingWall && collisionEventArgs.CollisionType == CollisionType.Impact)
                {
                    return true;
                }
            }

            return false;
        }
    }
}

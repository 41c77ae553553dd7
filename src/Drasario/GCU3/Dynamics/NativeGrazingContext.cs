/*
 * Per-vehicle grazing state for two kinds of zones: zones attached to another vehicle, and
 * standalone crossed zones. Update advances the context state and runs a short hold timer for
 * crossed zones. It requests Activation while the vehicle is inside an attached zone without
 * colliding with the zone's parent, and Deactivation otherwise. It then stores the current flags
 * as previous values and clears the per-step inputs, so those inputs must be set again before each
 * call to have any effect.
 */
using Drasario.Vehicle.DOTS;
using Unity.Entities;
using Unity.Mathematics;

namespace Drasario.GCU3.Dynamics
{
    public struct NativeGrazingContext
    {
        public NativeContext NativeContext;

        /// <summary>
        /// Seconds that a crossed-zone flag stays set after it first rises.
        /// </summary>
        public static readonly float DEFAULT_GRAZING_CROSSED_REMAINING_TIMER = 0.2f;

        // Zone of grazing attached to vehicle
        public int NumberOfGrazedVehicles;
        /// <summary>
        /// Previous step's value of IsTheVehicleInsideAGrazingZone, copied at the end of Update.
        /// </summary>
        public bool WasTheVehicleInsideAGrazingZone;
        public bool IsTheVehicleInsideAGrazingZone;
        public float RelativeVelocityWithRespectToGrazingZone;
        public bool IsTheVehicleCollidingTheParentOfGrazingZone;

        // Zone of grazing not attached to vehicle
        public Entity LastGrazingCrossedEntity;
        public float3 LastGrazingCrossedLocalPosition;
        public bool WasGrazingCrossedZone;
        public bool IsGrazingCrossedZone;
        /// <summary>
        /// Counts down only while the crossed-zone flag stays set on consecutive updates.
        /// </summary>
        public float GrazingCrossedZoneRemainingTimer;

        public NativeGrazingContext(in GrazingContextData grazingContextData)
        {
            NativeContext = new NativeContext(grazingContextData.ActivationTime, grazingContextData.DeactivationTime);
            NumberOfGrazedVehicles = 0;
            WasTheVehicleInsideAGrazingZone = false;
            IsTheVehicleInsideAGrazingZone = false;
            RelativeVelocityWithRespectToGrazingZone = 0f;
            IsTheVehicleCollidingTheParentOfGrazingZone = false;
            LastGrazingCrossedEntity = Entity.Null;
            LastGrazingCrossedLocalPosition = float3.zero;
            WasGrazingCrossedZone = false;
            IsGrazingCrossedZone = false;
            GrazingCrossedZoneRemainingTimer = 0.0f;
        }

        public void Update(float deltaTime)
        {
            ContextUpdateHelper.UpdateState(ref NativeContext, deltaTime);

            // On the rising edge the timer is reset to 0.2 s but not decremented this step.
            if (WasGrazingCrossedZone == false && IsGrazingCrossedZone == true)
            {
                GrazingCrossedZoneRemainingTimer = DEFAULT_GRAZING_CROSSED_REMAINING_TIMER;
            }

            // With deltaTime 0.05 the timer goes 0.2 → 0.15 → 0.1 → 0.05 → about 0, so the flag
            // clears on roughly the fourth update after the rising edge; float rounding can shift
            // this by one step.
            if (WasGrazingCrossedZone == true && IsGrazingCrossedZone == true)
            {
                GrazingCrossedZoneRemainingTimer -= deltaTime;
                if (GrazingCrossedZoneRemainingTimer <= 0f)
                {
                    IsGrazingCrossedZone = false;
                }
            }


            // Colliding with the zone's parent cancels grazing, so the inside flags and the
            // grazed-vehicle count are reset.
            if (IsTheVehicleCollidingTheParentOfGrazingZone)
            {
                IsTheVehicleInsideAGrazingZone = false;
                WasTheVehicleInsideAGrazingZone = false;
                NumberOfGrazedVehicles = 0;
            }

            // After the reset above, colliding implies not inside, so Activation is requested only
            // when inside and not colliding.
            if (IsTheVehicleCollidingTheParentOfGrazingZone || !IsTheVehicleInsideAGrazingZone)
            {
                ContextUpdateHelper.TrySetState(ref NativeContext, ContextState.Deactivation);
            }
            else if (IsTheVehicleInsideAGrazingZone)
            {
                ContextUpdateHelper.TrySetState(ref NativeContext, ContextState.Activation);
            }

            // Snapshots are taken before the per-step inputs are cleared, so the next update can
            // detect edges.
            WasTheVehicleInsideAGrazingZone = IsTheVehicleInsideAGrazingZone;
            WasGrazingCrossedZone = IsGrazingCrossedZone;

            // Unlike the crossed-zone flag, these inputs do not persist between updates.
            IsTheVehicleCollidingTheParentOfGrazingZone = false;
            RelativeVelocityWithRespectToGrazingZone = 0f;
            IsTheVehicleInsideAGrazingZone = false;
        }
    }
}

/*
 * Tracks how long a car stays airborne and requests a back-on-track reset once that time passes a
 * limit read from a description. Each Update adds deltaTime while the car is in the air and the
 * shared back-on-track context is disabled, and otherwise zeroes the timer. Past the limit, it
 * writes a request with a racing-line pose into that context.
 */
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.RacingLine;
using Drasario.RacingLine.DOTS;
using Drasario.Vehicle.DOTS;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace Drasario.GCU3.Dynamics
{
    public struct BackOnTrackTriggerRaceComponentData: IComponentData, IQueryTypeParameter
    {
        public NativeBackOnTrackTriggerRace NativeBackOnTrackTriggerRace;

        internal BackOnTrackTriggerRaceComponentData(BackOnTrackTriggerRaceDescription backOnTrackTriggerRaceDescription)
        {
            NativeBackOnTrackTriggerRace =
                new NativeBackOnTrackTriggerRace(backOnTrackTriggerRaceDescription);
        }
    }

    public struct NativeBackOnTrackTriggerRace
    {
        public float MaxAirDuration;
        public float ElapsedAirTime;

        internal NativeBackOnTrackTriggerRace(BackOnTrackTriggerRaceDescription backOnTrackTriggerRaceDescription)
        {
            MaxAirDuration = backOnTrackTriggerRaceDescription.MaxAirDuration;
            ElapsedAirTime = 0.0f;
        }

        internal void Update(
            ref NativeBackOnTrackExecutionContext nativeBackOnTrackExecutionContext,
            in NativeCarDynamics nativeCarDynamics,
            in NativeVehicleDynamics nativeVehicleDynamics,
            in RacingLineContainer racingLineContainer,
            in RacingLineRegistrationData racingLineRegistrationData,
            float deltaTime)
        {
            // Paused or locked frames leave the timer as it is, neither advancing nor resetting
            // it.
            if (nativeVehicleDynamics.IsSimulationPaused
                || nativeVehicleDynamics.IsMotionLocked)
            {
                return;
            }

            if (nativeCarDynamics.IsInTheAir() &&
                nativeBackOnTrackExecutionContext.NativeContext.State == ContextState.Disabled)
            {
                ElapsedAirTime += deltaTime;
            }
            else
            {
                // Landing, or a back-on-track context that is not Disabled, restarts the count
                // from zero.
                ElapsedAirTime = 0.0f;
            }
            
            // The comparison is strict, so with a 1.0 limit and 0.4 s steps the third airborne
            // step (1.2) triggers. The timer is not reset here, so the request is rewritten every
            // frame until the car lands or the context leaves Disabled.
            if (ElapsedAirTime > MaxAirDuration)
            {
                nativeBackOnTrackExecutionContext.IsBackOnTrackRequired = true;
                nativeBackOnTrackExecutionContext.BackOnTrackPosition = GCU3RacingLineHelpers.GetRacingLineLaneCenterPosition(
                    in racingLineContainer.racingLine,
                    in racingLineRegistrationData,
                    0,
                    1);

                float3 normal = RacingLineHelpers.GetNormal(racingLineContainer.racingLine, racingLineRegistrationData);
                float3 up = RacingLineHelpers.GetUp(racingLineContainer.racingLine, racingLineRegistrationData);
                // The car faces along the racing-line normal with the line's up vector, and
                // restarts with zero forward speed.
                nativeBackOnTrackExecutionContext.BackOnTrackRotation = quaternion.LookRotation(normal, up);
                nativeBackOnTrackExecutionContext.BackOnTrackLongitudinalVelocity = 0f;
            }
        }
    }
}

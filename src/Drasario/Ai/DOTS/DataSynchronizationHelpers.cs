/*
 * Copies racing-line, route and player-input data into AI-side components so that both the AI
 * behaviour main entity and the dynamics entity can hold them. AddSynchroComponentsToEntity
 * records adding the five AI-side components; the Synchronize methods only convert, reading
 * sources by in and returning results by out, and the caller writes them to an entity.
 */
#region DEPENDENCIES

using System.Runtime.CompilerServices;
using Drasario.DOTS;
using Drasario.RacingLine.DOTS;
using Drasario.Vehicle.DOTS;
using Unity.Entities;

#endregion

namespace Drasario.Ai.DOTS
{
    //* In order to syncronize components that are common to the Ai behaviour main entity and the dynamics entity. Some components
    //* are needed by both entities. Ie:
    //* We100PercentCoveredRouteSystem needs to write the RacingLineTraveledDistance, PreviousRouteId and CurrentRouteId to the Ai behaviour main entity & dynamics entity 

    public static class DataSynchronizationHelpers
    {
        /// <summary>
        /// Recorded in the command buffer, so the components exist, with default values, only after
        /// playback.
        /// </summary>
        public static void AddSynchroComponentsToEntity(EntityCommandBuffer entityCommandBuffer, Entity entity)
        {
            entityCommandBuffer.AddComponent<AiRacingLineContainer>(entity);
            entityCommandBuffer.AddComponent<AiRacingLineRegistration>(entity);
            entityCommandBuffer.AddComponent<AiRacingLineTraveledDistance>(entity);
            entityCommandBuffer.AddComponent<AiMotion>(entity);
            entityCommandBuffer.AddComponent<AiRouteStatus>(entity);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void SynchronizeRacingLineData(in RacingLineContainer racingLineContainer, in RacingLineRegistration racingLineRegistration, in RacingLineLateralDeviation racingLineLateralDeviation, out AiRacingLineContainer aiRacingLineContainer, out AiRacingLineRegistration aiRacingLineRegistration)
        {
            // Copies the racing line reference; the lateral deviation goes into the registration
            // component instead.
            aiRacingLineContainer = new AiRacingLineContainer()
            {
                racingLine = racingLineContainer.racingLine,
            };

            aiRacingLineRegistration = new AiRacingLineRegistration()
            {
                registration = racingLineRegistration.value,
                lateralDeviation = racingLineLateralDeviation.Value,
            };
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [System.Obsolete("TODO_JDOE: Rename the function SynchronizeRouteDataFromRacingLine")]
        public static void SynchronizeRouteData(in AiRouteStatus previousRouteStatus, in RacingLineTraveledDistance racingLineTraveledDistance, in RacingLineRouteStatus racingLineRouteStatus, out AiRouteStatus aiRouteStatus, out AiRacingLineTraveledDistance aiRacingLineTraveledDistance)
        {
            // Traveled distance is copied unchanged.
            aiRacingLineTraveledDistance = new AiRacingLineTraveledDistance()
            {
                value = racingLineTraveledDistance.value,
            };

            // A route change is flagged when the current route differs from the previous AI status
            // or the racing line has no previous route: with previous current 3, new current 3 and
            // previous 2 it is false; with new current 4, or previous NULL, it is true.
            // PreferredRouteChanged is not set, so it comes out false.
            aiRouteStatus = new AiRouteStatus()
            {
                RouteChanged = previousRouteStatus.CurrentRouteId != racingLineRouteStatus.CurrentRouteId || racingLineRouteStatus.PreviousRouteId == RacingLineRouteId.NULL,
                PreviousRouteId = racingLineRouteStatus.PreviousRouteId,
                CurrentRouteId = racingLineRouteStatus.CurrentRouteId,
            };
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void SynchronizePlayerInputData(in PlayerInputControllerComponentData playerInputControllerData, out AiAssistedPlayerInputs aiAssistedPlayerInputs)
        {
            // UpdateAssistanceState reads these: braking above 0, or throttle exactly 0, zeroes
            // throttle assistance.
            aiAssistedPlayerInputs = new AiAssistedPlayerInputs()
            {
                braking = playerInputControllerData.inputControllerData.Braking.PedalPosition,
                throttle = playerInputControllerData.inputControllerData.Engine.PedalPosition,
                steering = playerInputControllerData.inputControllerData.Steering.PositionWithReversed
            };
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void SynchronizePlayerInputBypassData(in AiInputsPriority aiInputsPriority, out ShouldBypassPlayerInputsComponentData shouldBypassPlayerInputs)
        {
            // The same flag that stops ComputeAssistanceUtilityScore from choosing the assistance
            // state also tells the vehicle to bypass player inputs.
            shouldBypassPlayerInputs = new ShouldBypassPlayerInputsComponentData()
            {
                value = aiInputsPriority.areAiInputsPrioritary
            };
        }

    } // class
}

/*
 * Each update, chooses the driving input for every active vehicle entity and writes it into its
 * CurrentInputControllerComponentData. A parallel job reads optional player, AI, mixing,
 * multiplier and bypass components through an aspect. When all five are present, the player's
 * input is blended toward the AI's, or replaced by it when bypass is set. Otherwise the player's
 * input is copied as is, or failing that the AI's. The blended case goes through static helpers
 * that copy the player's control flags and apply the blended positions.
 */
#define UNITY_DOTS_DEBUGGING
#pragma warning disable 1574 // Ambiguous XML reference warning suppression
using System.Runtime.InteropServices;
using Unity.Burst;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs;
using Unity.Jobs.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine;
using Unity.Entities.Exposed;
using Unity.Entities.Internal;
namespace Drasario.Vehicle.DOTS
{
    [UpdateInGroup(typeof(Input.VehicleInputSystemGroup))]
    [BurstCompile]
    public partial struct UpdateInputControllersSystem : ISystem
    {
        /// <summary>
        /// Built once in OnCreate and reused in OnUpdate, both to gate the system and to choose
        /// which entities the job visits.
        /// </summary>
        private EntityQuery _dynamicsEntityQuery;

        public void OnCreate(ref SystemState state)
        {
            _dynamicsEntityQuery = state.GetEntityQuery(
                ComponentType.ReadOnly<Drasario.DOTS.ActivateTag>(),
                ComponentType.ReadWrite<CurrentInputControllerComponentData>());
            // OnUpdate is skipped entirely while no entity has both the activate tag and a current
            // input component.
            state.RequireForUpdate(_dynamicsEntityQuery);
        }

        public void OnDestroy(ref SystemState state) {}

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // Chaining on state.Dependency makes the job wait for earlier writers of these
            // components, and makes later systems wait for this job.
            state.Dependency = new UpdateInputControllersJob().ScheduleParallel(_dynamicsEntityQuery, state.Dependency);
        }

        public readonly partial struct UpdateInputControllersAspect : IAspect
        {
            /// <summary>
            /// This is the only component the aspect requires. Each optional RefRO below reports
            /// IsValid false when the entity lacks it, so its accessor should only be read after
            /// the matching Is* check, as Execute does.
            /// </summary>
            private readonly RefRW<CurrentInputControllerComponentData> _currentInputControllerComponentDataRefRW;
            [Unity.Entities.Optional]
            private readonly RefRO<AiInputControllerComponentData> _aiInputControllerComponentDataRefRO;
            [Unity.Entities.Optional]
            private readonly RefRO<AssistanceInputControllersMixingComponentData> _assistanceInputControllersMixingComponentDataRefRO;
            [Unity.Entities.Optional]
            private readonly RefRO<AssistanceRatiosMultipliersComponentData> _assistanceRatiosMultipliersComponentDataRefRO;
            [Unity.Entities.Optional]
            private readonly RefRO<PlayerInputControllerComponentData> _playerInputControllerComponentDataRefRO;
            [Unity.Entities.Optional]
            private readonly RefRO<ShouldBypassPlayerInputsComponentData> _shouldBypassPlayerInputsComponentDataRefRO;

            /// <summary>
            /// The setter writes through the RefRW, so a local copy of the data must be assigned
            /// back for its changes to take effect.
            /// </summary>
            public CurrentInputControllerComponentData CurrentInputControllerComponentData
            {
                get => _currentInputControllerComponentDataRefRW.ValueRO;
                set => _currentInputControllerComponentDataRefRW.ValueRW = value;
            }
            public AiInputControllerComponentData AiInputControllerComponentData => _aiInputControllerComponentDataRefRO.ValueRO;
            public AssistanceInputControllersMixingComponentData AssistanceInputControllersMixingComponentData => _assistanceInputControllersMixingComponentDataRefRO.ValueRO;
            public AssistanceRatiosMultipliersComponentData AssistanceRatiosMultipliersComponentData => _assistanceRatiosMultipliersComponentDataRefRO.ValueRO;
            public PlayerInputControllerComponentData PlayerInputControllerComponentData => _playerInputControllerComponentDataRefRO.ValueRO;
            public ShouldBypassPlayerInputsComponentData ShouldBypassPlayerInputsComponentData => _shouldBypassPlayerInputsComponentDataRefRO.ValueRO;

            /// <summary>
            /// Blending reads the player, AI, mixing, multipliers and bypass components, so all of
            /// them must be present.
            /// </summary>
            public bool IsPlayerInputWithAssistance => _playerInputControllerComponentDataRefRO.IsValid && _aiInputControllerComponentDataRefRO.IsValid
                && _assistanceInputControllersMixingComponentDataRefRO.IsValid && _assistanceRatiosMultipliersComponentDataRefRO.IsValid
                && _shouldBypassPlayerInputsComponentDataRefRO.IsValid;
            /// <summary>
            /// This is checked only after IsPlayerInputWithAssistance fails. An entity with player
            /// input but missing any of the other four components therefore gets raw player input.
            /// </summary>
            public bool IsPlayerInput => _playerInputControllerComponentDataRefRO.IsValid;
            public bool IsAiInput => _aiInputControllerComponentDataRefRO.IsValid;
        }

        [BurstCompile]
        private partial struct UpdateInputControllersJob : IJobEntity
        {
            [BurstCompile]
            public void Execute(UpdateInputControllersAspect updateInputControllersAspect)
            {
                // Works on a copy that is always written back at the end. When the entity has
                // neither player nor AI input, the copy is written back unchanged.
                var currentInputControl = updateInputControllersAspect.CurrentInputControllerComponentData;
                if (updateInputControllersAspect.IsPlayerInputWithAssistance)
                {
                    // blend
                    var playerInputController = updateInputControllersAspect.PlayerInputControllerComponentData;
                    var aiInputController     = updateInputControllersAspect.AiInputControllerComponentData;
                    // With bypass set, the whole AI controller is used, gear box included, and the
                    // player's input and the ratios are ignored.
                    if (updateInputControllersAspect.ShouldBypassPlayerInputsComponentData.value)
                        currentInputControl.inputControllerData = updateInputControllersAspect.AiInputControllerComponentData.nativeInputControllers;
                    else
                    {
                        // Each effective ratio is the mixing ratio times its multiplier, for
                        // example 0.5 × 0.8 = 0.4. It is then used as the lerp weight, where 0
                        // keeps the player's value and 1 takes the AI's.
                        var throttleAssistanceRatio =
                            updateInputControllersAspect.AssistanceInputControllersMixingComponentData.throttleAssistanceRatio *
                            updateInputControllersAspect.AssistanceRatiosMultipliersComponentData.throttleAssistanceRatioMultiplier;
                        var brakingAssistanceRatio =
                            updateInputControllersAspect.AssistanceInputControllersMixingComponentData.brakingAssistanceRatio *
                            updateInputControllersAspect.AssistanceRatiosMultipliersComponentData.brakingAssistanceRatioMultiplier;
                        var steeringAssistanceRatio =
                            updateInputControllersAspect.AssistanceInputControllersMixingComponentData.steeringAssistanceRatio *
                            updateInputControllersAspect.AssistanceRatiosMultipliersComponentData.steeringAssistanceRatioMultiplier;

                        // These refs point into local copies of the components, so nothing written
                        // through them reaches the entities.
                        ref var aiInput     = ref aiInputController.nativeInputControllers;
                        ref var playerInput = ref playerInputController.inputControllerData;

                        var enginePedalPosition   = playerInput.Engine.PedalPosition;
                        var brakingPedalPosition  = playerInput.Braking.PedalPosition;
                        var handbrakePosition     = playerInput.Braking.HandbrakePosition;
                        var steeringPosition      = playerInput.Steering.Position;

                        // Braking is blended only when the AI brakes harder, so assistance can add
                        // braking but never reduce it. If the player brakes 0.6 and the AI 0.3,
                        // 0.6 stays. If the player brakes 0.2 and the AI 0.8 with ratio 0.5, the
                        // result is 0.5.
                        if (aiInputController.nativeInputControllers.Braking.PedalPosition > brakingPedalPosition)
                        {
                            brakingPedalPosition  =
                                math.lerp(brakingPedalPosition, aiInput.Braking.PedalPosition, brakingAssistanceRatio);
                        }

                        // The player's handbrake is kept only while the effective braking ratio is
                        // below 1. At full braking assistance or above, it is released.
                        handbrakePosition = brakingAssistanceRatio < 1 ? handbrakePosition : 0;

                        // Throttle and steering are blended in both directions. With player
                        // throttle 0.2, AI 0.7 and ratio 0.4, the result is 0.2 + 0.4 × 0.5 = 0.4.
                        // math.lerp does not clamp, so a ratio above 1 goes past the AI value.
                        enginePedalPosition  =
                            math.lerp(enginePedalPosition, aiInput.Engine.PedalPosition, throttleAssistanceRatio);
                        steeringPosition =
                            math.lerp(steeringPosition, aiInput.Steering.Position, steeringAssistanceRatio);

                        // The player's controller, not the AI's, supplies the disabled, reversed
                        // and gear box settings. Only the blended positions come from the
                        // assistance step.
                        UpdateEngineInputControl(ref currentInputControl.inputControllerData.Engine, playerInputController.inputControllerData.Engine, enginePedalPosition);
                        UpdateBrakingInputControl(ref currentInputControl.inputControllerData.Braking, playerInputController.inputControllerData.Braking, brakingPedalPosition, handbrakePosition);
                        UpdateSteeringInputControl(ref currentInputControl.inputControllerData.Steering, playerInputController.inputControllerData.Steering, steeringPosition);
                        UpdateGearBoxInputControl(ref currentInputControl.inputControllerData.GearBox, playerInputController.inputControllerData.GearBox);
                    }
                }
                else if (updateInputControllersAspect.IsPlayerInput)
                    currentInputControl.inputControllerData = updateInputControllersAspect.PlayerInputControllerComponentData.inputControllerData;
                else if (updateInputControllersAspect.IsAiInput)
                    currentInputControl.inputControllerData = updateInputControllersAspect.AiInputControllerComponentData.nativeInputControllers;
                // Commits the chosen or blended input to the entity through the aspect's RefRW.
                updateInputControllersAspect.CurrentInputControllerComponentData = currentInputControl;
            }
        }

        static void UpdateEngineInputControl(ref NativeEngineInputController currentInputControl, in NativeEngineInputController targetInputControl, float enginePedalPosition)
        {
            // HasManualAcceleration is copied from the player's engine controller. The disabled
            // check below reads the IsControlDisabled flag, which is copied from the player's
            // engine controller first.
            currentInputControl.HasManualAcceleration = targetInputControl.HasManualAcceleration;
            currentInputControl.IsControlDisabled = targetInputControl.IsControlDisabled;
            // A disabled engine control forces the pedal to 0, even when assistance produced a
            // nonzero blended value.
            if (currentInputControl.IsControlDisabled)
            {
                currentInputControl.PedalPosition = 0;
                return;
            }
            currentInputControl.PedalPosition = enginePedalPosition;
        }

        /// <summary>
        /// The disabled flag zeroes only the brake pedal. The handbrake value is written in both
        /// cases.
        /// </summary>
        private static void UpdateBrakingInputControl(ref NativeBrakingInputController currentInputControl, in NativeBrakingInputController targetInputControl, float brakingPedalPosition, float handBrakePosition)
        {
            currentInputControl.IsControlDisabled = targetInputControl.IsControlDisabled;
            if (!currentInputControl.IsControlDisabled)
            {
                currentInputControl.PedalPosition = brakingPedalPosition;
            }
            else
            {
                currentInputControl.PedalPosition = 0;
            }

            currentInputControl.HandbrakePosition = handBrakePosition;
        }

        /// <summary>
        /// The reversed flag is copied but not applied to the position here. The position is forced
        /// to 0 while steering is disabled.
        /// </summary>
        static void UpdateSteeringInputControl(ref NativeSteeringInputController currentInputControl, in NativeSteeringInputController targetInputControl, float steeringPosition)
        {
            currentInputControl.IsControlDisabled = targetInputControl.IsControlDisabled;
            currentInputControl.IsControlReversed = targetInputControl.IsControlReversed;

            if (!currentInputControl.IsControlDisabled)
            {
                currentInputControl.Position = steeringPosition;
            }
            else
            {
                currentInputControl.Position = 0;
            }
        }

        /// <summary>
        /// Gear box input is never blended. Shift requests come from the player and are cleared
        /// while disabled, and GearBoxType is copied either way.
        /// </summary>
        static void UpdateGearBoxInputControl(ref NativeGearBoxInputController currentInputControl, in NativeGearBoxInputController targetInputControl)
        {
            currentInputControl.IsControlDisabled = targetInputControl.IsControlDisabled;
            currentInputControl.GearBoxType = targetInputControl.GearBoxType;

            if (!currentInputControl.IsControlDisabled)
            {
                currentInputControl.ShiftDown = targetInputControl.ShiftDown;
                currentInputControl.ShiftUp = targetInputControl.ShiftUp;
            }
            else
            {
                currentInputControl.ShiftDown = false;
                currentInputControl.ShiftUp = false;
            }
        }
    }
}

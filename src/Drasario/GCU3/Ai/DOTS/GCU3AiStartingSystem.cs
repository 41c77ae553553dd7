/*
 * Each frame, first in the vehicle input group, a parallel job runs on every entity with
 * ActivateTag, AiRevvComponentData and AiBehaviourDynamicsEntity, and works on the behaviour
 * entity that entity links to. While revving is enabled, it switches that entity's engine pedal
 * between full and zero. Each push lasts a random time, and so does each pause, drawn from ranges
 * stored on the revv component and timed against the vehicle dynamics' elapsed time. While revving
 * is disabled, it releases the pedal if motion is locked and clears the revv timers. The changed
 * input controller is written back through the lookup.
 */
using System;
using System.Runtime.CompilerServices;
using Drasario.Ai.DOTS;
using Drasario.DOTS;
using Drasario.GCU3.Ai.DOTS;
using Drasario.Vehicle.DOTS;
using Drasario.Vehicle.Input;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Random = Unity.Mathematics.Random;

namespace Drasario.GCU3.Ai.DOTS
{

    [BurstCompile]
    [UpdateInGroup(typeof(VehicleInputSystemGroup), OrderFirst = true)]
    public partial struct GCU3AiStartingSystem : ISystem
    {
        private EntityQuery _aiVehicleQuery;
        private ComponentLookup<AiInputControllerComponentData> _aiInputControllerComponentDataTypeRW;
        private ComponentLookup<VehicleDynamicsComponentData>   _vehicleDynamicsComponentDataTypeRO;

        public void OnCreate(ref SystemState state)
        {
            _aiInputControllerComponentDataTypeRW = state.GetComponentLookup<AiInputControllerComponentData>(false);
            _vehicleDynamicsComponentDataTypeRO   = state.GetComponentLookup<VehicleDynamicsComponentData>(true);

            _aiVehicleQuery = state.GetEntityQuery(ComponentType.ReadOnly<ActivateTag>(),
                                                   ComponentType.ReadWrite<AiRevvComponentData>(),
                                                   ComponentType.ReadOnly<AiBehaviourDynamicsEntity>());
            // The system skips its update when no entity matches the query.
            state.RequireForUpdate(_aiVehicleQuery);
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // Lookups must be refreshed every update before they are handed to a job.
            _aiInputControllerComponentDataTypeRW.Update(ref state);
            _vehicleDynamicsComponentDataTypeRO.Update(ref state);

            state.Dependency = new GCU3AiStartingJob
            {
                AiInputControllerComponentDataTypeFromEntityRW = _aiInputControllerComponentDataTypeRW,
                VehicleDynamicsComponentDataTypeFromEntityRO = _vehicleDynamicsComponentDataTypeRO
            }.ScheduleParallel(_aiVehicleQuery, state.Dependency);
        }

        /// <summary>
        /// This job drives the throttle of the AI while it revs the engine.
        /// </summary>
        [WithoutDefaultQuery]
        [BurstCompile]
        private partial struct GCU3AiStartingJob : IJobEntity
        {
            /// <summary>
            /// Writes go to the linked behaviour entity, not the iterated one, so the parallel-for
            /// restriction is lifted. Each behaviour entity should be linked from only one iterated
            /// entity so parallel writes never overlap.
            /// </summary>
            [NativeDisableParallelForRestriction] internal ComponentLookup<AiInputControllerComponentData> AiInputControllerComponentDataTypeFromEntityRW;
            [ReadOnly] internal                            ComponentLookup<VehicleDynamicsComponentData>   VehicleDynamicsComponentDataTypeFromEntityRO;

            /// <summary>
            /// Enable / disable the revv of the AI, it will drive the throttle behavior.
            /// </summary>
            [BurstCompile]
            public void Execute(ref AiRevvComponentData aiRevvComponentData,
                                in  AiBehaviourDynamicsEntity     aiBehaviourDynamicsEntity,
                                [ChunkIndexInQuery] int           chunkIndex,
                                [EntityIndexInChunk] int          entityIndex)
            {
                // The linked entity must carry both components, since the lookup indexer fails on
                // a missing component.
                AiInputControllerComponentData aiInputControllerComponentData = AiInputControllerComponentDataTypeFromEntityRW[aiBehaviourDynamicsEntity.value];
                VehicleDynamicsComponentData   vehicleDynamicsComponentData   = VehicleDynamicsComponentDataTypeFromEntityRO[aiBehaviourDynamicsEntity.value];

                if (aiRevvComponentData.enable)
                {
                    UpdateRevvData(ref aiRevvComponentData,
                        ref aiInputControllerComponentData,
                        vehicleDynamicsComponentData,
                        chunkIndex,
                        entityIndex);
                } else
                {
                    // Outside motion lock the pedal is left at whatever value other code set.
                    if (vehicleDynamicsComponentData.NativeVehicleDynamics.IsMotionLocked)
                    {
                        aiInputControllerComponentData.nativeInputControllers.Engine.PedalPosition = 0f;
                    }
                    // We need to reset the revv value here, so we don't have to do it somewhere else...
                    aiRevvComponentData.timeSinceLastThrottlePush = 0f;
                    aiRevvComponentData.timeSinceLastThrottleWait = 0f;
                    aiRevvComponentData.throttlePushDuration      = 0f;
                    aiRevvComponentData.throttleWaitDelay         = 0f;
                }


                // The local is a copy of the component, so the change only takes effect once it is
                // stored back.
                AiInputControllerComponentDataTypeFromEntityRW[aiBehaviourDynamicsEntity.value] = aiInputControllerComponentData;
            }

            private void UpdateRevvData(ref AiRevvComponentData               revvComponentData,
                                        ref AiInputControllerComponentData    aiInputControllerComponentData,
                                        in  VehicleDynamicsComponentData      vehicleDynamicsComponentData,
                                        int                                   chunkIndex,
                                        int                                   entityIndex)
            {
                // Guards any call that does not check enable first.
                if (!revvComponentData.enable)
                {
                    return;
                }

                float elapsedTimeInSeconds;

                {
                    elapsedTimeInSeconds = vehicleDynamicsComponentData.NativeVehicleDynamics.ElapsedTime;

                    // The push window is tested before the wait window. Example: reset timers,
                    // elapsed 2.0, push 0.5, delay 1.0 give pedal 1 up to 2.5, pedal 0 up to 3.5,
                    // then a new cycle.
                    if (elapsedTimeInSeconds <= revvComponentData.timeSinceLastThrottlePush + revvComponentData.throttlePushDuration)
                    {
                        aiInputControllerComponentData.nativeInputControllers.Engine.PedalPosition = 1f;
                    } else if (elapsedTimeInSeconds <= revvComponentData.timeSinceLastThrottleWait + revvComponentData.throttleWaitDelay)
                    {
                        aiInputControllerComponentData.nativeInputControllers.Engine.PedalPosition = 0f;
                    } else
                    {
                        // On the frame a cycle is rescheduled the pedal is not written, so it
                        // keeps its previous value for that frame.
                        revvComponentData.timeSinceLastThrottlePush = elapsedTimeInSeconds;
                        revvComponentData.throttlePushDuration      =
                            RandomRange(elapsedTimeInSeconds, chunkIndex, entityIndex, revvComponentData.throttlePushDurationRange.x, revvComponentData.throttlePushDurationRange.y);
                        // The wait window starts exactly when the push ends.
                        revvComponentData.timeSinceLastThrottleWait = elapsedTimeInSeconds + revvComponentData.throttlePushDuration;
                        // Both draws use the same seed, so the push duration and the delay land at
                        // the same relative position within their ranges.
                        revvComponentData.throttleWaitDelay         =
                            RandomRange(elapsedTimeInSeconds, chunkIndex, entityIndex, revvComponentData.throttlePushDelayRange.x, revvComponentData.throttlePushDelayRange.y);
                    }
                }
            }

            private float RandomRange(float elapsedTime, int chunkIndex, int entityIndex, float min, float max)
            {
                uint randomSeed = ComputeRandomSeed(elapsedTime, chunkIndex, entityIndex);

                Random random = new Random(randomSeed);
                return random.NextFloat(min, max);
            }

            private uint ComputeRandomSeed(double elapsedTimeInS, int chunkIndex, int entityIndex)
            {
                // The seed is elapsed microseconds plus chunkIndex*1000 plus entityIndex, reduced
                // modulo uint.MaxValue. Example: 2.5 s, chunk 3, entity 7 gives 2503007.
                // Convert.ToUInt32 rounds the double to the nearest whole number.
                return Convert.ToUInt32((elapsedTimeInS * 1e6 + chunkIndex * 1000 + entityIndex) % uint.MaxValue);
            }
        }
    }
}

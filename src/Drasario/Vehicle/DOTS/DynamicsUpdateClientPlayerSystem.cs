/*
 * Moves cars whose control mode is Network on the client by turning buffered network motion
 * snapshots into body velocities once per fixed physics step. OnUpdate reads the server clock, the
 * physics world, the fixed step and the time-ahead, plus tuning values from
 * VehicleDynamicsManager. It hands them to a parallel chunk job over entities that carry
 * ActivateTag and the motion-time and collision buffers. For each car the job picks two snapshots
 * to interpolate between, or one older snapshot to extrapolate from, and builds a target pose.
 * CalculateVelocityToTarget turns that pose into velocities, so the physics step moves the body;
 * steering, engine, brakes and gear are copied from the snapshots. Queries and type handles are
 * built once at creation, and the handles are refreshed before each schedule.
 */
using Drasario.Common;
using Drasario.DOTS;
using Drasario.Physics.Dynamics;
using System.Runtime.CompilerServices;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Entities.Extensions;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Physics.Extensions;
using UnityEngine;
using UnityEngine.Scripting;

namespace Drasario.Vehicle.DOTS
{
    //---------------------------------------------------------------------

    [UpdateInGroup(typeof(PostDynamicsUpdateSystemGroup))]
    [UpdateAfter(typeof(ContextSystemGroup))]
    internal class DynamicsUpdateClientPlayerSystem : SystemBase
    {
        /// <summary>
        /// Distance threshold with three uses: the radius inside which ground projection leaves the
        /// position alone, the lower end of the range that raises the ground pull, and the floor of
        /// the ground extrapolation ratio.
        /// </summary>
        private const float DISTANCE_MAX_FROM_GROUND_ALOWED = 0.1f;

        /// <summary>
        /// Squared so the radius test can compare against math.lengthsq without a square root; 0.1
        /// squared is 0.01.
        /// </summary>
        private const float DISTANCE_MAX_FROM_GROUND_ALOWED_SQUARE = DISTANCE_MAX_FROM_GROUND_ALOWED * DISTANCE_MAX_FROM_GROUND_ALOWED;

        /// <summary>
        /// Compared against a dot product, not an angle in degrees or radians. The lean toward the
        /// ground begins when the alignment drops to this value or below.
        /// </summary>
        private const float ANGLE_MAX_FROM_GROUND_NORMAL_TO_BEGIN_PROJECTION = 0.996f;

        /// <summary>
        /// Alignment at which the ground lean reaches full strength. Because it is lower than the
        /// begin value, unlerp between the two runs from 0 at 0.996 to 1 at 0.94; a dot of 0.968
        /// gives 0.5.
        /// </summary>
        private const float ANGLE_MAX_FROM_GROUND_NORMAL_TO_END_PROJECTION = 0.94f;

        //---------------------------------------------------------------------

        [Preserve]
        protected override void OnCreate()
        {
            // Only base setup runs here; the queries and type handles come from
            // OnCreateForCompiler.
            base.OnCreate();
        }

        //---------------------------------------------------------------------

        [Preserve]
        protected override void OnStartRunning()
        {
            base.OnStartRunning();
        }

        //---------------------------------------------------------------------

        [Preserve]
        protected override void OnUpdate()
        {
            // Server clock in milliseconds; the displayed time used for every snapshot comparison
            // is derived from it below.
            ulong currentPhysicsTimeMs = SyncMultiplayerSingleton.Instance.GetServerTimeMs();
            // A zero server time is treated as not yet synchronised, so no remote car is moved.
            if(currentPhysicsTimeMs == 0)
            {
                return;
            }

            // The physics world, fixed step and physics time singletons must all exist. If any one
            // is missing, the update returns before scheduling, so no car changes this step.
            if( ! __query_724584395_1.TryGetSingleton<PhysicsWorldSingleton>(out var singletonPhysicsWorld) ||
                ! __query_724584395_2.TryGetSingleton<FixedDeltaTimeComponentData>(out var fixedDeltaTimeComponentData) ||
                ! __query_724584395_3.TryGetSingleton<Drasario.Physics.DOTS.PhysicsTimeComponentData>(out var physicsTimeComponentData))
            {
                return;
            }

            // Passed to the job, where it is read-only. It is used to compute velocities toward
            // target poses and, after collisions, for the local car update.
            PhysicsWorld physicsWorld = singletonPhysicsWorld.PhysicsWorld;
            float fixedDeltaTime = fixedDeltaTimeComponentData.DeltaTime;
            // Example: a 0.02 s fixed step gives 20 ms. The cast truncates fractional
            // milliseconds.
            ulong fixedDeltaTimeMs = (ulong)(fixedDeltaTime * Constants.SToMS);
            // Used as the inverse step duration, so the velocities computed toward the target
            // reach it in exactly one step.
            float frequency = 1.0f / fixedDeltaTime;

            // Time-ahead in seconds. It is stored on each car and also converted to milliseconds
            // to shift the displayed time back from the server clock.
            float timeAhead = physicsTimeComponentData.TimeAhead;
            // Upper bound for the ground pull and ground lean factors in the extrapolation branch.
            float maxGroundRatiosmoothing = VehicleDynamicsManager.Instance.MaxGroundRatioOfSmoothing;

            // Example: a 0.1 s time-ahead gives 100 ms; fractions of a millisecond are truncated.
            ulong timeAheadMs = (ulong)(timeAhead * Constants.SToMS);
            // The time the remote cars are shown at, behind the server clock by the configured
            // time-ahead. The values are unsigned, so a time-ahead larger than the server time
            // would wrap around.
            ulong currentExtrapolationTimeMs = currentPhysicsTimeMs - timeAheadMs;

            // Extra seconds added to the extrapolation horizon, both when predicting the next
            // position and when dividing to get the velocity, so the target lies a little further
            // ahead.
            float durationToAddToExtrapolationToSmoothMovement = VehicleDynamicsManager.Instance.DurationToAddToExtrapolationToSmoothMovement;

            // Collision timings: up to the ignored duration after a collision, the network
            // velocity gets only the minimum weight; by the restored duration it has full weight
            // again.
            float collisionDurationNetworkIgnored = VehicleDynamicsManager.Instance.CollisionDurationNetworkIgnored;
            float collisionDurationNetworkRestored = VehicleDynamicsManager.Instance.CollisionDurationNetworkRestored;
            float minRatioFromNetworkDuringCollision = VehicleDynamicsManager.Instance.MinRatioFromNetworkDuringCollision;
            
            // Used as the per-step blend weight for steering and engine speed while extrapolating,
            // and as the base value for the rotation ratio and the ground pull.
            float defaultExtrapolationRatio = VehicleDynamicsManager.Instance.DefaultExtrapolationRatio;
            // Latency above this stops pitch and roll from being extrapolated. Latencies between
            // half of it and all of it raise the ground pull.
            float minBadLatency = VehicleDynamicsManager.Instance.MinBadLatency;

            // All settings are read here, on the main thread, and passed by value, so the job
            // never reads VehicleDynamicsManager or SyncMultiplayerSingleton. The extrapolation
            // time goes into the parameter named currentPhysicsTimeMs.
            UpdateDynamicsClientPlayer_Execute(physicsWorld,
                                                fixedDeltaTime, fixedDeltaTimeMs,
                                                frequency,
                                                timeAhead, maxGroundRatiosmoothing,
                                                timeAheadMs, currentExtrapolationTimeMs,
                                                durationToAddToExtrapolationToSmoothMovement,
                                                collisionDurationNetworkIgnored,
                                                collisionDurationNetworkRestored,
                                                minRatioFromNetworkDuringCollision,
                                                defaultExtrapolationRatio,
                                                minBadLatency);
        }

        //---------------------------------------------------------------------

        private static void UpdateAxlesRotationFromVelocities(float deltaTime, ref NativeCarDynamics nativeCarDynamics, in NativeVehicleDynamics nativeDynamics)
        {
            // Each axle is read, updated from the body velocities over deltaTime, and assigned
            // back to nativeCarDynamics. The front axle is done before the rear, and both read the
            // same nativeDynamics.
            var frontAxle = nativeCarDynamics.NativeFrontAxle;
            frontAxle.UpdateVelocities(deltaTime, in nativeDynamics);
            nativeCarDynamics.NativeFrontAxle = frontAxle;

            var rearAxle = nativeCarDynamics.NativeRearAxle;
            rearAxle.UpdateVelocities(deltaTime, in nativeDynamics);
            nativeCarDynamics.NativeRearAxle = rearAxle;
        }

        //---------------------------------------------------------------------

        private void UpdateDynamicsClientPlayer_Execute(PhysicsWorld physicsWorld,
                                                        float fixedDeltaTime, ulong fixedDeltaTimeMs,
                                                        float frequency,
                                                        float timeAhead, float maxGroundRatiosmoothing,
                                                        ulong timeAheadMs, ulong currentPhysicsTimeMs,
                                                        float durationToAddToExtrapolationToSmoothMovement,
                                                        float collisionDurationNetworkIgnored,
                                                        float collisionDurationNetworkRestored,
                                                        float minRatioFromNetworkDuringCollision,
                                                        float defaultExtrapolationRatio,
                                                        float minBadLatency)
        {
            // Type handles are refreshed each update before the job captures them, because a
            // handle is only valid with state that is current. This runs on the main thread before
            // the job struct is built.
            __TypeHandle.__Drasario_Vehicle_DOTS_CarDynamicsComponentData_RW_ComponentTypeHandle.Update(ref CheckedStateRef);
            __TypeHandle.__Drasario_Vehicle_DOTS_DynamicsClientPlayerComponentData_RW_ComponentTypeHandle.Update(ref CheckedStateRef);
            __TypeHandle.__Drasario_Vehicle_DOTS_VehicleDynamicsComponentData_RW_ComponentTypeHandle.Update(ref CheckedStateRef);
            __TypeHandle.__Drasario_Vehicle_DOTS_VehicleDynamicsInfosComponentData_RW_ComponentTypeHandle.Update(ref CheckedStateRef);
            __TypeHandle.__Drasario_Vehicle_DynamicsClientPlayerDebugBufferData_RW_BufferTypeHandle.Update(ref CheckedStateRef);
            __TypeHandle.__Drasario_Vehicle_DynamicsClientPlayerMotionTime_RO_BufferTypeHandle.Update(ref CheckedStateRef);
            __TypeHandle.__Drasario_Physics_DOTS_StatefulCollisionEvent_RO_BufferTypeHandle.Update(ref CheckedStateRef);

            // The job receives every setting by value, together with the refreshed handles. The
            // car, client-player, dynamics, info and debug data are writable; the motion-time and
            // collision buffers are read-only.
            var job = new UpdateDynamicsClientPlayer_Job
            {
                physicsWorld = physicsWorld,
                fixedDeltaTime = fixedDeltaTime,
                fixedDeltaTimeMs = fixedDeltaTimeMs,
                frequency = frequency,
                timeAhead = timeAhead,
                maxGroundRatiosmoothing = maxGroundRatiosmoothing,
                timeAheadMs = timeAheadMs,
                currentPhysicsTimeMs = currentPhysicsTimeMs,
                durationToAddToExtrapolationToSmoothMovement = durationToAddToExtrapolationToSmoothMovement,
                collisionDurationNetworkIgnored = collisionDurationNetworkIgnored,
                collisionDurationNetworkRestored = collisionDurationNetworkRestored,
                minRatioFromNetworkDuringCollision = minRatioFromNetworkDuringCollision,
                defaultExtrapolationRatio = defaultExtrapolationRatio,
                minBadLatency = minBadLatency,
                __carDynamicsComponentDataTypeHandle = __TypeHandle.__Drasario_Vehicle_DOTS_CarDynamicsComponentData_RW_ComponentTypeHandle,
                __dynamicsClientPlayerComponentDataTypeHandle = __TypeHandle.__Drasario_Vehicle_DOTS_DynamicsClientPlayerComponentData_RW_ComponentTypeHandle,
                __dynamicsComponentDataTypeHandle = __TypeHandle.__Drasario_Vehicle_DOTS_VehicleDynamicsComponentData_RW_ComponentTypeHandle,
                __dynamicsInfosComponentDataTypeHandle = __TypeHandle.__Drasario_Vehicle_DOTS_VehicleDynamicsInfosComponentData_RW_ComponentTypeHandle,
                __dynamicsClientPlayerDebugBufferDataBufferTypeHandle = __TypeHandle.__Drasario_Vehicle_DynamicsClientPlayerDebugBufferData_RW_BufferTypeHandle,
                __dynamicsClientPlayerMotionTimeDynamicBufferTypeHandle = __TypeHandle.__Drasario_Vehicle_DynamicsClientPlayerMotionTime_RO_BufferTypeHandle,
                __statefulCollisionEventTypeHandle = __TypeHandle.__Drasario_Physics_DOTS_StatefulCollisionEvent_RO_BufferTypeHandle
            };

            // Scheduled in parallel over the chunks of the main query and chained after the
            // system's current dependency. The returned handle replaces it, so later work waits
            // for this job.
            CheckedStateRef.Dependency = Unity.Entities.Internal.InternalCompilerInterface.JobChunkInterface.ScheduleParallel(job, __query_724584395_0, CheckedStateRef.Dependency);
        }

        //---------------------------------------------------------------------

        [NoAlias]
        [BurstCompile]
        private struct UpdateDynamicsClientPlayer_Job : IJobChunk
        {
            /// <summary>
            /// Read-only, so chunks processed in parallel can all query bodies from it at once.
            /// </summary>
            [ReadOnly] public PhysicsWorld physicsWorld;
            public float fixedDeltaTime;
            public ulong fixedDeltaTimeMs;
            public float frequency;
            public float timeAhead;
            public float maxGroundRatiosmoothing;
            public ulong timeAheadMs;
            /// <summary>
            /// Holds the extrapolation time, that is the server time minus the time-ahead, not the
            /// raw server time.
            /// </summary>
            public ulong currentPhysicsTimeMs;
            public float durationToAddToExtrapolationToSmoothMovement;
            public float collisionDurationNetworkIgnored;
            public float collisionDurationNetworkRestored;
            public float minRatioFromNetworkDuringCollision;

            public float defaultExtrapolationRatio;
            public float minBadLatency;


            /// <summary>
            /// Writable per-car state. Writes through these handles land directly in chunk memory.
            /// </summary>
            public ComponentTypeHandle<CarDynamicsComponentData> __carDynamicsComponentDataTypeHandle;
            public ComponentTypeHandle<DynamicsClientPlayerComponentData> __dynamicsClientPlayerComponentDataTypeHandle;
            public ComponentTypeHandle<VehicleDynamicsComponentData> __dynamicsComponentDataTypeHandle;
            public ComponentTypeHandle<VehicleDynamicsInfosComponentData> __dynamicsInfosComponentDataTypeHandle;
            public BufferTypeHandle<DynamicsClientPlayerDebugBufferData> __dynamicsClientPlayerDebugBufferDataBufferTypeHandle;
            /// <summary>
            /// Created read-only in __AssignHandles, so the job only reads motion snapshots and
            /// collision events.
            /// </summary>
            public BufferTypeHandle<DynamicsClientPlayerMotionTime> __dynamicsClientPlayerMotionTimeDynamicBufferTypeHandle;
            public BufferTypeHandle<Drasario.Physics.DOTS.StatefulCollisionEvent> __statefulCollisionEventTypeHandle;

            /// <summary>
            /// Runs once for each matched entity. The ref parameters point into the chunk's
            /// component arrays, so assignments to them change the entity with no copy-back step.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void OriginalLambdaBody(
                                            [NoAlias] ref CarDynamicsComponentData carDynamicsComponentData, 
                                            [NoAlias] ref DynamicsClientPlayerComponentData dynamicsClientPlayerComponentData, 
                                            [NoAlias] ref VehicleDynamicsComponentData dynamicsComponentData,
                                            [NoAlias] ref VehicleDynamicsInfosComponentData dynamicsInfosComponentData,
                                            DynamicBuffer<DynamicsClientPlayerDebugBufferData> dynamicsClientPlayerDebugBufferDataBuffer,
                                            DynamicBuffer<DynamicsClientPlayerMotionTime> dynamicsClientPlayerMotionTimeDynamicBuffer, 
                                            DynamicBuffer<Drasario.Physics.DOTS.StatefulCollisionEvent> statefulCollisionEvent)
            {
                // Only cars driven by network updates are smoothed here. Locally controlled cars
                // are left untouched.
                if (dynamicsComponentData.NativeVehicleDynamics.ControlMode != ControlMode.Network)
                {
                    return;
                }

                // Becomes true if at least one event in this step's buffer is in the Enter state.
                // Repeated Enter events have the same effect as one.
                bool hasCollision = false;

                int collisionCount = statefulCollisionEvent.Length;
                for(int i = 0; i < collisionCount; ++i)
                {
                    // Only collisions that begin this step reset the no-collision timer. Ongoing
                    // or ending contacts let it keep counting.
                    if (statefulCollisionEvent[i].CollidingState != Drasario.Physics.DOTS.EventCollidingState.Enter)
                        continue;

                    hasCollision = true;
                }

                // The no-collision timer drives the blend between the simulated velocity and the
                // network velocity in the extrapolation branch.
                if (hasCollision)
                {
                    dynamicsClientPlayerComponentData.DurationWithoutCollision = 0.0f;
                }
                else
                {
                    dynamicsClientPlayerComponentData.DurationWithoutCollision += fixedDeltaTime;
                }

                int dynamicsClientPlayerMotionCount = dynamicsClientPlayerMotionTimeDynamicBuffer.Length;

                // -1 means no snapshot matched. Example: send times 900, 1000, 1100 and 1200 ms
                // with a current time of 1050 ms. The walk sets interpolationId to 3, then 2,
                // meets 1000 at index 1 and stops, giving interpolation 2 and extrapolation 1.
                int interpolationId = -1;
                int extrapolationId = -1;

                // Walks from the newest message backwards. Every message stamped after the current
                // time becomes the interpolation target; the walk keeps the earliest such message.
                // The first message at or before now becomes the extrapolation source, and the
                // walk stops there. This relies on the buffer being ordered by send time. An empty
                // buffer leaves both ids at -1, and the car is not driven this step.
                for(int i = dynamicsClientPlayerMotionCount - 1; i >= 0; i--)
                {
                    var dynamicsClientServerTime = dynamicsClientPlayerMotionTimeDynamicBuffer[i];
                    if(dynamicsClientServerTime.PhysicsTimeWhenMessageSendMs <= currentPhysicsTimeMs)
                    {
                        extrapolationId = i;
                        break;
                    }
                    interpolationId = i;
                }

                // The chosen indices and the time-ahead are written every step, including -1 when
                // a case does not apply.
                dynamicsClientPlayerComponentData.InterpolationId = interpolationId;
                dynamicsClientPlayerComponentData.ExtrapolationId = extrapolationId;

                dynamicsClientPlayerComponentData.FixedTimeAhead = timeAhead;

                // Interpolation branch: a newer message exists, so the pose is blended between two
                // known states, and no ground projection or local simulation is done.
                if (interpolationId >= 0)
                {
                    // The send interval of snapshot B sets how fast steering and engine speed
                    // converge in this branch.
                    var interpolationMsgSent = dynamicsClientPlayerMotionTimeDynamicBuffer[interpolationId];
                    float messageSendInterval = interpolationMsgSent.MessageSentTimeInterval;
                    // Per-step smoothing factor for steering and engine speed, capped at 0.5 so
                    // that one step never moves more than halfway to the target. Example: a 0.02 s
                    // step with a 0.1 s send interval gives 0.2. If the interval is 0, the
                    // division gives infinity and the cap yields 0.5.
                    float timeRatioToLerp = math.min(0.5f, fixedDeltaTime / messageSendInterval);


                    // Snapshot A is either the older network message or the car's current local
                    // state.
                    ulong messageSendTimeMsA = 0;
                    DynamicsClientPlayerMotion dynamicsClientPlayerMotionA;

                    if (extrapolationId >= 0)
                    {
                        // When an older message exists, A is that message, stamped with its own
                        // send time.
                        var extrapolationMsg = dynamicsClientPlayerMotionTimeDynamicBuffer[extrapolationId];

                        dynamicsClientPlayerMotionA = extrapolationMsg.DynamicsClientPlayerMotion;
                        messageSendTimeMsA = dynamicsClientPlayerMotionTimeDynamicBuffer[extrapolationId].PhysicsTimeWhenMessageSendMs;
                                                                                                       
                    }
                    else
                    {
                        // The local must be definitely assigned before FillFrom can be called on
                        // it, so it is first set to default.
                        dynamicsClientPlayerMotionA = default;
                        dynamicsClientPlayerMotionA.FillFrom(   dynamicsComponentData.NativeVehicleDynamics, 
                                                                    dynamicsInfosComponentData.NativeVehicleDynamicsInfos,
                                                                    carDynamicsComponentData.NativeCarDynamics.NativeGearBox,
                                                                    carDynamicsComponentData.NativeCarDynamics.NativeEngine);
                        // With no older snapshot, the car's current local state serves as snapshot
                        // A, stamped one fixed step before now. This keeps A earlier than B, so
                        // the interpolation range is not empty.
                        messageSendTimeMsA = currentPhysicsTimeMs - fixedDeltaTimeMs;
                    }

                    // By the backward walk, B is always the earliest snapshot stamped after the
                    // displayed time.
                    var dynamicsClientPlayerMotionMsgB = dynamicsClientPlayerMotionTimeDynamicBuffer[interpolationId];
                    var messageSendTimeMsB = dynamicsClientPlayerMotionMsgB.PhysicsTimeWhenMessageSendMs;


                    // Interpolation factor between snapshot A and snapshot B at the current
                    // extrapolation time. It is clamped so a time outside [A, B] never overshoots
                    // either snapshot. Example: A at 1000 ms, B at 1100 ms and now 1025 ms give
                    // 0.25.
                    float alphaForMotionLerp = math.clamp(math.unlerp(messageSendTimeMsA, messageSendTimeMsB, currentPhysicsTimeMs), 0.0f, 1.0f);

                    // Latency here is the age of snapshot A relative to the displayed time.
                    dynamicsClientPlayerComponentData.Latency = (currentPhysicsTimeMs - messageSendTimeMsA) * Constants.MSToS;


                    // Lerp fills this value from A and B at alphaForMotionLerp. Every field used
                    // below in this branch is read from the result.
                    var lerpDynamicsClientPlayerMotion = default(DynamicsClientPlayerMotion);
                    lerpDynamicsClientPlayerMotion.Lerp(dynamicsClientPlayerMotionA, dynamicsClientPlayerMotionMsgB.DynamicsClientPlayerMotion, alphaForMotionLerp);


                    // Only the blended position and rotation form the target. Any velocities
                    // stored in the snapshots are not used in this branch.
                    var rigidBodyTransformFromDynamicsOnServer = new RigidTransform { pos = lerpDynamicsClientPlayerMotion.LiteMotion.Position, rot = lerpDynamicsClientPlayerMotion.LiteMotion.Rotation };


                    // Converts the target pose into the linear and angular velocity that bring the
                    // body there in one step, so the physics step moves the car rather than the
                    // code teleporting it.
                    physicsWorld.CalculateVelocityToTarget( dynamicsComponentData.NativeVehicleDynamics.RigidBodyIndex,
                                                                    rigidBodyTransformFromDynamicsOnServer,
                                                                    frequency,
                                                                    out float3 linearVelocity,
                                                                    out float3 angularVelocity);

                    
                    // Steering converges gradually. Example: with timeRatioToLerp 0.2, a current
                    // angle of 0 and a target of 10, this step gives 2 and the next gives 3.6.
                    dynamicsClientPlayerComponentData.SteeringControlAngle = math.lerp( dynamicsClientPlayerComponentData.SteeringControlAngle,
                                                                                                                                        lerpDynamicsClientPlayerMotion.SteeringControlAngle,
                                                                                                                                        timeRatioToLerp);

                    // The smoothed angle, not the raw snapshot angle, is what drives the car's
                    // steering.
                    carDynamicsComponentData.NativeCarDynamics.OverrideSteeringControl( ref dynamicsComponentData.NativeVehicleDynamics, 
                                                                                            dynamicsClientPlayerComponentData.SteeringControlAngle);

                                                                                   

                    // The linear velocity is stored as returned, so the coming physics step
                    // carries the body to the blended pose.
                    dynamicsComponentData.NativeVehicleDynamics.Velocity = linearVelocity;
                    // The angular velocity returned by the target computation is stored through
                    // the local-space setter, as in the extrapolation branch.
                    dynamicsComponentData.NativeVehicleDynamics.SetLocalAngularVelocity(angularVelocity);

                    // Engine speed is smoothed like steering and kept on the component, so the
                    // next step continues from the smoothed value.
                    var nativeEngine = carDynamicsComponentData.NativeCarDynamics.NativeEngine;
                    dynamicsClientPlayerComponentData.EngineVelocity = math.lerp(dynamicsClientPlayerComponentData.EngineVelocity, lerpDynamicsClientPlayerMotion.EngineVelocity, timeRatioToLerp);
                    nativeEngine.Velocity = dynamicsClientPlayerComponentData.EngineVelocity;
                    carDynamicsComponentData.NativeCarDynamics.NativeEngine = nativeEngine;

                    // Braking is all or nothing: an active braking flag in the blended snapshot
                    // gives full brake, otherwise none.
                    var nativeBrakingControl = dynamicsComponentData.NativeVehicleDynamics.BrakingControl;
                    if(lerpDynamicsClientPlayerMotion.IsBrakingControlActive)
                    {
                        nativeBrakingControl.Position = 1.0f;
                    }
                    else
                    {
                        nativeBrakingControl.Position = 0.0f;
                    }
                    dynamicsComponentData.NativeVehicleDynamics.BrakingControl = nativeBrakingControl;

                    // The gear is taken from the blended snapshot directly, with no smoothing.
                    var gearBox = carDynamicsComponentData.NativeCarDynamics.NativeGearBox;
                    gearBox.RatioId = lerpDynamicsClientPlayerMotion.GearBoxRatioId;
                    carDynamicsComponentData.NativeCarDynamics.NativeGearBox = gearBox;


                    // Wheel rotation is recomputed from the newly assigned body velocities, so
                    // this must run after the velocity is set.
                    UpdateAxlesRotationFromVelocities(fixedDeltaTime, ref carDynamicsComponentData.NativeCarDynamics, dynamicsComponentData.NativeVehicleDynamics);
                    // Runs after the axle update, on the dynamics just written.
                    carDynamicsComponentData.NativeCarDynamics.PostApplyMotion(ref dynamicsComponentData.NativeVehicleDynamics);

                    // Returning here keeps the extrapolation branch from also running on the same
                    // step.
                    return;
                }

                // Extrapolation branch: only messages older than the displayed time exist, so
                // motion is predicted forward from the latest one.
                if (extrapolationId >= 0)
                {
                    // extrapolationMsg and dynamicsClientPlayerMotionMsgF below read the same
                    // buffer element: the newest message at or before the displayed time.
                    var extrapolationMsg = dynamicsClientPlayerMotionTimeDynamicBuffer[extrapolationId];

                    float messageSendInterval = extrapolationMsg.MessageSentTimeInterval;
                    // Starting value of the ground pull, before latency and distance to the ground
                    // raise it.
                    float extrapolationFactorAhead = defaultExtrapolationRatio;

                    var dynamicsClientPlayerMotionMsgF = dynamicsClientPlayerMotionTimeDynamicBuffer[extrapolationId];
                    // Raw latency for this message, computed with the time-ahead in milliseconds.
                    var latencyMeasured = dynamicsClientPlayerMotionMsgF.ComputeLatency(timeAheadMs);

                    // Measured latency is smoothed with a 1% per-step weight, so a single late
                    // message barely moves it. Example: old 0.1 s and measured 0.2 s give 0.101 s.
                    var latency = math.lerp(dynamicsClientPlayerComponentData.Latency, latencyMeasured, 0.01f);
                    dynamicsClientPlayerComponentData.Latency = latency;

                    // Steps elapsed since the message was received, from the car's frame counter
                    // and the frame recorded with the message. Example: counter 105 and message
                    // frame 100 give 5, less one is 4, and 4 steps of 0.02 s give 0.08 s.
                    var currentFrameCount = dynamicsComponentData.NativeVehicleDynamics.FrameCount;
                    var frameCount = dynamicsClientPlayerMotionTimeDynamicBuffer[extrapolationId].FrameCount;
                    var frameDifference = currentFrameCount - frameCount;
                    // One frame of difference counts as no elapsed time, and the result never goes
                    // below zero.
                    frameDifference = math.max(0, frameDifference - 1);
                    var timeSinceReceivedMessage = frameDifference * fixedDeltaTime;
                    dynamicsClientPlayerComponentData.TimeSinceReceivedMessage = timeSinceReceivedMessage;

                    var dynamicsClientPlayerMotion = dynamicsClientPlayerMotionTimeDynamicBuffer[extrapolationId].DynamicsClientPlayerMotion;

                    // Both ratios stay at 1 when the message sets NoExtrapolationRatio, so the
                    // rotation then moves all the way to the extrapolated rotation.
                    float extrapolationRatio = 1.0f;
                    float groundExtrapolationRatio = 1.0f;

                    if(!dynamicsClientPlayerMotion.NoExtrapolationRatio)
                    {
                        extrapolationRatio = defaultExtrapolationRatio;
                        // Ground ratio falls from 1 at a latency of one send interval to 0 at ten
                        // intervals. It is clamped below at 0.1, the ground distance constant
                        // reused as a floor. Example: a 0.1 s interval at 0.55 s latency gives
                        // 0.5.
                        groundExtrapolationRatio = math.unlerp(messageSendInterval * 10.0f, messageSendInterval, latency);
                        groundExtrapolationRatio = math.clamp(groundExtrapolationRatio, DISTANCE_MAX_FROM_GROUND_ALOWED, 1.0f);
                    }

                    // Example: a default ratio of 0.5 and a ground ratio of 0.5 give 0.25, the
                    // slerp weight toward the extrapolated rotation.
                    float finalExtrapolationRatio = extrapolationRatio * groundExtrapolationRatio;

                    // Total prediction horizon: smoothed latency plus time since receipt. Example:
                    // 0.1 s plus 0.08 s gives 0.18 s.
                    float timeToExtrapolate = latency + timeSinceReceivedMessage;
                    
                    // The vertical-only change below is applied to liteMotion, which then feeds
                    // both the rotation and the position predictions.
                    var liteMotion = dynamicsClientPlayerMotion.LiteMotion;

                    // At high latency only the vertical component of the angular velocity is kept,
                    // so pitch and roll are not extrapolated far ahead.
                    if (latency > minBadLatency)
                    {
                        liteMotion.AngularVelocity = liteMotion.GetAngularVelocityVertical();
                    }

                    // The rotation target is the snapshot rotation advanced over the horizon. It
                    // is reached only partly, through finalExtrapolationRatio.
                    var rotationWhileNotReceivedMessage = (quaternion)liteMotion.ExtrapolateRotation(timeToExtrapolate, float3.zero);

                    // Aims at where the sender should be one send interval (plus a smoothing
                    // margin) later. The velocity below covers that distance from the position
                    // recorded on receipt over the same total time.
                    var predictedPositionForNextIfExtrapolationContinue = (float3)liteMotion.ExtrapolatePosition(timeToExtrapolate + messageSendInterval + durationToAddToExtrapolationToSmoothMovement, float3.zero);
                    // The displacement is measured from the position recorded when the message was
                    // received, not from the car's current position.
                    var differencePositionBetweenTwoFrame = predictedPositionForNextIfExtrapolationContinue - dynamicsClientPlayerMotionMsgF.PositionWhenReceivedMessage;

                    var velocityLocalPlayer = float3.zero;
                    // A zero displacement leaves the velocity at zero, which also avoids dividing
                    // by a zero duration.
                    if(math.lengthsq(differencePositionBetweenTwoFrame) > 0.0f)
                    {
                        // Example: 3 m over 0.18 + 0.1 + 0.02 = 0.3 s gives 10 m/s.
                        velocityLocalPlayer = differencePositionBetweenTwoFrame / (timeToExtrapolate + messageSendInterval + durationToAddToExtrapolationToSmoothMovement);
                    }

                    // Over one send interval after receipt, the velocity blends from the velocity
                    // at receipt to the predicted velocity. After that it stays on the prediction.
                    float lerpVelocityAlpha = math.min(1.0f, math.unlerp(0.0f, messageSendInterval, timeSinceReceivedMessage));
                    // Example: a 0.1 s interval with 0.05 s since receipt gives alpha 0.5, halfway
                    // between the velocity at receipt and the predicted velocity.
                    var velocity = math.lerp(dynamicsClientPlayerMotionMsgF.VelocityWhenReceivedMessage, velocityLocalPlayer, lerpVelocityAlpha);

                    // The new position is the current body position advanced one fixed step at the
                    // blended velocity. The car keeps moving smoothly instead of jumping to the
                    // predicted point.
                    float3 position = dynamicsComponentData.NativeVehicleDynamics.Position + velocity * fixedDeltaTime;
                    // Rotation moves from the current body rotation toward the prediction by
                    // finalExtrapolationRatio each step.
                    quaternion rotation = math.slerp(dynamicsComponentData.NativeVehicleDynamics.Rotation, rotationWhileNotReceivedMessage, finalExtrapolationRatio);

                    // Unit scale. The matrix supplies the axis vectors and places the axle contact
                    // points in world space.
                    float4x4 matrixPositionRotation = float4x4.TRS(position, rotation, new float3(1.0f));
                    // Column 2 of the matrix is taken as the local up axis and column 1 as the
                    // forward axis. This axis convention is what the ground test below relies on.
                    float3 up = new float3(matrixPositionRotation.c2.x, matrixPositionRotation.c2.y, matrixPositionRotation.c2.z);
                    float3 forward = new float3(matrixPositionRotation.c1.x, matrixPositionRotation.c1.y, matrixPositionRotation.c1.z);

                    // Ground projection keeps the extrapolated car on the averaged ground plane
                    // under its wheels.
                    if (!dynamicsClientPlayerMotion.NoGroundExtrapolation)
                    {
                        // The body target is kept this clearance above the averaged ground plane,
                        // along its normal.
                        float groundClearance = dynamicsComponentData.NativeVehicleDynamics.GroundClearanceDefault;
                        var averageGround = carDynamicsComponentData.NativeCarDynamics.ComputeAverageGround(in dynamicsComponentData.NativeVehicleDynamics);
                        var normaledGroundClearance = (float3)averageGround.normal * groundClearance;
                        // The clearance is removed along the normal, so the plane projection is
                        // done at ground level. It is added back when the target position is
                        // built.
                        var positionAggregateGroundClearance = position - normaledGroundClearance;
                        var closestPlayerPointOnAverageGround = (float3)averageGround.ClosestPointOnPlane(positionAggregateGroundClearance);
                        // Lean target built by MathUtils.LookRotationKeepUp from the current up
                        // axis and the ground normal. It is used only when the alignment test
                        // below passes.
                        var rotationLeanWithGround = MathUtils.LookRotationKeepUp(up, averageGround.normal);

                        // Ground pull grows from the default ratio toward the maximum smoothing
                        // ratio as latency rises from half of minBadLatency to minBadLatency.
                        float lerpGroundFactorFromLatency = math.clamp(math.unlerp(minBadLatency * 0.5f, minBadLatency, latency), 0.0f, 1.0f);
                        // Example: with minBadLatency 0.4 s and a latency of 0.3 s, unlerp(0.2,
                        // 0.4, 0.3) is 0.5, so the pull lies halfway between the default and the
                        // maximum.
                        float groundTransFactor = math.lerp(extrapolationFactorAhead, maxGroundRatiosmoothing, lerpGroundFactorFromLatency);

                        var frontAxle = carDynamicsComponentData.NativeCarDynamics.NativeFrontAxle;
                        // Approximate wheel contact points in local space. They are turned into
                        // world points with the new pose matrix just below.
                        float3 frontLocal = frontAxle.ComputeApproximateContactLocalPosition(in dynamicsComponentData.NativeVehicleDynamics);
                        var rearAxle = carDynamicsComponentData.NativeCarDynamics.NativeRearAxle;
                        float3 rearLocal = rearAxle.ComputeApproximateContactLocalPosition(in dynamicsComponentData.NativeVehicleDynamics);
                        float3 frontCenter = MathUtils.GetRelativePosition(matrixPositionRotation, frontLocal);
                        float3 rearCenter = MathUtils.GetRelativePosition(matrixPositionRotation, rearLocal);
                        // Largest absolute distance to the plane among the lowered body point and
                        // the two contact points.
                        float maxDist = math.max(math.abs(averageGround.GetDistanceToPoint(positionAggregateGroundClearance)), math.abs(averageGround.GetDistanceToPoint(frontCenter)));
                        maxDist = math.max(maxDist, math.abs(averageGround.GetDistanceToPoint(rearCenter)));
                        // The pull also rises toward the maximum as the farthest of the body,
                        // front contact and rear contact moves from 0.1 m to 0.2 m off the plane.
                        float lerpGroundFactorFromSmoothing = math.clamp(math.unlerp(DISTANCE_MAX_FROM_GROUND_ALOWED, 0.2f, maxDist), 0.0f, 1.0f);
                        // Example: a largest distance of 0.15 gives 0.5, which moves the pull
                        // halfway from its latency-based value to the maximum.
                        groundTransFactor = math.lerp(groundTransFactor, maxGroundRatiosmoothing, lerpGroundFactorFromSmoothing);

                        // Within 0.1 m of the ground-clearance position the car is left as it is,
                        // so small bumps do not cause jitter.
                        if(math.lengthsq((closestPlayerPointOnAverageGround + normaledGroundClearance) - position) > DISTANCE_MAX_FROM_GROUND_ALOWED_SQUARE)
                        {
                            // The position is pulled only part of the way toward the ground target
                            // each step, by groundTransFactor. It lands exactly on the target only
                            // when the factor is 1.
                            position = math.lerp(position, closestPlayerPointOnAverageGround + normaledGroundClearance, groundTransFactor);
                        }

                        // The dot product of the ground normal with the axis taken as forward is
                        // used as an alignment measure.
                        var angle = math.dot(averageGround.normal, forward);

                        // At or below 0.996 alignment, rotation starts leaning toward the ground.
                        // The lean reaches the maximum smoothing ratio at 0.94 and beyond.
                        if (angle <= ANGLE_MAX_FROM_GROUND_NORMAL_TO_BEGIN_PROJECTION)
                        {
                            float lerpGroundLeanFactor = math.clamp(math.unlerp(ANGLE_MAX_FROM_GROUND_NORMAL_TO_BEGIN_PROJECTION, ANGLE_MAX_FROM_GROUND_NORMAL_TO_END_PROJECTION, angle), 0.0f, 1.0f);
                            float groundLeanFactor = math.lerp(0.0f, maxGroundRatiosmoothing, lerpGroundLeanFactor);
                            // Example: with a maximum smoothing ratio of 0.4, an alignment of 0.94
                            // or lower slerps 0.4 of the way toward the lean target each step.
                            rotation = math.slerp(rotation, rotationLeanWithGround, groundLeanFactor);
                        }
                    }

                    // Holds the extrapolated pose, ground-corrected when projection ran.
                    var rigidBodyTransformFromDynamicsOnServer = new RigidTransform { pos = position, rot = rotation };

                    // The velocities computed here are the network targets. After a collision they
                    // are blended with the local simulation below.
                    physicsWorld.CalculateVelocityToTarget( dynamicsComponentData.NativeVehicleDynamics.RigidBodyIndex,
                                                                    rigidBodyTransformFromDynamicsOnServer,
                                                                    frequency,
                                                                    out float3 linearVelocity,
                                                                    out float3 angularVelocity);


                    // Unlike the interpolation branch, steering converges at the fixed default
                    // ratio, not at a ratio derived from the send interval.
                    dynamicsClientPlayerComponentData.SteeringControlAngle = math.lerp( dynamicsClientPlayerComponentData.SteeringControlAngle,
                                                                                                                                        dynamicsClientPlayerMotion.SteeringControlAngle,
                                                                                                                                        defaultExtrapolationRatio);

                    carDynamicsComponentData.NativeCarDynamics.OverrideSteeringControl( ref dynamicsComponentData.NativeVehicleDynamics,
                                                                                            dynamicsClientPlayerComponentData.SteeringControlAngle);

                    var nativeEngine = carDynamicsComponentData.NativeCarDynamics.NativeEngine;

                    var nativeBrakingControl = dynamicsComponentData.NativeVehicleDynamics.BrakingControl;
                    // While braking, throttle is forced to zero. Otherwise it is set to full.
                    if (dynamicsClientPlayerMotion.IsBrakingControlActive)
                    {
                        nativeBrakingControl.Position = 1.0f;
                        nativeEngine.ControlPosition = 0;
                    }
                    else
                    {
                        nativeBrakingControl.Position = 0.0f;
                        nativeEngine.ControlPosition = 1.0f;
                    }

                    // The handbrake position is set together with the current longitudinal speed,
                    // taken as an absolute value and scaled by Constants.MpsToKmph.
                    if (dynamicsClientPlayerMotion.IsHandbrakingControlActive)
                    {
                        nativeBrakingControl.SetHandbrakePosition(1.0f, math.abs(dynamicsComponentData.NativeVehicleDynamics.LongitudinalVelocity) * Constants.MpsToKmph);
                    }
                    else
                    {
                        nativeBrakingControl.SetHandbrakePosition(0.0f, math.abs(dynamicsComponentData.NativeVehicleDynamics.LongitudinalVelocity) * Constants.MpsToKmph);
                    }

                    dynamicsComponentData.NativeVehicleDynamics.BrakingControl = nativeBrakingControl;

                    // Engine speed is smoothed at the default ratio and kept on the component, so
                    // later steps continue from it.
                    dynamicsClientPlayerComponentData.EngineVelocity = math.lerp(dynamicsClientPlayerComponentData.EngineVelocity, dynamicsClientPlayerMotion.EngineVelocity, defaultExtrapolationRatio);
                    nativeEngine.Velocity = dynamicsClientPlayerComponentData.EngineVelocity;

                    // At idle engine speed throttle is cleared, overriding the full value set
                    // above.
                    if(nativeEngine.IsAtIdleVelocity)
                    {
                        nativeEngine.ControlPosition = 0;
                    }

                    // Called once throttle, speed and the idle check are final, and before the
                    // engine is assigned back to the car.
                    nativeEngine.PostSetMotion(ref dynamicsComponentData.NativeVehicleDynamics);

                    carDynamicsComponentData.NativeCarDynamics.NativeEngine = nativeEngine;

                    // As in interpolation, the gear comes straight from the message with no
                    // smoothing.
                    var gearBox = carDynamicsComponentData.NativeCarDynamics.NativeGearBox;
                    gearBox.RatioId = dynamicsClientPlayerMotion.GearBoxRatioId;
                    carDynamicsComponentData.NativeCarDynamics.NativeGearBox = gearBox;

                    var clutch = carDynamicsComponentData.NativeCarDynamics.NativeClutch;
                    // The clutch is set to position 0 on every extrapolated step.
                    clutch.OverwritePosition(0, 0);
                    carDynamicsComponentData.NativeCarDynamics.NativeClutch = clutch;

                    // For a while after a collision, the car is simulated locally so that it
                    // reacts to contacts. The resulting velocity is then blended back toward the
                    // network target.
                    if (dynamicsClientPlayerComponentData.DurationWithoutCollision <= collisionDurationNetworkRestored)
                    {
                        //Do Simulation without updating velocity because we want to continue to stay close of dynamics network
                        //We need simulation because we want to collide the car if it collide something

                        var dynamicsBuffer = new DynamicBuffer<CollisionEventArgs>();

                        // The local update uses the physics world and changes
                        // NativeVehicleDynamics.Velocity. That value is read below as the
                        // simulated side of the blend.
                        carDynamicsComponentData.NativeCarDynamics.Update(  ref dynamicsComponentData.NativeVehicleDynamics,
                                                                                dynamicsBuffer, 
                                                                                fixedDeltaTime, 
                                                                                physicsWorld, 
                                                                                true, 
                                                                                false);

                        // Weight of the network velocity. It is minRatioFromNetworkDuringCollision
                        // up to the ignored duration, then rises to 1 at the restored duration.
                        // Example: with 0.2 s and 1.0 s, at 0.6 s the weight is 0.5, unless the
                        // minimum is higher.
                        float ratioDurationWithoutCollision = math.clamp(math.unlerp(collisionDurationNetworkIgnored, collisionDurationNetworkRestored, dynamicsClientPlayerComponentData.DurationWithoutCollision), minRatioFromNetworkDuringCollision, 1.0f);
                        // Example: a weight of 0.25 keeps 75% of the simulated velocity and takes
                        // 25% of the network target.
                        linearVelocity = math.lerp(dynamicsComponentData.NativeVehicleDynamics.Velocity, linearVelocity, ratioDurationWithoutCollision);
                        // Angular velocity is read through the local-space getter, so both sides
                        // of the blend are in the space expected by the setter below.
                        angularVelocity = math.lerp(dynamicsComponentData.NativeVehicleDynamics.GetLocalAngularVelocity(), angularVelocity, ratioDurationWithoutCollision);
                    }

                    // Both branches end by writing the velocities and then refreshing the axles
                    // and post-motion state in this order.
                    dynamicsComponentData.NativeVehicleDynamics.Velocity = linearVelocity;
                    dynamicsComponentData.NativeVehicleDynamics.SetLocalAngularVelocity(angularVelocity);

                    // The axles follow the final velocities, blended with the local simulation
                    // when that ran.
                    UpdateAxlesRotationFromVelocities(fixedDeltaTime, ref carDynamicsComponentData.NativeCarDynamics, dynamicsComponentData.NativeVehicleDynamics);
                    carDynamicsComponentData.NativeCarDynamics.PostApplyMotion(ref dynamicsComponentData.NativeVehicleDynamics);
                }
            }

            //---------------------------------------------------------------------

            public void Execute(in ArchetypeChunk chunk, int batchIndex,
                bool useEnabledMask,
                in v128 chunkEnabledMask)
            {
                // Pointer to the chunk's CarDynamicsComponentData array. This pointer and the
                // three below are indexed by the entity's position in the chunk.
                var localToWorldPtr = Unity.Entities.Internal.InternalCompilerInterface.UnsafeGetChunkNativeArrayIntPtr(chunk, ref __carDynamicsComponentDataTypeHandle);
                var dynamicsClientPlayerComponentDataPtr = Unity.Entities.Internal.InternalCompilerInterface.UnsafeGetChunkNativeArrayIntPtr(chunk, ref __dynamicsClientPlayerComponentDataTypeHandle);
                var dynamicsComponentDataPtr = Unity.Entities.Internal.InternalCompilerInterface.UnsafeGetChunkNativeArrayIntPtr(chunk, ref __dynamicsComponentDataTypeHandle);
                var dynamicsInfosComponentDataPtr = Unity.Entities.Internal.InternalCompilerInterface.UnsafeGetChunkNativeArrayIntPtr(chunk, ref __dynamicsInfosComponentDataTypeHandle);
                // Buffer accessors return each entity's own DynamicBuffer when indexed with the
                // same position.
                var dynamicsClientPlayerDebugBufferDataBufferAccessor = chunk.GetBufferAccessor(ref __dynamicsClientPlayerDebugBufferDataBufferTypeHandle);
                var dynamicsClientPlayerMotionTimeDynamicBufferAccessor = chunk.GetBufferAccessor(ref __dynamicsClientPlayerMotionTimeDynamicBufferTypeHandle);
                var statefulCollisionEventAccessor = chunk.GetBufferAccessor(ref __statefulCollisionEventTypeHandle);
                int chunkEntityCount = chunk.Count;

                // Without an enabled mask, every entity in the chunk is processed in order.
                if (!useEnabledMask)
                {
                    for (int i = 0; i < chunkEntityCount; i++)
                    {
                        OriginalLambdaBody( ref Unity.Entities.Internal.InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<CarDynamicsComponentData>(localToWorldPtr, i),
                                            ref Unity.Entities.Internal.InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<DynamicsClientPlayerComponentData>(dynamicsClientPlayerComponentDataPtr, i),
                                            ref Unity.Entities.Internal.InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<VehicleDynamicsComponentData>(dynamicsComponentDataPtr, i),
                                            ref Unity.Entities.Internal.InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<VehicleDynamicsInfosComponentData>(dynamicsInfosComponentDataPtr, i),
                                            dynamicsClientPlayerDebugBufferDataBufferAccessor[i],
                                            dynamicsClientPlayerMotionTimeDynamicBufferAccessor[i],
                                            statefulCollisionEventAccessor[i]);
                    }
                }
                else
                {
                    // Manually inlined V128 bit iteration to reduce code bloat from this method
                    if (math.countbits(chunkEnabledMask.ULong0 ^ (chunkEnabledMask.ULong0 << 1)) +
                        math.countbits(chunkEnabledMask.ULong1 ^ (chunkEnabledMask.ULong1 << 1)) - 1 <= 4)
                    {
                        // Taken when the two mask halves show few changes between neighbouring
                        // bits, meaning the enabled entities form a few contiguous runs. Each call
                        // returns the next run at or after i, and the search resumes at its end.
                        int i = 0;
                        while (Unity.Entities.Internal.InternalCompilerInterface.UnsafeTryGetNextEnabledBitRange(chunkEnabledMask, i, out int rangeBegin, out int rangeEnd))
                        {
                            i = rangeEnd;
                            for (int index = rangeBegin; index < rangeEnd; ++index)
                            {
                                OriginalLambdaBody( ref Unity.Entities.Internal.InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<CarDynamicsComponentData>(localToWorldPtr, index),
                                                    ref Unity.Entities.Internal.InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<DynamicsClientPlayerComponentData>(dynamicsClientPlayerComponentDataPtr, index),
                                                    ref Unity.Entities.Internal.InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<VehicleDynamicsComponentData>(dynamicsComponentDataPtr, index),
                                                    ref Unity.Entities.Internal.InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<VehicleDynamicsInfosComponentData>(dynamicsInfosComponentDataPtr, index),
                                                    dynamicsClientPlayerDebugBufferDataBufferAccessor[index],
                                                    dynamicsClientPlayerMotionTimeDynamicBufferAccessor[index],
                                                    statefulCollisionEventAccessor[index]);
                            }
                        }
                    }
                    else
                    {
                        // Otherwise every bit is tested one by one. The first 64-bit half covers
                        // indices 0 to 63, capped at the chunk's entity count.
                        ulong chunk0 = chunkEnabledMask.ULong0;
                        for (int i = 0, count = math.min(64, chunkEntityCount); i < count; ++i, chunk0 >>= 1)
                        {
                            if ((chunk0 & 1) == 0)
                                continue;
                            OriginalLambdaBody( ref Unity.Entities.Internal.InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<CarDynamicsComponentData>(localToWorldPtr, i),
                                                ref Unity.Entities.Internal.InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<DynamicsClientPlayerComponentData>(dynamicsClientPlayerComponentDataPtr, i),
                                                ref Unity.Entities.Internal.InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<VehicleDynamicsComponentData>(dynamicsComponentDataPtr, i),
                                                ref Unity.Entities.Internal.InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<VehicleDynamicsInfosComponentData>(dynamicsInfosComponentDataPtr, i),
                                                dynamicsClientPlayerDebugBufferDataBufferAccessor[i],
                                                dynamicsClientPlayerMotionTimeDynamicBufferAccessor[i],
                                                statefulCollisionEventAccessor[i]);
                        }

                        ulong chunk1 = chunkEnabledMask.ULong1;
                        // The second 64-bit half covers entity indices 64 and above.
                        for (int i = 64, count = chunkEntityCount; i < count; ++i, chunk1 >>= 1)
                        {
                            if ((chunk1 & 1) == 0)
                                continue;
                            OriginalLambdaBody( ref Unity.Entities.Internal.InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<CarDynamicsComponentData>(localToWorldPtr, i),
                                                ref Unity.Entities.Internal.InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<DynamicsClientPlayerComponentData>(dynamicsClientPlayerComponentDataPtr, i),
                                                ref Unity.Entities.Internal.InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<VehicleDynamicsComponentData>(dynamicsComponentDataPtr, i),
                                                ref Unity.Entities.Internal.InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<VehicleDynamicsInfosComponentData>(dynamicsInfosComponentDataPtr, i),
                                                dynamicsClientPlayerDebugBufferDataBufferAccessor[i],
                                                dynamicsClientPlayerMotionTimeDynamicBufferAccessor[i],
                                                statefulCollisionEventAccessor[i]);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Holds one handle per component and buffer the job touches. The motion-time and collision
        /// handles are read-only; the rest are writable.
        /// </summary>
        private struct TypeHandle
        {
            public ComponentTypeHandle<CarDynamicsComponentData> __Drasario_Vehicle_DOTS_CarDynamicsComponentData_RW_ComponentTypeHandle;
            public ComponentTypeHandle<DynamicsClientPlayerComponentData> __Drasario_Vehicle_DOTS_DynamicsClientPlayerComponentData_RW_ComponentTypeHandle;
            public ComponentTypeHandle<VehicleDynamicsComponentData> __Drasario_Vehicle_DOTS_VehicleDynamicsComponentData_RW_ComponentTypeHandle;
            public ComponentTypeHandle<VehicleDynamicsInfosComponentData> __Drasario_Vehicle_DOTS_VehicleDynamicsInfosComponentData_RW_ComponentTypeHandle;
            public BufferTypeHandle<DynamicsClientPlayerDebugBufferData> __Drasario_Vehicle_DynamicsClientPlayerDebugBufferData_RW_BufferTypeHandle;
            [ReadOnly]
            public BufferTypeHandle<DynamicsClientPlayerMotionTime> __Drasario_Vehicle_DynamicsClientPlayerMotionTime_RO_BufferTypeHandle;
            [ReadOnly]
            public BufferTypeHandle<Drasario.Physics.DOTS.StatefulCollisionEvent> __Drasario_Physics_DOTS_StatefulCollisionEvent_RO_BufferTypeHandle;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public void __AssignHandles(ref global::Unity.Entities.SystemState state)
            {
                // false requests write access and true read-only. This matches the query, which
                // declares the first five types with WithAllRW.
                __Drasario_Vehicle_DOTS_CarDynamicsComponentData_RW_ComponentTypeHandle = state.GetComponentTypeHandle<CarDynamicsComponentData>(false);
                __Drasario_Vehicle_DOTS_DynamicsClientPlayerComponentData_RW_ComponentTypeHandle = state.GetComponentTypeHandle<DynamicsClientPlayerComponentData>(false);
                __Drasario_Vehicle_DOTS_VehicleDynamicsComponentData_RW_ComponentTypeHandle = state.GetComponentTypeHandle<VehicleDynamicsComponentData>(false);
                __Drasario_Vehicle_DOTS_VehicleDynamicsInfosComponentData_RW_ComponentTypeHandle = state.GetComponentTypeHandle<VehicleDynamicsInfosComponentData>(false);
                __Drasario_Vehicle_DynamicsClientPlayerDebugBufferData_RW_BufferTypeHandle = state.GetBufferTypeHandle<DynamicsClientPlayerDebugBufferData>(false);
                __Drasario_Vehicle_DynamicsClientPlayerMotionTime_RO_BufferTypeHandle = state.GetBufferTypeHandle<DynamicsClientPlayerMotionTime>(true);
                __Drasario_Physics_DOTS_StatefulCollisionEvent_RO_BufferTypeHandle = state.GetBufferTypeHandle<Drasario.Physics.DOTS.StatefulCollisionEvent>(true);
            }
        }

        private TypeHandle __TypeHandle;
        /// <summary>
        /// Main query: cars with ActivateTag, the motion-time and collision buffers, and the five
        /// writable types.
        /// </summary>
        private EntityQuery __query_724584395_0;
        /// <summary>
        /// This query and the two below each look up one singleton: the physics world, the fixed
        /// step, and the physics time.
        /// </summary>
        private EntityQuery __query_724584395_1;
        private EntityQuery __query_724584395_2;
        private EntityQuery __query_724584395_3;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void __AssignQueries(ref SystemState state)
        {
            // One temporary builder is reused for all four queries, reset between them and
            // disposed at the end.
            var builder0 = new EntityQueryBuilder(Allocator.Temp);
            __query_724584395_0 = builder0
                .WithAll<DynamicsClientPlayerMotionTime>()
                .WithAll<Drasario.Physics.DOTS.StatefulCollisionEvent>()
                .WithAll<Drasario.DOTS.ActivateTag>()
                .WithAllRW<CarDynamicsComponentData>()
                .WithAllRW<DynamicsClientPlayerComponentData>()
                .WithAllRW<VehicleDynamicsComponentData>()
                .WithAllRW<VehicleDynamicsInfosComponentData>()
                .WithAllRW<DynamicsClientPlayerDebugBufferData>()
                .Build(ref state);
            builder0.Reset();
            // IncludeSystems lets the query also match singletons stored on system entities.
            __query_724584395_1 = builder0
                .WithAll<PhysicsWorldSingleton>()
                .WithOptions(EntityQueryOptions.IncludeSystems)
                .Build(ref state);
            builder0.Reset();
            __query_724584395_2 = builder0
                .WithAll<FixedDeltaTimeComponentData>()
                .WithOptions(EntityQueryOptions.IncludeSystems)
                .Build(ref state);
            builder0.Reset();
            __query_724584395_3 = builder0
                .WithAll<Drasario.Physics.DOTS.PhysicsTimeComponentData>()
                .WithOptions(EntityQueryOptions.IncludeSystems)
                .Build(ref state);
            builder0.Reset();
            builder0.Dispose();
        }

        /// <summary>
        /// Builds the queries and type handles once, at creation. Every OnUpdate relies on both.
        /// </summary>
        protected override void OnCreateForCompiler()
        {
            base.OnCreateForCompiler();
            __AssignQueries(ref CheckedStateRef);
            __TypeHandle.__AssignHandles(ref CheckedStateRef);
        }

        /// <summary>
        /// Preserve keeps this parameterless constructor from being stripped from the build.
        /// </summary>
        [global::UnityEngine.Scripting.PreserveAttribute]
        public DynamicsUpdateClientPlayerSystem()
        { }
    }
}

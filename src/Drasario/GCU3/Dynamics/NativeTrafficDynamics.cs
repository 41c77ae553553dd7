/*
 * Drives an AI traffic vehicle by queuing impulses on a shared NativeDynamics body. Init sets the
 * target speed and direction, sizes a low-pass filter for the direction, places the last collision
 * time outside the no-control window and sets the starting velocity. PreUpdate and PostSimulate
 * forward to the body, and PostSimulate also tracks continuous air time. Update first checks
 * whether a recent collision should zero the target speed, weaken steering and lateral damping, or
 * switch steering off. It then pushes longitudinal speed toward the target within the acceleration
 * limits, damps lateral speed and steers toward the filtered direction. Finally it applies the
 * impulses and derives pedal and steering outputs. Dispose releases the filter.
 */
using System;
using Drasario.Common;
using Drasario.Physics.DOTS;
using Drasario.DOTS;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;
using UnityEngine;

namespace Drasario
{
    namespace GCU3
    {
        namespace Dynamics
        {
            public struct NativeTrafficDynamics : IDisposable
            {
                /// <summary>
                /// Stored in m/s; Init converts from km/h.
                /// </summary>
                public float TargetLongitudinalVelocity;
                public float3 TargetDirection;
                /// <summary>
                /// Smoothed copy of TargetDirection that steering follows; released by Dispose.
                /// </summary>
                public Value3LowPassFilter FilteredTargetDirection;
                /// <summary>
                /// Compared with the body's ElapsedTime to decide whether the no-control window is
                /// still open.
                /// </summary>
                public float LastVehicleCollisionTime;
                public float3 NormalVelocityCorrectedLastFrame;
                /// <summary>
                /// Seconds of continuous air time, reset to zero on the first grounded step.
                /// </summary>
                public float CurrentAirTime;
                public float AngularVelocity;                   // angular velocity in radians per second
                public float EnginePedalPosition;               // 0 <=> Decceleration, 1 <=> Acceleration
                public float BrakingPedalPosition;              // 0 or 1
                public float SteeringPosition;                  // 1 <=> MaxAngularVelocity, -1 <=> -MaxAngularVelocity
                public PhysicsMaterialExtraInfosBlob PhysicsMaterialExtraInfosBlob;
                public bool IsTooLongInTheAir;

                public void Init(
                    ref Physics.Dynamics.NativeDynamics nativeDynamics,
                    TrafficDynamicsData trafficDynamicsData,
                    float targetLongitudinalVelocityInKmph = 0f,
                    float initialLongitudinalVelocityInKmph = 0f)
                {
                    TargetLongitudinalVelocity = targetLongitudinalVelocityInKmph * Constants.KmphToMps;
                    TargetDirection = nativeDynamics.Forward;
                    float deltaTime = BaseSceneSingleton<CommonDOTSManager, SingletonNotAutoCreatable>.Instance.FixedDeltaTime;
                    // Filter length in samples is ceil(SteeringLerpingTime / fixed step) with a
                    // minimum of 1: 0.5 s at 0.02 s gives 25, and 0 gives 1.
                    int filterSize = math.max(Mathf.CeilToInt(trafficDynamicsData.SteeringLerpingTime / deltaTime), 1);
                    FilteredTargetDirection = new Value3LowPassFilter(filterSize, nativeDynamics.Forward);

                    // Ends the no-control window at −1: with NoControlTimeSinceLastCollision 2
                    // this stores −3, and −3 + 2 = −1, so any elapsed time of 0 or more is outside
                    // the window. The later check reads the blob value, so both values must match
                    // for this to hold.
                    LastVehicleCollisionTime = -1f - trafficDynamicsData.NoControlTimeSinceLastCollision;

                    // Replaces the body's whole velocity, including any vertical part, with the
                    // initial speed along the forward direction.
                    nativeDynamics.Velocity = initialLongitudinalVelocityInKmph * Constants.KmphToMps * TargetDirection;
                    CurrentAirTime = 0f;
                    IsTooLongInTheAir = false;
                }

                public void Dispose()
                {
                    FilteredTargetDirection.Dispose();
                }

                internal void PreUpdate(
                    ref Physics.Dynamics.NativeDynamics nativeDynamics,
                    float deltaTime,
                    PhysicsWorld physicsWorld)
                {
                    nativeDynamics.PreUpdate(deltaTime, physicsWorld);
                }

                internal void Update(
                    ref Physics.Dynamics.NativeDynamics nativeDynamics,
                    in BlobAssetReference<Physics.Dynamics.DynamicsDataBlob> dynamicsDataBlobReference,
                    in BlobAssetReference<TrafficDynamicsDataBlob> trafficDynamicsDataBlobReference,
                    float deltaTime)
                {
                    // Defaults mean full steering, full lateral damping and steering enabled.
                    float steeringMultiplier = 1f;
                    float lateralImpulseMultiplier = 1f;
                    bool steeringMode = true;

                    float currentTime = nativeDynamics.ElapsedTime;
                    // Inclusive check, so a step exactly at the end of the window still counts as
                    // no-control.
                    if (currentTime <= LastVehicleCollisionTime + trafficDynamicsDataBlobReference.Value.NoControlTimeSinceLastCollision)
                    {
                        // Any strategy without a case here keeps the full-control defaults.
                        switch (trafficDynamicsDataBlobReference.Value.TrafficDynamicsControlStrategy)
                        {
                            case TrafficDynamicsControlStrategy.SlowDownVehicle:
                                if (trafficDynamicsDataBlobReference.Value.ForceDeccelerationOnCollision)
                                {
                                    // Stored in the field, so the zero target persists after the
                                    // window closes until something sets a new target.
                                    TargetLongitudinalVelocity = 0f;
                                }

                                // A reduction ratio of 0.3 gives a multiplier of 0.7.
                                steeringMultiplier = 1f - trafficDynamicsDataBlobReference.Value.SteeringReductionRatioOnCollision;
                                lateralImpulseMultiplier = 1f - trafficDynamicsDataBlobReference.Value.LateralVelocityReductionRatioOnCollision;
                                break;

                            case TrafficDynamicsControlStrategy.SlowDownVehicleAndIgnoreSteering:
                                if (trafficDynamicsDataBlobReference.Value.ForceDeccelerationOnCollision)
                                {
                                    TargetLongitudinalVelocity = 0f;
                                }

                                steeringMultiplier = 1f - trafficDynamicsDataBlobReference.Value.SteeringReductionRatioOnCollision;
                                lateralImpulseMultiplier = 1f - trafficDynamicsDataBlobReference.Value.LateralVelocityReductionRatioOnCollision;
                                // Turns off the steering block below for the rest of this step.
                                steeringMode = false;
                                break;
                        }
                    }

                    // This is the acceleration needed to reach the target speed in a single step,
                    // clamped between Decceleration and Acceleration. With a target of 20 m/s, a
                    // speed of 10 m/s, dt 0.02 and Acceleration 5, the raw 500 clamps to 5, which
                    // queues a 0.1 m/s change along Forward.
                    float longitudinalAcceleration = (TargetLongitudinalVelocity - nativeDynamics.LongitudinalVelocity) / deltaTime;
                    longitudinalAcceleration = math.clamp(longitudinalAcceleration, trafficDynamicsDataBlobReference.Value.Decceleration, trafficDynamicsDataBlobReference.Value.Acceleration);
                    nativeDynamics.AddImpulseFromVelocity(longitudinalAcceleration * deltaTime * nativeDynamics.Forward , dynamicsDataBlobReference);

                    // Stopping faster lateral movement that the natural physics one
                    float lateralVelocityLerpingValue = 1f;
                    if (trafficDynamicsDataBlobReference.Value.LateralStoppingTime > 0)
                    {
                        // Each step keeps the fraction ratio^(dt/T) of lateral speed, so after T
                        // seconds it has shrunk by the factor ratio, from MaxHorizontalSpeed down
                        // to the not-moving speed. With values 0.1/50 = 0.002, T 0.5 and dt 0.02,
                        // each step removes about 22%.
                        float radiusRatio = math.sqrt(dynamicsDataBlobReference.Value.MaxNotMovingSpeedSquare)
                                            / dynamicsDataBlobReference.Value.MaxHorizontalSpeed;
                        lateralVelocityLerpingValue = 1f - math.pow(radiusRatio, deltaTime / trafficDynamicsDataBlobReference.Value.LateralStoppingTime);
                    }

                    // When LateralStoppingTime is zero or less, the lerp value stays 1 and all
                    // lateral velocity is cancelled in one step, scaled only by the collision
                    // multiplier.
                    nativeDynamics.AddImpulseFromVelocity(-nativeDynamics.LateralVelocity * nativeDynamics.Right * lateralVelocityLerpingValue
                                        * lateralImpulseMultiplier, dynamicsDataBlobReference);

                    // The filter receives a sample every step, even when steering is off, so it
                    // has current samples once steering resumes.
                    FilteredTargetDirection.AddValue(TargetDirection, deltaTime);

                    if (steeringMode)
                    {
                        // Removes the component along the body's Up so steering stays in the
                        // body's plane; falls back to Forward when the result has zero length.
                        var goalDirection = math.normalizesafe(FilteredTargetDirection.FilteredValue -
                                    math.project(FilteredTargetDirection.FilteredValue, nativeDynamics.Up), nativeDynamics.Forward);

                        float cos = math.dot(goalDirection, nativeDynamics.Forward);

                        // Signed yaw error, positive toward Right. A goal 30° to the right (0.52
                        // rad) at dt 0.02 asks for 26 rad/s before clamping.
                        float angle = math.atan2(
                            math.dot(goalDirection, nativeDynamics.Right),
                            cos
                        );
                        // Only updated while steering is on, so SteeringPosition keeps the last
                        // value when steering is off.
                        AngularVelocity = math.clamp(angle / deltaTime, -trafficDynamicsDataBlobReference.Value.MaxAngularVelocity, trafficDynamicsDataBlobReference.Value.MaxAngularVelocity);

                        AddAxisAngularImpulseFromLocalAngularVelocity(ref nativeDynamics, dynamicsDataBlobReference, trafficDynamicsDataBlobReference,
                            Drasario.Common.Axis.Vertical, AngularVelocity, steeringMultiplier);
                    }

                    // All impulses queued during this step are applied here, after both the linear
                    // and the angular terms are added.
                    nativeDynamics.ApplyImpulse(dynamicsDataBlobReference);
                    nativeDynamics.ApplyAngularImpulse(dynamicsDataBlobReference);

                    // Maps Decceleration to 0 and Acceleration to 1. With −8 and 4, an
                    // acceleration of 0 gives 8/12 ≈ 0.67.
                    EnginePedalPosition = math.unlerp(trafficDynamicsDataBlobReference.Value.Decceleration, trafficDynamicsDataBlobReference.Value.Acceleration,
                                                longitudinalAcceleration);
                    // Brakes when decelerating harder than half the limit (below −4 for −8), or
                    // when holding a zero target without accelerating.
                    BrakingPedalPosition = longitudinalAcceleration < 0.5f * trafficDynamicsDataBlobReference.Value.Decceleration || 
                                                (longitudinalAcceleration <= 0f && TargetLongitudinalVelocity == 0f) ? 1f : 0f;
                    // Within −1 to 1 because AngularVelocity is clamped to MaxAngularVelocity.
                    SteeringPosition = AngularVelocity / trafficDynamicsDataBlobReference.Value.MaxAngularVelocity;
                }

                internal void PostSimulate(
                    ref Physics.Dynamics.NativeDynamics nativeDynamics,
                    float deltaTime,
                    in BlobAssetReference<Physics.Dynamics.DynamicsDataBlob> dynamicsDataBlobReference,
                    in BlobAssetReference<TrafficDynamicsDataBlob> trafficDynamicsDataBlobReference)
                {
                    nativeDynamics.PostSimulate(deltaTime, dynamicsDataBlobReference);

                    if (nativeDynamics.IsInTheAir)
                    {
                        CurrentAirTime += deltaTime;
                    }
                    else
                    {
                        CurrentAirTime = 0f;
                    }
                    // Strictly greater, so an air time exactly equal to AirTimeBeforeDespawn does
                    // not set the flag.
                    IsTooLongInTheAir = CurrentAirTime > trafficDynamicsDataBlobReference.Value.AirTimeBeforeDespawn;
                }

                private void AddAxisAngularImpulseFromLocalAngularVelocity(
                    ref Physics.Dynamics.NativeDynamics nativeDynamics,
                    in BlobAssetReference<Physics.Dynamics.DynamicsDataBlob> dynamicsDataBlobReference,
                    in BlobAssetReference<TrafficDynamicsDataBlob> trafficDynamicsDataBlobReference,
                    Drasario.Common.Axis localAxis,
                    float localAxisAngularSpeed,
                    float angularImpulseMultiplier)
                {
                    // Uses the enum value as the index into a float3, so Axis values must be 0 to
                    // 2.
                    int localAxisIndex = (int)localAxis;

                    float3 wishedLocalAngularVelocity = float3.zero;
                    // The multiplier is applied here and again on the angular term below, so that
                    // term scales with its square: 0.5 gives a quarter.
                    wishedLocalAngularVelocity[localAxisIndex] = angularImpulseMultiplier * (localAxisAngularSpeed - nativeDynamics.GetLocalAngularVelocity(localAxis));

                    // Scales the local velocity change by that axis's inertia component and
                    // converts it with the body's GetVector.
                    nativeDynamics.AngularImpulse += angularImpulseMultiplier * dynamicsDataBlobReference.Value.InertiaTensor[localAxisIndex] * nativeDynamics.GetVector(wishedLocalAngularVelocity);
                    // The velocity of the centre when rotating about the anchor is anchor × ω, so
                    // this makes the body turn about SteeringLocalAnchor rather than its own
                    // centre.
                    float3 localLinearVelocityForRotation = math.cross(trafficDynamicsDataBlobReference.Value.SteeringLocalAnchor, wishedLocalAngularVelocity);
                    nativeDynamics.AddImpulseFromVelocity(nativeDynamics.GetVector(localLinearVelocityForRotation), dynamicsDataBlobReference);
                }
            }
        }
    }
}

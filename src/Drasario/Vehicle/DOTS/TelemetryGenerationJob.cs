/*
 * Generates acceleration, braking and cornering-speed telemetry for a car by simulating it inside
 * a Burst-compiled job. AddRequest runs on the managed side: it builds the native vehicle dynamics
 * from the given data and settings, and allocates one native buffer per requested output, sized
 * zero when the matching curve or list is null. It then schedules the job and awaits it by
 * polling. Execute runs an acceleration pass, takes its last snapshot as the top-speed state,
 * brakes from that state, then samples curve radii for cornering speed, writing everything into a
 * single-element result array. AddRequest then copies keyframes into the caller's AnimationCurves,
 * refills the snapshot list, disposes every native buffer and returns the result.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;

using UnityEngine;

using Drasario.Common;


namespace Drasario.Vehicle.DOTS
{
    /// <summary>
    /// The attribute makes Burst compile Execute; AddRequest is async and handles AnimationCurve
    /// and List, so it stays managed code.
    /// </summary>
    [BurstCompile]
    public struct TelemetryGenerationJob : IJob
    {
        /// <summary>
        /// Keyframes are appended to the supplied curves with AddKey without clearing them first,
        /// so existing keys stay; the snapshots list, by contrast, is cleared before refilling. A
        /// null curve or list only skips that output.
        /// </summary>
        public static async Task<TelemetryGenerationComponent> AddRequest(DynamicsData dynamicsData, DynamicSettings dynamicSettings,
            float sharpCurveRadius, float mediumCurveRadius, float wideCurveRadius, bool startWithBurn, float brakingSteeringPosition,
            AnimationCurve accelerationVelocityProfile = null, AnimationCurve brakingVelocityProfile = null,
            AnimationCurve accelerationDistanceProfile = null, AnimationCurve brakingDistanceProfile = null,
            AnimationCurve accelerationPowerProfile = null, AnimationCurve maxCurveVelocityProfile = null,
            List<NativeCarDynamicsSnapshot> snapshots = null)
        {

            // Target speeds for the acceleration pass, 50 to 400 km/h in 50 km/h steps, converted
            // to metres per second.
            NativeArray<float> accelerationVelocities = new NativeArray<float>(8, Allocator.TempJob, NativeArrayOptions.UninitializedMemory);
            accelerationVelocities[0] = 50 * Constants.KmphToMps; accelerationVelocities[1] = 100 * Constants.KmphToMps;
            accelerationVelocities[2] = 150 * Constants.KmphToMps; accelerationVelocities[3] = 200 * Constants.KmphToMps;
            accelerationVelocities[4] = 250 * Constants.KmphToMps; accelerationVelocities[5] = 300 * Constants.KmphToMps;
            accelerationVelocities[6] = 350 * Constants.KmphToMps; accelerationVelocities[7] = 400 * Constants.KmphToMps;

            // Braking targets run from high to low speed, matching a stop that starts from top
            // speed.
            NativeArray<float> brakingVelocities = new NativeArray<float>(5, Allocator.TempJob, NativeArrayOptions.UninitializedMemory);
            brakingVelocities[0] = 400 * Constants.KmphToMps; brakingVelocities[1] = 300 * Constants.KmphToMps;
            brakingVelocities[2] = 200 * Constants.KmphToMps; brakingVelocities[3] = 100 * Constants.KmphToMps;
            brakingVelocities[4] = 50 * Constants.KmphToMps;

            // These ratio objects are released with Destroy only after the job completes, so they
            // must outlive the simulation.
            GearBoxRatios gearBoxRatios = new GearBoxRatios(dynamicsData.GearBoxData, dynamicSettings.GearBoxRatioLevel);
            DifferentialRatios differentialRatios = new DifferentialRatios();

            // dynamicsData must be a CarDynamicsData: the as-cast gives null otherwise, and
            // reading TelemetryAccelerationFakeRatio further down would throw.
            CarDynamicsData carDynamicsData = dynamicsData as CarDynamicsData;

            NativeCarDynamics nativeCarDynamics = new NativeCarDynamics();
            NativeVehicleDynamics nativeDynamics = new NativeVehicleDynamics();
            NativeVehicleDynamicsInfos nativeDynamicsInfos = new NativeVehicleDynamicsInfos();

            // The dynamics start from a default Entity and an identity transform; the infos and
            // car dynamics are initialized after it because both take the already initialized
            // nativeDynamics as input.
            nativeDynamics.Init(carDynamicsData, dynamicSettings, new Unity.Entities.Entity(), float4x4.identity);
            nativeDynamicsInfos.Init(nativeDynamics);
            nativeCarDynamics.Init(ref nativeDynamics, carDynamicsData, DynamicsSimulationMode.Normal, ControlMode.Input, gearBoxRatios, dynamicSettings, differentialRatios, null);

            // One slot per target speed plus one more; Execute reads the last slot as the final
            // state of each pass (top speed for acceleration, end of braking).
            NativeArray<NativeCarDynamicsSnapshot> accelerationSnapshots = new NativeArray<NativeCarDynamicsSnapshot>(accelerationVelocities.Length + 1, Allocator.TempJob, NativeArrayOptions.UninitializedMemory);
            NativeArray<NativeCarDynamicsSnapshot> brakingSnapshots = new NativeArray<NativeCarDynamicsSnapshot>(brakingVelocities.Length + 1, Allocator.TempJob, NativeArrayOptions.UninitializedMemory);

            // Create detailed simulation data
            int maxVelocityGraphResultLength = (int)(MAX_SIMULATION_DURATION / Time.fixedDeltaTime);

            // Detailed buffers get one entry per time step over MAX_SIMULATION_DURATION, e.g. 120
            // s at a 0.02 s fixed step gives 6000 entries; they are sized zero when their output
            // was not requested.
            NativeArray<NativeCarDynamicsSnapshot> accelerationDetailedSnapshots = new NativeArray<NativeCarDynamicsSnapshot>((snapshots != null) ? maxVelocityGraphResultLength : 0, Allocator.TempJob, NativeArrayOptions.UninitializedMemory);
            NativeArray<Keyframe> accelerationVelocityProfileKeyframes =
                new NativeArray<Keyframe>((accelerationVelocityProfile != null) ? maxVelocityGraphResultLength : 0, Allocator.TempJob, NativeArrayOptions.UninitializedMemory);
            NativeArray<Keyframe> accelerationDistanceProfileKeyframes =
                new NativeArray<Keyframe>((accelerationDistanceProfile != null) ? maxVelocityGraphResultLength : 0, Allocator.TempJob, NativeArrayOptions.UninitializedMemory);

            NativeArray<NativeCarDynamicsSnapshot> brakingDetailedSnapshots = new NativeArray<NativeCarDynamicsSnapshot>((snapshots != null) ? maxVelocityGraphResultLength : 0, Allocator.TempJob, NativeArrayOptions.UninitializedMemory);
            NativeArray<Keyframe> brakingVelocityProfileKeyframes =
                new NativeArray<Keyframe>((brakingVelocityProfile != null) ? maxVelocityGraphResultLength : 0, Allocator.TempJob, NativeArrayOptions.UninitializedMemory);
            NativeArray<Keyframe> brakingDistanceProfileKeyframes =
                new NativeArray<Keyframe>((brakingDistanceProfile != null) ? maxVelocityGraphResultLength : 0, Allocator.TempJob, NativeArrayOptions.UninitializedMemory);

            NativeArray<Keyframe> accelerationPowerProfileKeyframes =
                new NativeArray<Keyframe>((accelerationPowerProfile != null) ? maxVelocityGraphResultLength : 0, Allocator.TempJob, NativeArrayOptions.UninitializedMemory);

            // Ten slots when a cornering curve is requested; Execute uses that length as its
            // radius sample count.
            NativeArray<Keyframe> maxCurveVelocityProfileKeyframes =
                new NativeArray<Keyframe>((maxCurveVelocityProfile != null) ? 10 : 0, Allocator.TempJob, NativeArrayOptions.UninitializedMemory);

            // The job can only return data through native memory, so this single slot carries the
            // result, seeded with the curve radii before scheduling.
            NativeArray<TelemetryGenerationComponent> resultStruct = new NativeArray<TelemetryGenerationComponent>(1, Allocator.TempJob, NativeArrayOptions.UninitializedMemory);
            resultStruct[0] = new TelemetryGenerationComponent(true, sharpCurveRadius, mediumCurveRadius, wideCurveRadius);

            // The job receives copies of the struct fields, but each NativeArray copy refers to
            // the same native memory, which is why the locals here see what the job wrote once it
            // completes.
            TelemetryGenerationJob telemetryGenerationJob = new TelemetryGenerationJob(Time.fixedDeltaTime, accelerationVelocities, brakingVelocities,
                nativeCarDynamics, nativeDynamics, nativeDynamicsInfos, brakingSteeringPosition, startWithBurn, resultStruct, accelerationSnapshots, brakingSnapshots,
                accelerationDetailedSnapshots, brakingDetailedSnapshots, accelerationVelocityProfileKeyframes, brakingVelocityProfileKeyframes,
                accelerationDistanceProfileKeyframes, brakingDistanceProfileKeyframes, accelerationPowerProfileKeyframes, maxCurveVelocityProfileKeyframes,
                carDynamicsData.TelemetryAccelerationFakeRatio);

            JobHandle jobHandle = telemetryGenerationJob.Schedule();
            // Polling with Task.Delay yields to the caller instead of blocking the thread for the
            // whole simulation.
            while (!jobHandle.IsCompleted)
            {
                await Task.Delay(DELAY_DURATION_IN_MS);
            }
            // Complete is still needed after IsCompleted turns true: it hands ownership of the
            // native arrays back to this thread so they can be read and disposed.
            jobHandle.Complete();

            TelemetryGenerationComponent telemetryGenerationData = resultStruct[0];

            // Each keyframe buffer was sized to zero when its curve is null, so these loops copy
            // only the outputs that were requested.
            if (accelerationVelocityProfile != null)
            {
                foreach (Keyframe keyframe in accelerationVelocityProfileKeyframes)
                {
                    accelerationVelocityProfile.AddKey(keyframe);
                }
            }

            if (brakingVelocityProfile != null)
            {
                foreach (Keyframe keyframe in brakingVelocityProfileKeyframes)
                {
                    brakingVelocityProfile.AddKey(keyframe);
                }
            }

            if (accelerationDistanceProfile != null)
            {
                foreach (Keyframe keyframe in accelerationDistanceProfileKeyframes)
                {
                    accelerationDistanceProfile.AddKey(keyframe);
                }
            }

            if (brakingDistanceProfile != null)
            {
                foreach (Keyframe keyframe in brakingDistanceProfileKeyframes)
                {
                    brakingDistanceProfile.AddKey(keyframe);
                }
            }

            if (accelerationPowerProfile != null)
            {
                foreach (Keyframe keyframe in accelerationPowerProfileKeyframes)
                {
                    accelerationPowerProfile.AddKey(keyframe);
                }
            }

            if (maxCurveVelocityProfile != null)
            {
                foreach (Keyframe keyframe in maxCurveVelocityProfileKeyframes)
                {
                    maxCurveVelocityProfile.AddKey(keyframe);
                }
            }

            // The list receives the acceleration entries first, then the braking ones.
            if (snapshots != null)
            {
                snapshots.Clear();
                int i;

                i = 0;
                foreach (NativeCarDynamicsSnapshot nativeAccelerationSnapshot in accelerationDetailedSnapshots)
                {
                    // The first entry is always kept; from the third entry on, an entry is kept
                    // only when its elapsed time is positive; the second entry is never kept.
                    if (i > 1 && nativeAccelerationSnapshot.NativeDynamics.ElapsedTime > 0 || i == 0)
                    {
                        snapshots.Add(nativeAccelerationSnapshot);
                    }

                    ++i;
                }

                i = 0;
                foreach (NativeCarDynamicsSnapshot nativeBrakingSnapshot in brakingDetailedSnapshots)
                {
                    if (i > 1 && nativeBrakingSnapshot.NativeDynamics.ElapsedTime > 0 || i == 0)
                    {
                        snapshots.Add(nativeBrakingSnapshot);
                    }

                    ++i;
                }
            }

            // Disposal happens only after every buffer has been read; the result was copied into a
            // local value first, so disposing resultStruct does not lose it.
            accelerationVelocities.Dispose();
            brakingVelocities.Dispose();
            gearBoxRatios.Destroy();
            differentialRatios.Destroy();
            accelerationSnapshots.Dispose();
            brakingSnapshots.Dispose();
            accelerationDetailedSnapshots.Dispose();
            brakingDetailedSnapshots.Dispose();
            accelerationPowerProfileKeyframes.Dispose();
            accelerationVelocityProfileKeyframes.Dispose();
            accelerationDistanceProfileKeyframes.Dispose();
            brakingVelocityProfileKeyframes.Dispose();
            brakingDistanceProfileKeyframes.Dispose();
            maxCurveVelocityProfileKeyframes.Dispose();
            resultStruct.Dispose();

            return telemetryGenerationData;
        }

        /// <summary>
        /// The result struct is copied out, filled, and written back at the end; the order matters
        /// because braking starts from the acceleration pass's final snapshot and the braking
        /// distances are measured against its distance.
        /// </summary>
        public void Execute()
        {
            // We test acceleration at first gear ; if it is not satisfying, we would need to calibrate acceleration by adjusting
            // the differentials for once and for all for the shifting phases in the native vehicle dynamics (computed with
            // nativeEngine.GetCurrentGearBoxRatio())
            GearBoxRatio gearBoxRatio = GearBoxRatio.First;

            // This is a value copy; without the write-back at the end of Execute, none of the
            // measures added here would reach the caller.
            TelemetryGenerationComponent telemetryGenerationData = _resultStruct[0];

            _nativeCarDynamics.InitializeForDataGeneration(ref _nativeDynamics, gearBoxRatio);
            NativeDataGenerationUtils.ComputeVelocitySnapshots(_nativeCarDynamics, _nativeDynamics, _nativeDynamicsInfos, 0, _startWithBurn, gearBoxRatio, _timeStep,
                                                               MIN_SIMULATION_DURATION, MAX_SIMULATION_DURATION, MAX_SIMULATION_DURATION_SINCE_MAX_VELOCITY, _accelerationVelocities,
                                                               _accelerationSnapshots, _accelerationDetailedSnapshots,
                                                               _accelerationVelocityProfileKeyframes, _accelerationDistanceProfileKeyframes, _accelerationPowerProfileKeyframes, true);

            // Only this local copy is changed: x and y are zeroed and the rotation reset, so
            // braking starts straight along the z axis at the reached z position, while the stored
            // snapshot keeps its pose.
            NativeCarDynamicsSnapshot MaxVelocitySnapshot = _accelerationSnapshots[_accelerationSnapshots.Length - 1];
            MaxVelocitySnapshot.NativeDynamics.Position = new float3(0, 0, MaxVelocitySnapshot.NativeDynamics.Position.z);
            MaxVelocitySnapshot.NativeDynamics.Rotation = quaternion.identity;
            float accelerationDistance = MaxVelocitySnapshot.NativeDynamicsInfos.Distance;

            // Fill acceleration data
            for (int i = 0, c = _accelerationSnapshots.Length; i < c; ++i)
            {
                NativeCarDynamicsSnapshot nativeCarDynamicsSnapshot = _accelerationSnapshots[i];
                float distance = nativeCarDynamicsSnapshot.NativeDynamicsInfos.Distance;

                float power = nativeCarDynamicsSnapshot.NativeCarDynamics.NativeEngine.GetPowerInHp();
                telemetryGenerationData.AddNextAccelerationMeasure(nativeCarDynamicsSnapshot.NativeDynamics.ElapsedTime,
                                                                   math.length(nativeCarDynamicsSnapshot.NativeDynamics.Velocity) * Constants.MpsToKmph, power,
                                                                   distance, nativeCarDynamicsSnapshot.NativeDynamics.Mass, _accelerationFakeRatio);
            }
            // The top-speed measure pairs the final elapsed time and speed with the total distance
            // covered in the acceleration pass.
            telemetryGenerationData.AddNextMaxVelocityMeasure(MaxVelocitySnapshot.NativeDynamics.ElapsedTime, math.length(MaxVelocitySnapshot.NativeDynamics.Velocity) * Constants.MpsToKmph,
                                                              accelerationDistance);

            // Fill braking data
            int brakingSnapshotsCount = _brakingVelocities.Length + 1;
            NativeDataGenerationUtils.ComputeBrakingSnapshots(MaxVelocitySnapshot.NativeCarDynamics, MaxVelocitySnapshot.NativeDynamics, MaxVelocitySnapshot.NativeDynamicsInfos,
                                                              _brakingSteeringPosition, _timeStep, MIN_SIMULATION_DURATION, MAX_SIMULATION_DURATION, _brakingVelocities,
                                                              _brakingSnapshots, _brakingDetailedSnapshots, _brakingVelocityProfileKeyframes, _brakingDistanceProfileKeyframes);

            NativeCarDynamicsSnapshot lastBrakingSnapshot = _brakingSnapshots[brakingSnapshotsCount - 1];
            // Distance keeps accumulating from the acceleration pass, so the braking distance is
            // the difference, e.g. 1850 m at the end of braking minus 1500 m at top speed gives
            // 350 m.
            float maxVelocitySnapshotBrakingDistance = lastBrakingSnapshot.NativeDynamicsInfos.Distance - accelerationDistance;
            telemetryGenerationData.AddNextBrakingMeasure(math.length(MaxVelocitySnapshot.NativeDynamics.Velocity) * Constants.MpsToKmph, maxVelocitySnapshotBrakingDistance);
            // The last slot is left out because it is the end point itself; each other target
            // speed gets the distance still needed to stop from it.
            for (int i = 0, c = brakingSnapshotsCount - 1; i < c; ++i)
            {
                NativeCarDynamicsSnapshot brakingSnapshot = _brakingSnapshots[i];
                float brakingDistance = lastBrakingSnapshot.NativeDynamicsInfos.Distance - brakingSnapshot.NativeDynamicsInfos.Distance;
                telemetryGenerationData.AddNextBrakingMeasure(math.length(brakingSnapshot.NativeDynamics.Velocity) * Constants.MpsToKmph, brakingDistance);
            }

            // Filling max curve radius to velocities values
            float maxVelocityKmph = telemetryGenerationData.NativeTelemetryMaxVelocityData.MaxVelocityInKmph;
            // Starting both at zero means that if the very first radius already exceeds top speed,
            // the interpolation runs from radius 0 at 0 km/h.
            float previousVelocity = 0;
            float previousRadius = 0;
            bool maxVelocityReached = false;
            // With a requested curve the buffer has 10 slots, and without one the default is also
            // 10, so measures are always produced and keyframes are saved only on request.
            bool saveKeyframes = _maxCurveVelocityProfileKeyframes.Length > 0;
            int maxCurveVelocityProfileKeyframesIterationNb = saveKeyframes ?
                                                              _maxCurveVelocityProfileKeyframes.Length :
                                                              DEFAULT_MAX_VELOCITY_CURVE_ITERATION_NB;
            for (int i = 0; i < maxCurveVelocityProfileKeyframesIterationNb; ++i)
            {
                // Radii are evenly spaced and the upper bound is never reached: with 10 samples
                // they are 20, 118, 216 up to 902.
                float radius = MIN_CURVE_RADIUS + i * (MAX_CURVE_RADIUS - MIN_CURVE_RADIUS) / maxCurveVelocityProfileKeyframesIterationNb;

                if (!maxVelocityReached)
                {
                    float maxVelocity = VelocityEstimationsHelpers.EstimateCarCurveMaxVelocity(in _nativeCarDynamics, in _nativeDynamics, radius, _timeStep, 0) * Constants.MpsToKmph;

                    if (maxVelocity > maxVelocityKmph)
                    {
                        // The denominator is positive because every earlier speed stayed at or
                        // below top speed. Example: 200 km/h at radius 118, 260 km/h at radius 216
                        // and a 240 km/h top speed give t = 40 / 60 ≈ 0.667 and a radius of about
                        // 183.3.
                        float maxVelocityLerp = (maxVelocityKmph - previousVelocity) / (maxVelocity - previousVelocity);
                        maxVelocity = maxVelocityKmph;
                        radius = math.lerp(previousRadius, radius, maxVelocityLerp);

                        // Once top speed is capped, larger radii skip the estimate and repeat the
                        // top speed, so the curve flattens there.
                        maxVelocityReached = true;
                    }

                    previousVelocity = maxVelocity;
                    previousRadius = radius;

                    telemetryGenerationData.AddNextMaxCurveVelocityMeasure(radius, maxVelocity);

                    if (saveKeyframes)
                    {
                        _maxCurveVelocityProfileKeyframes[i] = new Keyframe(radius, maxVelocity);
                    }
                }
                else
                {
                    telemetryGenerationData.AddNextMaxCurveVelocityMeasure(radius, maxVelocityKmph);

                    if (saveKeyframes)
                    {
                        _maxCurveVelocityProfileKeyframes[i] = new Keyframe(radius, maxVelocityKmph);
                    }
                }
            }

            // Publishes the filled result for AddRequest to read after Complete.
            _resultStruct[0] = telemetryGenerationData;
        }

        /// <summary>
        /// MAX_SIMULATION_DURATION also sizes the detailed buffers in AddRequest, and
        /// DELAY_DURATION_IN_MS is the polling interval while the job runs.
        /// </summary>
        public static readonly float MIN_SIMULATION_DURATION = 1f;
        public static readonly float MAX_SIMULATION_DURATION = 120;
        public static readonly int DELAY_DURATION_IN_MS = 100;
        public static readonly float MAX_SIMULATION_DURATION_SINCE_MAX_VELOCITY = 20.0f;

        /// <summary>
        /// Bounds of the radius sweep in Execute; the maximum is exclusive there.
        /// </summary>
        public static readonly float MIN_CURVE_RADIUS = 20.0f;
        public static readonly float MAX_CURVE_RADIUS = 1000.0f;
        public static readonly int DEFAULT_MAX_VELOCITY_CURVE_ITERATION_NB = 10;

        /// <summary>
        /// Fields marked ReadOnly may only be read by the job under the job safety system; the
        /// unmarked native arrays are written by it.
        /// </summary>
        [ReadOnly] private float _timeStep;
        [ReadOnly] private NativeArray<float> _accelerationVelocities;
        [ReadOnly] private NativeArray<float> _brakingVelocities;
        private NativeCarDynamics _nativeCarDynamics;
        private NativeVehicleDynamics _nativeDynamics;
        private NativeVehicleDynamicsInfos _nativeDynamicsInfos;
        private float _brakingSteeringPosition;
        private bool _startWithBurn;

        /// <summary>
        /// Single-element array that carries the telemetry result back to AddRequest.
        /// </summary>
        private NativeArray<TelemetryGenerationComponent> _resultStruct;
        private NativeArray<NativeCarDynamicsSnapshot> _accelerationSnapshots;
        private NativeArray<NativeCarDynamicsSnapshot> _brakingSnapshots;
        private NativeArray<NativeCarDynamicsSnapshot> _accelerationDetailedSnapshots;
        private NativeArray<Keyframe> _accelerationVelocityProfileKeyframes;
        private NativeArray<Keyframe> _accelerationDistanceProfileKeyframes;
        private NativeArray<NativeCarDynamicsSnapshot> _brakingDetailedSnapshots;
        private NativeArray<Keyframe> _brakingVelocityProfileKeyframes;
        private NativeArray<Keyframe> _brakingDistanceProfileKeyframes;
        private NativeArray<Keyframe> _accelerationPowerProfileKeyframes;
        private NativeArray<Keyframe> _maxCurveVelocityProfileKeyframes;
        /// <summary>
        /// Passed to every acceleration measure in Execute.
        /// </summary>
        private float _accelerationFakeRatio;

        /// <summary>
        /// Only stores its arguments; the caller owns all the arrays and disposes them after the
        /// job completes.
        /// </summary>
        public TelemetryGenerationJob(float timeStep,
                                      NativeArray<float> accelerationVelocities, NativeArray<float> brakingVelocities,
                                      NativeCarDynamics nativeCarDynamics, NativeVehicleDynamics nativeDynamics, NativeVehicleDynamicsInfos nativeDynamicsInfos,
                                      float brakingSteeringPosition, bool startWithBurn,
                                      NativeArray<TelemetryGenerationComponent> resultStruct,
                                      NativeArray<NativeCarDynamicsSnapshot> accelerationSnapshots,
                                      NativeArray<NativeCarDynamicsSnapshot> brakingSnapshots,
                                      NativeArray<NativeCarDynamicsSnapshot> accelerationDetailedSnapshots,
                                      NativeArray<NativeCarDynamicsSnapshot> brakingDetailedSnapshots,
                                      NativeArray<Keyframe> accelerationVelocityProfileKeyframes,
                                      NativeArray<Keyframe> brakingVelocityProfileKeyframes,
                                      NativeArray<Keyframe> accelerationDistanceProfileKeyframes,
                                      NativeArray<Keyframe> brakingDistanceProfileKeyframes,
                                      NativeArray<Keyframe> accelerationPowerProfileKeyframes,
                                      NativeArray<Keyframe> maxCurveVelocityProfileKeyframes,
                                      float accelerationFakeRatio)
        {
            _timeStep = timeStep;
            _accelerationVelocities = accelerationVelocities;
            _brakingVelocities = brakingVelocities;
            _nativeCarDynamics = nativeCarDynamics;
            _nativeDynamics = nativeDynamics;
            _nativeDynamicsInfos = nativeDynamicsInfos;
            _brakingSteeringPosition = brakingSteeringPosition;
            _startWithBurn = startWithBurn;
            _resultStruct = resultStruct;
            _accelerationSnapshots = accelerationSnapshots;
            _brakingSnapshots = brakingSnapshots;
            _accelerationDetailedSnapshots = accelerationDetailedSnapshots;
            _brakingDetailedSnapshots = brakingDetailedSnapshots;
            _accelerationVelocityProfileKeyframes = accelerationVelocityProfileKeyframes;
            _accelerationDistanceProfileKeyframes = accelerationDistanceProfileKeyframes;
            _brakingVelocityProfileKeyframes = brakingVelocityProfileKeyframes;
            _brakingDistanceProfileKeyframes = brakingDistanceProfileKeyframes;
            _accelerationPowerProfileKeyframes = accelerationPowerProfileKeyframes;
            _maxCurveVelocityProfileKeyframes = maxCurveVelocityProfileKeyframes;
            _accelerationFakeRatio = accelerationFakeRatio;
        }
    }
}

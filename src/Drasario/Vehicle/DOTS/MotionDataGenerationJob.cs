/*
 * Simulates one car, built from CarDynamicsData and a level coefficient, to produce MOTION_DATA_NB
 * linear motion samples spaced evenly from one velocity step up to its top speed. AddRequest
 * builds the starting dynamics, allocates every native array, schedules the Burst job, polls until
 * it finishes, then copies the result out and disposes everything. Execute works in a fixed order:
 * a first run finds the top speed, which sets the velocity step. An acceleration run then records
 * a snapshot at each step, each snapshot is unloaded, and six braking runs start from the
 * top-speed state. Finally, the snapshots at matching speeds are combined per sample into
 * MotionDataGenerationComponent entries.
 */
using System;
using System.Threading.Tasks;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Vehicle.DOTS
{
    [BurstCompile]
    public struct MotionDataGenerationJob : IJob
    {
        /// <summary>
        /// Number of samples produced; it sizes the velocity, acceleration, unloading and result
        /// arrays, while each braking array holds one more entry.
        /// </summary>
        private static readonly int MOTION_DATA_NB = 50;
        /// <summary>
        /// Duration limits passed to the simulation calls; the top-speed search passes a minimum of
        /// 1 instead of MIN_SIMULATION_DURATION.
        /// </summary>
        private static readonly float MIN_SIMULATION_DURATION = 0f;
        private static readonly float MAX_SIMULATION_DURATION = 120f;
        /// <summary>
        /// Passed only to the two ComputeVelocitySnapshots calls, not to the braking runs.
        /// </summary>
        private static readonly float MAX_SIMULATION_DURATION_SINCE_MAX_VELOCITY = 20f;

        /// <summary>
        /// Interval between completion checks in AddRequest, so a finished job can wait up to this
        /// long before its result is collected.
        /// </summary>
        public static readonly int DELAY_DURATION_IN_MS = 1000;

        /// <summary>
        /// Simulation step handed to every simulation call; AddRequest fills it from
        /// Time.fixedDeltaTime.
        /// </summary>
        [ReadOnly] private float _timeStep;

        /// <summary>
        /// Target speeds in ascending order, written by Execute from the measured top speed rather
        /// than read from the caller.
        /// </summary>
        private NativeArray<float> _accelerationVelocities;
        /// <summary>
        /// The same speeds as _accelerationVelocities but descending, so a run braking from top
        /// speed meets them in order.
        /// </summary>
        private NativeArray<float> _brakingVelocities;

        /// <summary>
        /// Starting state for the top-speed and acceleration runs; the firstFrame of every sample
        /// is also built from these three fields.
        /// </summary>
        private NativeCarDynamics _nativeCarDynamics;
        private NativeVehicleDynamics _nativeDynamics;
        private NativeVehicleDynamicsInfos _nativeDynamicsInfos;

        // Result
        private NativeArray<MotionDataGenerationComponent> _result;

        // Temporary data
        private NativeArray<NativeCarDynamicsSnapshot> _maxVelocitySnapshotStruct;

        /// <summary>
        /// One snapshot per target speed from the acceleration run; _unloadingSnapshots holds the
        /// same states after UnloadEngine.
        /// </summary>
        private NativeArray<NativeCarDynamicsSnapshot> _accelerationSnapshots;
        private NativeArray<NativeCarDynamicsSnapshot> _unloadingSnapshots;

        /// <summary>
        /// Braking runs from top speed, one per value from 0 to 1 passed with them; each array
        /// holds MOTION_DATA_NB + 1 snapshots, the last one lying past the final requested speed.
        /// </summary>
        private NativeArray<NativeCarDynamicsSnapshot> _brakingSnapshotsWithSteering0_00;
        private NativeArray<NativeCarDynamicsSnapshot> _brakingSnapshotsWithSteering0_20;
        private NativeArray<NativeCarDynamicsSnapshot> _brakingSnapshotsWithSteering0_40;
        private NativeArray<NativeCarDynamicsSnapshot> _brakingSnapshotsWithSteering0_60;
        private NativeArray<NativeCarDynamicsSnapshot> _brakingSnapshotsWithSteering0_80;
        private NativeArray<NativeCarDynamicsSnapshot> _brakingSnapshotsWithSteering1_00;

        /// <summary>
        /// Only stores the arrays and states; the arrays must have the sizes AddRequest allocates,
        /// because Execute indexes them up to MOTION_DATA_NB.
        /// </summary>
        public MotionDataGenerationJob(float timeStep,
            NativeArray<float> accelerationVelocities,
            NativeArray<float> brakingVelocities,
            NativeCarDynamics nativeCarDynamics,
            NativeVehicleDynamics nativeDynamics,
            NativeVehicleDynamicsInfos nativeDynamicsInfos,
            NativeArray<MotionDataGenerationComponent> result,
            NativeArray<NativeCarDynamicsSnapshot> maxVelocitySnapshotStruct,
            NativeArray<NativeCarDynamicsSnapshot> accelerationSnapshots,
            NativeArray<NativeCarDynamicsSnapshot> unloadingSnapshots,
            NativeArray<NativeCarDynamicsSnapshot> brakingSnapshotsWithSteering0_00,
            NativeArray<NativeCarDynamicsSnapshot> brakingSnapshotsWithSteering0_20,
            NativeArray<NativeCarDynamicsSnapshot> brakingSnapshotsWithSteering0_40,
            NativeArray<NativeCarDynamicsSnapshot> brakingSnapshotsWithSteering0_60,
            NativeArray<NativeCarDynamicsSnapshot> brakingSnapshotsWithSteering0_80,
            NativeArray<NativeCarDynamicsSnapshot> brakingSnapshotsWithSteering1_00)
        {
            _timeStep = timeStep;

            // Data in
            _accelerationVelocities = accelerationVelocities;
            _brakingVelocities = brakingVelocities;
            _nativeCarDynamics = nativeCarDynamics;
            _nativeDynamics = nativeDynamics;
            _nativeDynamicsInfos = nativeDynamicsInfos;

            // Result
            _result = result;

            // Temporary data
            _maxVelocitySnapshotStruct = maxVelocitySnapshotStruct;
            _accelerationSnapshots = accelerationSnapshots;
            _unloadingSnapshots = unloadingSnapshots;

            _brakingSnapshotsWithSteering0_00 = brakingSnapshotsWithSteering0_00;
            _brakingSnapshotsWithSteering0_20 = brakingSnapshotsWithSteering0_20;
            _brakingSnapshotsWithSteering0_40 = brakingSnapshotsWithSteering0_40;
            _brakingSnapshotsWithSteering0_60 = brakingSnapshotsWithSteering0_60;
            _brakingSnapshotsWithSteering0_80 = brakingSnapshotsWithSteering0_80;
            _brakingSnapshotsWithSteering1_00 = brakingSnapshotsWithSteering1_00;
        }

        /// <summary>
        /// Later steps read the arrays that earlier steps write, so the order of the steps below
        /// cannot change.
        /// </summary>
        public void Execute()
        {
            GearBoxRatio gear = GearBoxRatio.First;
            // Puts the car in first gear on the start state; _nativeDynamics is passed by
            // reference, so the change stays in the job's field.
            _nativeCarDynamics.InitializeForDataGeneration(ref _nativeDynamics, gear);

            // Runs without target velocities and keeps a single snapshot, the state reached at top
            // speed, in the one-element _maxVelocitySnapshotStruct.
            NativeDataGenerationUtils.ComputeVelocitySnapshots(_nativeCarDynamics, _nativeDynamics, _nativeDynamicsInfos,
                0f, false, gear, _timeStep, 1f, MAX_SIMULATION_DURATION, MAX_SIMULATION_DURATION_SINCE_MAX_VELOCITY,
                default, _maxVelocitySnapshotStruct, default, default, default, default, true);
            NativeCarDynamicsSnapshot finalMaxVelocityStruct = _maxVelocitySnapshotStruct[_maxVelocitySnapshotStruct.Length - 1];
            // Divides the top speed into equal steps; for example, a top speed of 60 m/s gives
            // steps of 1.2 m/s.
            float stepVelocityInMps = math.length(finalMaxVelocityStruct.NativeDynamics.Velocity) / MOTION_DATA_NB;

            // Moves the copied top-speed state back to x = 0 and y = 0 with no rotation, keeping
            // z, so every braking run starts there; the array element itself is left unchanged.
            finalMaxVelocityStruct.NativeDynamics.Position = new float3(0f, 0f, finalMaxVelocityStruct.NativeDynamics.Position.z);
            finalMaxVelocityStruct.NativeDynamics.Rotation = quaternion.identity;

            // Fills both target lists at once: with a step of 1.2, i = 1 writes 1.2 to
            // _accelerationVelocities[0] and _brakingVelocities[49], and i = 50 writes 60 to
            // _accelerationVelocities[49] and _brakingVelocities[0].
            for (int i = 1; i <= MOTION_DATA_NB; ++i)
            {
                float velocityInMps = i * stepVelocityInMps;
                _brakingVelocities[MOTION_DATA_NB - i] = velocityInMps;
                _accelerationVelocities[i - 1] = velocityInMps;
            }

            // Accelerates from the start state and stores a snapshot as each target speed is
            // reached, in the order of _accelerationVelocities.
            NativeDataGenerationUtils.ComputeVelocitySnapshots(_nativeCarDynamics, _nativeDynamics, _nativeDynamicsInfos,
                0f, false, gear, _timeStep, MIN_SIMULATION_DURATION, MAX_SIMULATION_DURATION,
                MAX_SIMULATION_DURATION_SINCE_MAX_VELOCITY, _accelerationVelocities, _accelerationSnapshots,
                default, default, default, default, true);

            // Works on copies of each acceleration snapshot, so _accelerationSnapshots keeps its
            // states untouched for the final output.
            for (int i = 0; i < MOTION_DATA_NB; ++i)
            {
                NativeCarDynamics nativeCarDynamicsSnapshot = _accelerationSnapshots[i].NativeCarDynamics;
                NativeVehicleDynamics nativeDynamicsSnapshot = _accelerationSnapshots[i].NativeDynamics;
                NativeVehicleDynamicsInfos nativeDynamicsInfosSnapshot = _accelerationSnapshots[i].NativeDynamicsInfos;

                // Applies UnloadEngine with 0 and _timeStep to the copied state, which is changed
                // in place through the ref arguments.
                NativeDataGenerationUtils.UnloadEngine(ref nativeCarDynamicsSnapshot, ref nativeDynamicsSnapshot, ref nativeDynamicsInfosSnapshot, 0f, _timeStep);

                _unloadingSnapshots[i] = new NativeCarDynamicsSnapshot(nativeCarDynamicsSnapshot, nativeDynamicsSnapshot, nativeDynamicsInfosSnapshot);
            }

            // Every braking run starts from the same top-speed copy and differs only in its first
            // value, 0, 0.2, 0.4, 0.6, 0.8 or 1, matching the name of the array it fills.
            NativeDataGenerationUtils.ComputeBrakingSnapshots(finalMaxVelocityStruct.NativeCarDynamics, finalMaxVelocityStruct.NativeDynamics, finalMaxVelocityStruct.NativeDynamicsInfos,
                0f, _timeStep, MIN_SIMULATION_DURATION, MAX_SIMULATION_DURATION, _brakingVelocities, _brakingSnapshotsWithSteering0_00,
                default, default, default);
            // Index MOTION_DATA_NB is the extra entry after the requested speeds; every sample
            // receives it as the final braking frame.
            NativeCarDynamicsSnapshot lastBrakingFrameAtSpeed0WithSteering0_00 = _brakingSnapshotsWithSteering0_00[MOTION_DATA_NB];

            NativeDataGenerationUtils.ComputeBrakingSnapshots(finalMaxVelocityStruct.NativeCarDynamics, finalMaxVelocityStruct.NativeDynamics, finalMaxVelocityStruct.NativeDynamicsInfos,
                0.2f, _timeStep, MIN_SIMULATION_DURATION, MAX_SIMULATION_DURATION, _brakingVelocities, _brakingSnapshotsWithSteering0_20,
                default, default, default);
            NativeCarDynamicsSnapshot lastBrakingFrameAtSpeed0WithSteering0_20 = _brakingSnapshotsWithSteering0_20[MOTION_DATA_NB];
            NativeDataGenerationUtils.ComputeBrakingSnapshots(finalMaxVelocityStruct.NativeCarDynamics, finalMaxVelocityStruct.NativeDynamics, finalMaxVelocityStruct.NativeDynamicsInfos,
                0.4f, _timeStep, MIN_SIMULATION_DURATION, MAX_SIMULATION_DURATION, _brakingVelocities, _brakingSnapshotsWithSteering0_40,
                default, default, default);
            NativeCarDynamicsSnapshot lastBrakingFrameAtSpeed0WithSteering0_40 = _brakingSnapshotsWithSteering0_40[MOTION_DATA_NB];
            NativeDataGenerationUtils.ComputeBrakingSnapshots(finalMaxVelocityStruct.NativeCarDynamics, finalMaxVelocityStruct.NativeDynamics, finalMaxVelocityStruct.NativeDynamicsInfos,
                0.6f, _timeStep, MIN_SIMULATION_DURATION, MAX_SIMULATION_DURATION, _brakingVelocities, _brakingSnapshotsWithSteering0_60,
                default, default, default);
            NativeCarDynamicsSnapshot lastBrakingFrameAtSpeed0WithSteering0_60 = _brakingSnapshotsWithSteering0_60[MOTION_DATA_NB];
            NativeDataGenerationUtils.ComputeBrakingSnapshots(finalMaxVelocityStruct.NativeCarDynamics, finalMaxVelocityStruct.NativeDynamics, finalMaxVelocityStruct.NativeDynamicsInfos,
                0.8f, _timeStep, MIN_SIMULATION_DURATION, MAX_SIMULATION_DURATION, _brakingVelocities, _brakingSnapshotsWithSteering0_80,
                default, default, default);
            NativeCarDynamicsSnapshot lastBrakingFrameAtSpeed0WithSteering0_80 = _brakingSnapshotsWithSteering0_80[MOTION_DATA_NB];
            NativeDataGenerationUtils.ComputeBrakingSnapshots(finalMaxVelocityStruct.NativeCarDynamics, finalMaxVelocityStruct.NativeDynamics, finalMaxVelocityStruct.NativeDynamicsInfos,
                1f, _timeStep, MIN_SIMULATION_DURATION, MAX_SIMULATION_DURATION, _brakingVelocities, _brakingSnapshotsWithSteering1_00,
                default, default, default);
            NativeCarDynamicsSnapshot lastBrakingFrameAtSpeed0WithSteering1_00 = _brakingSnapshotsWithSteering1_00[MOTION_DATA_NB];

            // Process final output
            for (int i = 0; i < MOTION_DATA_NB; ++i)
            {
                // NativeArray indexing returns a copy, so the component is edited locally and
                // written back at the end of the iteration.
                MotionDataGenerationComponent component = _result[i];

                NativeCarDynamicsSnapshot accelerationFrame = _accelerationSnapshots[i];
                // Index MOTION_DATA_NB - (i + 1) undoes the descending order so the braking frame
                // matches accelerationFrame's target speed: i = 0 reads braking index 49, whose
                // target is one step, the same as _accelerationVelocities[0].
                NativeCarDynamicsSnapshot brakingFrameWithSteering0_00 = _brakingSnapshotsWithSteering0_00[MOTION_DATA_NB - (i + 1)];
                NativeCarDynamicsSnapshot brakingFrameWithSteering0_20 = _brakingSnapshotsWithSteering0_20[MOTION_DATA_NB - (i + 1)];
                NativeCarDynamicsSnapshot brakingFrameWithSteering0_40 = _brakingSnapshotsWithSteering0_40[MOTION_DATA_NB - (i + 1)];
                NativeCarDynamicsSnapshot brakingFrameWithSteering0_60 = _brakingSnapshotsWithSteering0_60[MOTION_DATA_NB - (i + 1)];
                NativeCarDynamicsSnapshot brakingFrameWithSteering0_80 = _brakingSnapshotsWithSteering0_80[MOTION_DATA_NB - (i + 1)];
                NativeCarDynamicsSnapshot brakingFrameWithSteering1_00 = _brakingSnapshotsWithSteering1_00[MOTION_DATA_NB - (i + 1)];

                NativeCarDynamicsSnapshot unloadingFrame = _unloadingSnapshots[i];

                // Stores the speed actually reached in the acceleration snapshot, not the target
                // taken from _accelerationVelocities.
                component.MotionDataVelocity = math.length(accelerationFrame.NativeDynamics.Velocity);
                // Built from the job's own fields on each iteration, so every sample gets the same
                // starting frame.
                NativeCarDynamicsSnapshot firstFrame = new NativeCarDynamicsSnapshot(_nativeCarDynamics, _nativeDynamics, _nativeDynamicsInfos);
                component.MotionData = new NativeLinearMotionData(in firstFrame, in accelerationFrame,
                    in lastBrakingFrameAtSpeed0WithSteering0_00,
                    in brakingFrameWithSteering0_00,
                    in lastBrakingFrameAtSpeed0WithSteering0_20,
                    in brakingFrameWithSteering0_20,
                    in lastBrakingFrameAtSpeed0WithSteering0_40,
                    in brakingFrameWithSteering0_40,
                    in lastBrakingFrameAtSpeed0WithSteering0_60,
                    in brakingFrameWithSteering0_60,
                    in lastBrakingFrameAtSpeed0WithSteering0_80,
                    in brakingFrameWithSteering0_80,
                    in lastBrakingFrameAtSpeed0WithSteering1_00,
                    in brakingFrameWithSteering1_00,
                    in unloadingFrame,
                    _timeStep);

                // Without this write-back, the edits to component would be lost.
                _result[i] = component;
            }
        }

        /// <summary>
        /// Arrays use Allocator.Persistent because they stay alive across the awaits until the job
        /// ends, and the result arrives only at the next poll after completion.
        /// </summary>
        public static async Task<LinearMotionData[]> AddRequest(CarDynamicsData carDynamicsData, float levelCoefficient)
        {
            // Temporary data
            NativeArray<float> accelerationVelocities = new NativeArray<float>(MOTION_DATA_NB, Allocator.Persistent);
            NativeArray<float> brakingVelocities = new NativeArray<float>(MOTION_DATA_NB, Allocator.Persistent);

            // levelCoefficient feeds both the gear ratios and DynamicSettings, so changing it
            // changes the simulated car.
            GearBoxRatios gearBoxRatios = new GearBoxRatios(carDynamicsData.GearBoxData, levelCoefficient);
            DifferentialRatios differentialRatios = new DifferentialRatios();
            DynamicSettings dynamicSettings = new DynamicSettings(levelCoefficient);
            NativeVehicleDynamics cNativeVehicleDynamics = default;
            NativeVehicleDynamicsInfos cNativeVehicleDynamicsInfos = default;
            NativeCarDynamics cNativeCarDynamics = default;
            // The infos are initialised from the vehicle dynamics, and the car dynamics take the
            // vehicle dynamics by reference, so the vehicle dynamics must be initialised first.
            cNativeVehicleDynamics.Init(carDynamicsData, dynamicSettings, Entity.Null, float4x4.identity);
            cNativeVehicleDynamicsInfos.Init(cNativeVehicleDynamics);
            cNativeCarDynamics.Init(ref cNativeVehicleDynamics, carDynamicsData, DynamicsSimulationMode.Normal, ControlMode.Input, gearBoxRatios, dynamicSettings, differentialRatios, null);

            // One element: Execute reads the top-speed state from the last index, which here is
            // index 0.
            NativeArray<NativeCarDynamicsSnapshot> maxVelocitySnapshotStruct = new NativeArray<NativeCarDynamicsSnapshot>(1, Allocator.Persistent);

            NativeArray<NativeCarDynamicsSnapshot> accelerationSnapshots = new NativeArray<NativeCarDynamicsSnapshot>(MOTION_DATA_NB, Allocator.Persistent);

            NativeArray<NativeCarDynamicsSnapshot> unloadingSnapshots = new NativeArray<NativeCarDynamicsSnapshot>(MOTION_DATA_NB, Allocator.Persistent);

            // One more than MOTION_DATA_NB because Execute reads index MOTION_DATA_NB as the last
            // braking frame.
            NativeArray<NativeCarDynamicsSnapshot> brakingSnapshotsWithSteering0_00 = new NativeArray<NativeCarDynamicsSnapshot>(MOTION_DATA_NB + 1, Allocator.Persistent);
            NativeArray<NativeCarDynamicsSnapshot> brakingSnapshotsWithSteering0_20 = new NativeArray<NativeCarDynamicsSnapshot>(MOTION_DATA_NB + 1, Allocator.Persistent);
            NativeArray<NativeCarDynamicsSnapshot> brakingSnapshotsWithSteering0_40 = new NativeArray<NativeCarDynamicsSnapshot>(MOTION_DATA_NB + 1, Allocator.Persistent);
            NativeArray<NativeCarDynamicsSnapshot> brakingSnapshotsWithSteering0_60 = new NativeArray<NativeCarDynamicsSnapshot>(MOTION_DATA_NB + 1, Allocator.Persistent);
            NativeArray<NativeCarDynamicsSnapshot> brakingSnapshotsWithSteering0_80 = new NativeArray<NativeCarDynamicsSnapshot>(MOTION_DATA_NB + 1, Allocator.Persistent);
            NativeArray<NativeCarDynamicsSnapshot> brakingSnapshotsWithSteering1_00 = new NativeArray<NativeCarDynamicsSnapshot>(MOTION_DATA_NB + 1, Allocator.Persistent);

            // Result
            NativeArray<MotionDataGenerationComponent> result = new NativeArray<MotionDataGenerationComponent>(MOTION_DATA_NB, Allocator.Persistent);

            // Time.fixedDeltaTime is read once, when the request is made, and stays fixed for the
            // whole job.
            MotionDataGenerationJob job = new MotionDataGenerationJob(Time.fixedDeltaTime, accelerationVelocities,
                brakingVelocities, cNativeCarDynamics, cNativeVehicleDynamics, cNativeVehicleDynamicsInfos, result, maxVelocitySnapshotStruct, accelerationSnapshots,
                unloadingSnapshots, brakingSnapshotsWithSteering0_00, brakingSnapshotsWithSteering0_20, brakingSnapshotsWithSteering0_40,
                brakingSnapshotsWithSteering0_60, brakingSnapshotsWithSteering0_80, brakingSnapshotsWithSteering1_00);

            JobHandle jobHandle = job.Schedule();

            // Polls instead of calling Complete at once, which would block the calling thread
            // until the simulation ends.
            while (!jobHandle.IsCompleted)
            {
                await Task.Delay(DELAY_DURATION_IN_MS);
            }
            // Still required after IsCompleted turns true: the job system needs Complete before
            // the job's arrays can be read or disposed.
            jobHandle.Complete();

            accelerationVelocities.Dispose();
            brakingVelocities.Dispose();
            // The ratios were handed to the car dynamics Init and are released only after the job
            // that used that state has completed.
            gearBoxRatios.Destroy();
            differentialRatios.Destroy();

            maxVelocitySnapshotStruct.Dispose();

            accelerationSnapshots.Dispose();

            unloadingSnapshots.Dispose();

            brakingSnapshotsWithSteering0_00.Dispose();
            brakingSnapshotsWithSteering0_20.Dispose();
            brakingSnapshotsWithSteering0_40.Dispose();
            brakingSnapshotsWithSteering0_60.Dispose();
            brakingSnapshotsWithSteering0_80.Dispose();
            brakingSnapshotsWithSteering1_00.Dispose();

            // Copies the results into a managed array before the native result array is disposed.
            MotionDataGenerationComponent[] realResult = result.ToArray();
            result.Dispose();

            // Converts the MOTION_DATA_NB components into the LinearMotionData array returned to
            // the caller.
            return MotionDataGenerationComponent.ConvertIntoLegacy(realResult);
        }
    }
}

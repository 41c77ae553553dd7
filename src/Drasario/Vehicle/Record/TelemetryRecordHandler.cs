/*
 * Builds a read-only playback of CarDebugFrameDynamicsStep entries. It is filled either from a
 * list of native dynamics snapshots spaced by a fixed deltaTime, or given capacity for a maximum
 * duration. On each read it exposes the stored step nearest the playback position, without
 * interpolation.
 */
using System;
using System.Collections.Generic;

using Drasario.Common.Record;
using Drasario.Vehicle.DOTS;

namespace Drasario.Vehicle.Record
{
    public sealed class TelemetryRecordHandler<t_container> : IReadStepRecordHandler<t_container, CarDebugFrameDynamicsStep>
        where t_container : IStepContainer<CarDebugFrameDynamicsStep>, new()
    {
        private CarDebugFrameDynamicsStep _currentFrameDynamicsStep;
        private readonly float _deltaTime;

        public float DeltaTime 
        { 
            get { return _deltaTime; } 
        }

        public CarDebugFrameDynamicsStep CurrentFrameDynamicsStep 
        { 
            get { return _currentFrameDynamicsStep; } 
        }

        /// <summary>
        /// Step times start at 0 and grow by deltaTime per snapshot; for example, with deltaTime
        /// 0.02 the third snapshot is stamped 0.04.
        /// </summary>
        public TelemetryRecordHandler(List<NativeCarDynamicsSnapshot> snapshots, float deltaTime) 
            : base(snapshots.Count)
        {
            _deltaTime = deltaTime;

            var time = 0.0f;

            for (int i = 0, c = snapshots.Count; i < c; ++i)
            {
                var snapshot = snapshots[i];
                var nextFreeStep = GetNextFreeStep();
                FillStepWithData(ref nextFreeStep, in snapshot.NativeCarDynamics, in snapshot.NativeDynamics, time, deltaTime);

                AddStep(nextFreeStep);
                
                time += deltaTime;
            }
        }
        /// <summary>
        /// Capacity is maxDuration / deltaTime truncated to an int; for example, 1.9 at steps of
        /// 0.5 gives 3.
        /// </summary>
        public TelemetryRecordHandler(float maxDuration, float deltaTime) 
            : base((int)(maxDuration / deltaTime))
        {
            _deltaTime = deltaTime;
        }


        protected override void ReadRecord()
        {
            // Ratios below 0.5 pick the current step and 0.5 or more pick the next one, so 0.49
            // shows step i and 0.5 shows step i + 1.
            _currentFrameDynamicsStep = RatioToNextStep < 0.5f ? GetStep(CurrentStepIndex) : GetStep(CurrentStepIndex + 1);
        }
        

        private static void FillStepWithData(ref CarDebugFrameDynamicsStep frameDynamicStep, in NativeCarDynamics nativeCarDynamics, in NativeVehicleDynamics nativeDynamics, float time, float deltaTime)
        {
            frameDynamicStep.DeltaTime = deltaTime;
            frameDynamicStep.Time = time;

            frameDynamicStep.Motion.FillFromNativeDynamics(in nativeCarDynamics, in nativeDynamics);
        }
    }
}

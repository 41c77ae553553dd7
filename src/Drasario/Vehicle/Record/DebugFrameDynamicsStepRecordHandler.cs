/*
 * Records and replays a Dynamics object's motion step by step through the base step-record
 * handler, taking the motion from either the entity's ECS component data or the managed dynamics.
 * While writing, each WriteRecord call fills a free step with the handler time, the delta time and
 * the current motion, then appends it. While reading, ReadRecord takes the current step, the next
 * step or a blend of the two according to RatioToNextStep. It copies the result into the reusable
 * _frameDynamicsStep and pushes it back onto the dynamics. Run, Resume and Stop switch the control
 * mode of the dynamics so that it follows the record during playback and gets back its write mode
 * afterwards.
 */
using Drasario.Common.Record;
using Drasario.Serialization;

using UnityEngine;

namespace Drasario.Vehicle.Record
{
    /// <summary>
    /// DebugFrameDynamicsStepRecordHandler is available to record debug data from FrameDynamicsStepManager.
    /// </summary>
    /// <typeparam name="t_container"></typeparam>
    public sealed class DebugFrameDynamicsStepRecordHandler<t_container> : IReadWriteStepRecordHandler<t_container, CarDebugFrameDynamicsStep>
        where t_container : IStepContainer<CarDebugFrameDynamicsStep>, new()
    {
        #region Public Functions
        public DebugFrameDynamicsStepRecordHandler(Dynamics dynamics, ControlMode writeControlMode = ControlMode.Input, bool isComponentData = false, int maxNbStep = 1000) : base(maxNbStep)
        {
            _isComponentData = isComponentData;
            _dynamics = dynamics;
            _writeControlMode = writeControlMode;
            // Prepares the reusable step that ReadRecord overwrites on every read; Delete releases
            // it.
            _frameDynamicsStep.Initialize();
        }

        public override void Delete()
        {
            _dynamics = null;
            _frameDynamicsStep.Delete();

            base.Delete();
        }

        public override void Serialize(ISerializer serializer, byte parentDataVersion)
        {
            base.Serialize(serializer, parentDataVersion);
            // Only for steps stored with version 1, FillTimeFromDeltaTime runs after the base
            // serialization so that each step gets a Time value derived from the delta times.
            if (StepsVersion == 1)
            {
                FillTimeFromDeltaTime();
            }
        }

        public override void Stop()
        {
            base.Stop();

            // Rewinds to the first step so the next Run replays or records from the start.
            CurrentStepIndex = 0;
            if (!Write)
            {
                // The write mode is restored only if the dynamics are still in Record mode, so a
                // mode set elsewhere during playback is not overwritten.
                if(_dynamics.ControlMode == ControlMode.Record)
                {
                    _dynamics.SetControlMode(_writeControlMode); // Recover the last write control mode for dynamics
                }
            }
        }

        public override void Run()
        {
            base.Run();

            if (Write)
            {
                _dynamics.SetControlMode(_writeControlMode);
            }
            else
            {
                // In read mode the dynamics stop taking their own input and take their state from
                // ReadRecord instead.
                _dynamics.SetControlMode(ControlMode.Record); // Dynamic will read data from this record
            }
        }

        public override void Resume()
        {
            base.Resume();
            if (!Write)
            {
                // Resuming a write needs no mode change because Run already set the write mode.
                _dynamics.SetControlMode(ControlMode.Record); // Dynamic will read data from this record
            }
        }

        #endregion

        #region private Functions

        protected override void WriteRecord(float deltaTime)
        {
            var step = GetNextFreeStep();

            FillStepWithData(ref step, _dynamics, _isComponentData, Time, deltaTime);
            AddStep(step);
        }

        protected override void ReadRecord()
        {
            // A ratio of exactly 0 or 1 copies a stored step unchanged. Any other ratio blends the
            // two steps; for example, ratio 0.25 between steps at Time 1.0 and 1.2 gives Time
            // 1.05. Both the ratio-1 case and the blend read CurrentStepIndex + 1, so that step
            // must exist.
            if (RatioToNextStep == 0)
            {
                var step = GetStep(CurrentStepIndex);
                CopyStep(ref step, ref _frameDynamicsStep);
            }
            else if (RatioToNextStep == 1)
            {
                var step = GetStep(CurrentStepIndex + 1);
                CopyStep(ref step, ref _frameDynamicsStep);
            }
            else
            {
                var step1 = GetStep(CurrentStepIndex);
                var step2 = GetStep(CurrentStepIndex + 1);
                CopyLerpedStep(ref _frameDynamicsStep, ref step1, ref step2, RatioToNextStep);
            }
            // Handler time follows the replayed step, so playback time matches the recorded
            // timeline.
            Time = _frameDynamicsStep.Time;

            ApplyStepToDynamic(ref _frameDynamicsStep, _dynamics, _isComponentData);
        }


        private static void ApplyStepToDynamic(ref CarDebugFrameDynamicsStep step, Dynamics dynamics, bool isComponentData)
        {
            // Must match the source FillStepWithData used when recording, so the motion goes back
            // to the same kind of data it came from.
            if (isComponentData)
            {
                step.Motion.ApplyNativeToComponentData(dynamics.EntityECS);
            }
            else
            {
                step.Motion.ApplyNativeToDynamics(dynamics);
            }
        }

        private static void CopyStep(ref CarDebugFrameDynamicsStep source, ref CarDebugFrameDynamicsStep destination)
        {
            destination.DeltaTime = source.DeltaTime;
            destination.Time = source.Time;

            // Motion goes through Set rather than plain assignment; only the two time fields are
            // copied directly.
            destination.Motion.Set(source.Motion);
        }

        private static void FillStepWithData(ref CarDebugFrameDynamicsStep frameDynamicStep, Dynamics dynamics, bool isComponentData, float time, float deltaTime)
        {
            frameDynamicStep.DeltaTime = deltaTime;
            frameDynamicStep.Time = time;
            if (isComponentData)
            {
                frameDynamicStep.Motion.FillFromNativeComponentData(dynamics.EntityECS);
            }
            else
            {
                frameDynamicStep.Motion.FillFromNativeDynamics(dynamics);
            }
        }

        private static void CopyLerpedStep(ref CarDebugFrameDynamicsStep stepToCopyTo, ref CarDebugFrameDynamicsStep step1, ref CarDebugFrameDynamicsStep step2, float ratio)
        {
            stepToCopyTo.DeltaTime = Mathf.Lerp(step1.DeltaTime, step2.DeltaTime, ratio);
            stepToCopyTo.Time = Mathf.Lerp(step1.Time, step2.Time, ratio);

            stepToCopyTo.Motion.Lerp(step1.Motion, step2.Motion, ratio);
        }

		private Dynamics _dynamics;

        private CarDebugFrameDynamicsStep _frameDynamicsStep;

        /// <summary>
        /// Mode given to the dynamics while recording and restored when playback stops.
        /// </summary>
        private ControlMode _writeControlMode;

		private bool _isComponentData = true;
		#endregion
    }
}

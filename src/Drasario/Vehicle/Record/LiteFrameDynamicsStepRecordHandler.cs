/*
 * Records and replays a vehicle's motion as LiteFrameDynamicsStep entries. While writing, each
 * WriteRecord samples the vehicle into the next free step, either through its ECS entity or
 * directly from the Dynamics object, depending on isComponentData. While reading, ReadRecord
 * copies or interpolates the steps around CurrentStepIndex into one reused scratch step and
 * applies it back through the same path. Run, Stop and Resume switch the vehicle between
 * ControlMode.Input when recording and ControlMode.Record when replaying, and Run and Stop notify
 * subscribers with the write flag.
 */
using System;

using Drasario.Common.Record;

using UnityEngine;

namespace Drasario.Vehicle.Record
{
    public sealed class LiteFrameDynamicsStepRecordHandler<t_container> : IReadWriteStepRecordHandler<t_container, LiteFrameDynamicsStep> where t_container : IStepContainer<
        LiteFrameDynamicsStep>, new()
    {
        private Dynamics _dynamics;
        /// <summary>
        /// Scratch step reused by every ReadRecord, so each replayed frame is built in the same
        /// storage.
        /// </summary>
        private LiteFrameDynamicsStep _frameDynamicsStep;
        private Action<bool, Dynamics> _stopEventHandler;
        private Action<bool, Dynamics> _runEventHandler;
        /// <summary>
        /// The initializer is always overwritten by the constructor, whose parameter defaults to
        /// false.
        /// </summary>
        private readonly bool _isComponentData = true;


        public Dynamics Dynamics 
        { 
            get { return _dynamics; } 
        }
        /// <summary>
        /// Removing before adding keeps each delegate subscribed at most once, so registering the
        /// same handler twice does not make it fire twice.
        /// </summary>
        public event Action<bool, Dynamics> StopEventHandler
        {
            add
            {
                _stopEventHandler -= value;
                _stopEventHandler += value;
            }
            remove
            {
                _stopEventHandler -= value;
            }
        }
        /// <summary>
        /// Same at-most-once subscription rule as StopEventHandler.
        /// </summary>
        public event Action<bool, Dynamics> RunEventHandler
        {
            add
            {
                _runEventHandler -= value;
                _runEventHandler += value;
            }
            remove
            {
                _runEventHandler -= value;
            }
        }

        public LiteFrameDynamicsStepRecordHandler(Dynamics dynamics, bool isComponentData = false, int maxNbStep = 1000)
            : base(maxNbStep)
        {
            _isComponentData = isComponentData;
            _dynamics = dynamics;
            // Gives the scratch step its own LiteMotion before any ReadRecord uses it.
            _frameDynamicsStep.Initialize();
        }

        /// <summary>
        /// The vehicle and handler references are dropped before the base cleanup, so this handler
        /// no longer keeps them reachable.
        /// </summary>
        public override void Delete()
        {
            _dynamics = null;

            _stopEventHandler = null;
            _runEventHandler = null;

            _frameDynamicsStep.Delete();
            base.Delete();
        }
        public override void Serialize(Serialization.ISerializer serializer, byte parentDataVersion)
        {
            base.Serialize(serializer, parentDataVersion);

            // FillTimeFromDeltaTime runs after the base read only when the loaded steps report
            // version 1.
            if (StepsVersion == 1)
            {
                FillTimeFromDeltaTime();
            }
        }
        #region Record Handler
        public override void Stop()
        {
            base.Stop();
            // Rewinds the playback position to the first step.
            CurrentStepIndex = 0;
            // After a replay, control returns to Input only if the vehicle is still in Record
            // mode, so a mode set elsewhere in the meantime is left alone.
            if (!Write && _dynamics.ControlMode == ControlMode.Record)
                _dynamics.SetControlMode(ControlMode.Input);

            _stopEventHandler?.Invoke(Write, _dynamics);
        }
        public override void Run()
        {
            // When recording, the vehicle stays driven by input while it is sampled. When
            // replaying, it is put in Record mode for the stored steps to be applied.
            base.Run();
            if (Write)
                _dynamics.SetControlMode(ControlMode.Input);
            else
                _dynamics.SetControlMode(ControlMode.Record);

            _runEventHandler?.Invoke(Write, _dynamics);
        }
        public override void Resume()
        {
            base.Resume();
            // Resuming a recording needs no mode change; only a replay re-enters Record mode.
            if (!Write)
                _dynamics.SetControlMode(ControlMode.Record);
        }

        #region Writing
        protected override void WriteRecord(float deltaTime)
        {
            // Time is the handler's own clock, so each stored step carries the time at which it
            // was sampled along with this frame's deltaTime.
            var nextStep = GetNextFreeStep();
            FillStepWithData(ref nextStep, _dynamics, _isComponentData, Time, deltaTime);
            AddStep(nextStep);
        }
        #endregion

        #region Reading
        protected override void ReadRecord()
        {
            // Exact ratios of 0 and 1 copy a stored step directly, and anything in between blends
            // the two neighbours. For example, a ratio of 0.25 between times 2.0 and 2.4 gives
            // 2.1.
            if (RatioToNextStep == 0)
            {
                //Copy the current step
                var currentStep = GetStep(CurrentStepIndex);
                CopyStep(ref currentStep, ref _frameDynamicsStep);
            }
            else if (RatioToNextStep == 1)
            {
                //Copy the next step
                var nextStep = GetStep(CurrentStepIndex + 1);
                CopyStep(ref nextStep, ref _frameDynamicsStep);
            }
            else
            {
                //Get the current and next step to create an interpolate one
                LiteFrameDynamicsStep currentStep = GetStep(CurrentStepIndex);
                LiteFrameDynamicsStep nextStep = GetStep(CurrentStepIndex + 1);

                CopyLerpedStep(ref _frameDynamicsStep, ref currentStep, ref nextStep, RatioToNextStep);
            }
            // Taking Time from the replayed step keeps the handler's clock on the recorded
            // timeline.
            Time = _frameDynamicsStep.Time;

            ApplyStepToDynamic(ref _frameDynamicsStep, _dynamics, _isComponentData);
        }
        #endregion
        #endregion

        #region Utils

        /// <summary>
        /// Mirrors FillStepWithData, and must receive the same isComponentData flag so data is
        /// written back through the path it was sampled from.
        /// </summary>
        private static void ApplyStepToDynamic(ref LiteFrameDynamicsStep step, Dynamics dynamics, bool isComponentData)
        {
            if (isComponentData)
            {
                step.Motion.ApplyNativeToComponentData(dynamics.EntityECS);
            }
            else
            {
                step.Motion.ApplyNativeToDynamics(dynamics);
            }
        }

        private static void CopyStep(ref LiteFrameDynamicsStep source, ref LiteFrameDynamicsStep destination)
        {
            destination.DeltaTime = source.DeltaTime;
            destination.Time = source.Time;

            // Deep copy is not needed here because this method is used to sync a temporary step buffer with the actual car state.
            destination.Motion.Set(source.Motion);
        }
        /// <summary>
        /// Stamps the step with the given time and deltaTime, then reads the motion from either the
        /// ECS entity or the Dynamics object.
        /// </summary>
        private static void FillStepWithData(ref LiteFrameDynamicsStep frameDynamicStep, Dynamics dynamics, bool isComponentData, float time, float  deltaTime)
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

        private static void CopyLerpedStep(ref LiteFrameDynamicsStep stepToCopyInto, ref LiteFrameDynamicsStep step1, ref LiteFrameDynamicsStep step2, float ratio)
        {
            // All fields use the same ratio, so DeltaTime, Time and the motion stay consistent
            // with one another.
            stepToCopyInto.DeltaTime = Mathf.Lerp(step1.DeltaTime, step2.DeltaTime, ratio);
            stepToCopyInto.Time = Mathf.Lerp(step1.Time, step2.Time, ratio);

            stepToCopyInto.Motion.Lerp(step1.Motion, step2.Motion, ratio);
        }
        #endregion
    }
}

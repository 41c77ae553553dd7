/*
 * Records and replays a Dynamics object's CarMotion through the base step-record handler, reading
 * either the entity's ECS component data or the managed dynamics. When recording from component
 * data, FillStepWithData does not read the motion at once. It schedules a Burst job, chained after
 * EndFixedStepSimulationCallbackSystem's dependency, that copies the entity's recorded CarMotion
 * into the step's one-element native array, and it keeps that job handle on the step. Every later
 * read of a step completes its handle first. ReadRecord and ComputeStepAtCurrentTime choose or
 * interpolate steps by RatioToNextStep. Run, Resume and Stop switch the control mode of the
 * dynamics and notify optional run and stop subscribers.
 */
using System;

using Drasario.Common.Record;
using Drasario.Serialization;
using Drasario.DOTS;
using Drasario.Vehicle.DOTS;

using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Burst;
using Unity.Mathematics;

using UnityEngine;


namespace Drasario.Vehicle.Record
{
    /// <summary>
    /// FrameDynamicsStepRecordHandler is available for most of the Car-related data.
    /// Example: Electrical Motor, DifferentialBox, Wheels etc.
    /// </summary>
    /// <typeparam name="t_container"></typeparam>
    public sealed class FrameDynamicsStepRecordHandler<t_container> : IReadWriteStepRecordHandler<t_container, CarFrameDynamicsStep>
        where t_container : IStepContainer<CarFrameDynamicsStep>, new()
    {
        #region Public Properties
        public Dynamics Dynamics => _dynamics;
        #endregion

        #region Public Functions
        /// <param name="isComponentData">
        /// This FrameDynamicsStepRecordHandler is able to read/write two kinds of Dynamic Data:
        /// - Components data (non-hybrid dynamics) 
        /// - Managed data (hybrid dynamics)
        /// </param>
        public FrameDynamicsStepRecordHandler(Dynamics dynamics, ControlMode writeControlMode = ControlMode.Input, bool isComponentData = false, int maxNbStep = 1000) : base(maxNbStep)
        {
            _isComponentData = isComponentData;
            _dynamics = dynamics;
            _writeControlMode = writeControlMode;
            // Prepares the reusable step that ReadRecord fills; Delete releases it.
            _frameDynamicsStep.Initialize();
        }
        
        /// <summary>
        /// Computes a step at the current time using linear interpolation and stores it in  computedStep
        /// </summary>
        /// <param name="computedStep"></param>
        /// <returns>false if there are no steps</returns>
        public bool ComputeStepAtCurrentTime(ref CarFrameDynamicsStep computedStep)
        {
            // With nothing recorded there is nothing to copy, so computedStep is left as the
            // caller passed it.
            if (StepsCount == 0)
            {
                return false;
            }
            // Picks steps the same way as ReadRecord. For example, ratio 0.5 between DeltaTime
            // 0.02 and 0.04 gives 0.03.
            if (RatioToNextStep == 0)
            {
                var step = GetStep(CurrentStepIndex);
                CopyStep(ref step, ref computedStep);
            }
            else if (RatioToNextStep == 1)
            {
                var step = GetStep(CurrentStepIndex + 1);
                CopyStep(ref step, ref computedStep);
            }
            else
            {
                var step1 = GetStep(CurrentStepIndex);
                var step2 = GetStep(CurrentStepIndex + 1);
                // Unlike ReadRecord, this only fills the caller's step; it changes neither Time
                // nor the dynamics.
                CopyLerpedStep(ref computedStep, ref step1, ref step2, RatioToNextStep);
            }
            return true;
        }

        public override void Delete()
        {
            _dynamics  = null;
            // Drops all run and stop subscribers along with the dynamics reference.
            _stopEventHandler = null;
            _runEventHandler  = null;
            _frameDynamicsStep.Delete();
            
            base.Delete();
        }

        public override void Serialize(ISerializer serializer, byte parentDataVersion)
        {
            base.Serialize(serializer, parentDataVersion);
            // Version-1 steps get their Time values rebuilt from delta times after the base
            // serialization.
            if (StepsVersion == 1)
            {
                FillTimeFromDeltaTime();
            }
        }

        public override void Stop()
        {
            base.Stop();
            // Rewinds to the first step so the next Run starts from the beginning.
            CurrentStepIndex = 0;
            if (!Write)
            {
                // Restores the write mode only if the dynamics are still in Record mode, so a mode
                // changed elsewhere is kept.
                if (_dynamics.ControlMode == ControlMode.Record)
                {
                    _dynamics.SetControlMode(_writeControlMode); // Recover the last write control mode for dynamics
                }
            }
            // Subscribers are called after the control mode has been restored and get whether the
            // handler was writing.
            _stopEventHandler?.Invoke(Write, _dynamics);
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
                _dynamics.SetControlMode(ControlMode.Record); // Dynamic will read data from this record
            }
            // Subscribers are called after the new control mode is already set on the dynamics.
            _runEventHandler?.Invoke(Write, _dynamics);
        }

        public override void Resume()
        {
            base.Resume();
            if (!Write)
            {
                _dynamics.SetControlMode(ControlMode.Record); // Dynamic will read data from this record
            }
        }
        public event Action<bool, Dynamics> StopEventHandler
        {
            // Removing before adding keeps a delegate registered at most once, so subscribing
            // twice still gives a single call per event.
            add { _stopEventHandler -= value; _stopEventHandler += value; }
            remove { _stopEventHandler -= value; }
        }
        public event Action<bool, Dynamics> RunEventHandler
        {
            add { _runEventHandler -= value; _runEventHandler += value; }
            remove { _runEventHandler -= value; }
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
            Time = _frameDynamicsStep.Time;

            ApplyStepToDynamic(ref _frameDynamicsStep, _dynamics, _isComponentData);
        }

        /// <summary>
        /// Copies the entity's recorded CarMotion into element 0 of the step's array off the main
        /// thread; if the entity lacks the component, the array keeps its previous content.
        /// </summary>
        [BurstCompile]
        private struct FillCarMotionJob : IJob
        {
            public Entity DynamicsEntity;
            public NativeArray<CarMotion> DynamicsCarMotion;

            /// <summary>
            /// Marked read-only because the job only looks up the component, which lets it run
            /// alongside other read-only users.
            /// </summary>
            [ReadOnly]
            public ComponentLookup<CarDynamicsRecordComponentData> CarDynamicsRecordComponentDataFromEntityRO;

	        public void Execute()
	        {
                if (CarDynamicsRecordComponentDataFromEntityRO.HasComponent(DynamicsEntity))
                {
                    DynamicsCarMotion[0] = CarDynamicsRecordComponentDataFromEntityRO[DynamicsEntity].CarMotion;
                }
	        }
        }
        private static void ApplyStepToDynamic(ref CarFrameDynamicsStep step, Dynamics dynamics, bool isComponentData)
        {
            // The fill job may still be writing CarMotion, so it is completed before the main
            // thread reads element 0; the default handle makes any later Complete call do nothing.
            step.DataFetchingJobHandle.Complete();
            step.DataFetchingJobHandle = default;

            if (isComponentData)
            {
                step.CarMotion[0].ApplyNativeToComponentData(dynamics.EntityECS);
            }
            else
            {
                step.CarMotion[0].ApplyNativeToDynamics(dynamics);
            }
        }

        private static void CopyStep(ref CarFrameDynamicsStep source, ref CarFrameDynamicsStep destination)
        {
            // Either step may still have a pending fill job writing its array, so both are
            // completed before copying.
            destination.DataFetchingJobHandle.Complete();
            source.DataFetchingJobHandle.Complete();

            destination.DeltaTime = source.DeltaTime;
            destination.Time      = source.Time;
            // Copies the element value through the indexer into the destination's own array.
            destination.CarMotion[0] = source.CarMotion[0];
        }

        private static void FillStepWithData(ref CarFrameDynamicsStep frameDynamicStep, Dynamics dynamics, bool isComponentData, float time, float deltaTime)
        {
            frameDynamicStep.DeltaTime = deltaTime;
            frameDynamicStep.Time      = time;
            if (isComponentData)
            {
                // Without a main world, the step gets its times but its motion array is not
                // refreshed.
                World world = BaseSceneSingleton<CommonDOTSManager, SingletonNotAutoCreatable>.Instance.GetMainWorld();
                if (world != null)
                {
                    var endFixedStepSimulationCallbackSystem = world.GetExistingSystemManaged<EndFixedStepSimulationCallbackSystem>();

                    // Reset the handle properly to avoid the following assertion:
                    // "The previous frame is still being used on the main thread.
                    //   The main thread cannot modify a NativeContainer in a different frame than the one it was created in"
                    frameDynamicStep.DataFetchingJobHandle.Complete();
                    frameDynamicStep.DataFetchingJobHandle = default;

                    // Chained after the system's PublicDependency, so the job runs after the jobs
                    // that system already tracks.
                    var fillCarMotionJob = new FillCarMotionJob
                    {
                        DynamicsEntity = dynamics.EntityECS,
                        DynamicsCarMotion = frameDynamicStep.CarMotion,
                        CarDynamicsRecordComponentDataFromEntityRO = endFixedStepSimulationCallbackSystem.GetComponentLookup<CarDynamicsRecordComponentData>(isReadOnly:true)
                    }.Schedule(endFixedStepSimulationCallbackSystem.PublicDependency);

                    // Registers the job with the system so that work the system schedules later
                    // waits for this write.
                    endFixedStepSimulationCallbackSystem.AddJobHandleDependency(fillCarMotionJob);
                    // Stored on the step so that every copy, lerp or apply of this step completes
                    // the job first.
                    frameDynamicStep.DataFetchingJobHandle = fillCarMotionJob;
                }
            }
            else
            {
                frameDynamicStep.CarMotion[0].FillFromNativeDynamics(dynamics);
            }
        }

        private static void CopyLerpedStep(ref CarFrameDynamicsStep stepToCopyInto, ref CarFrameDynamicsStep step1, ref CarFrameDynamicsStep step2, float ratio)
        {
            // All three steps may have pending fill jobs on their arrays, so each is completed
            // before reading or writing.
            stepToCopyInto.DataFetchingJobHandle.Complete();
            step1.DataFetchingJobHandle.Complete();
            step2.DataFetchingJobHandle.Complete();

            stepToCopyInto.DeltaTime = Mathf.Lerp(step1.DeltaTime, step2.DeltaTime, ratio);
            stepToCopyInto.Time      = Mathf.Lerp(step1.Time, step2.Time, ratio);

            // The blend is built in a local and then assigned, because a native array element can
            // only be replaced through its indexer.
            CarMotion carMotion = default;
            carMotion.Lerp(step1.CarMotion[0], step2.CarMotion[0], ratio);
            stepToCopyInto.CarMotion[0] = carMotion;
        }


        private Dynamics _dynamics;

        /// <summary>
        /// An event to signal that this handler has stopped reading or writing
        /// Args:
        /// - bool: Was Wrinting
        /// - Dynamics: Dynamics used
        /// </summary>
        private Action<bool, Dynamics> _stopEventHandler;
        /// <summary>
        /// An event to signal that this handler has started reading or writing
        /// Args:
        /// - bool: Is Wrinting
        /// - Dynamics: Dynamics used
        /// </summary>
        private Action<bool, Dynamics> _runEventHandler;


        /// <summary>
        /// Reusable step that ReadRecord overwrites on every read before applying it to the
        /// dynamics.
        /// </summary>
        private CarFrameDynamicsStep _frameDynamicsStep = new CarFrameDynamicsStep();

        /// <summary>
        /// Mode given to the dynamics while recording and restored when playback stops.
        /// </summary>
        private ControlMode _writeControlMode;

        private bool _isComponentData = true;
        #endregion
    }
}

#region Using Statements

using Drasario.Common.Record;
using UnityEngine;
#endregion


namespace Drasario.Racing.Camera.Record
{
    /// <summary>
    /// CameraYawComponentStepRecordHandler based on the CameraYawComponentStep
    /// </summary>
    public sealed class CameraYawComponentStepRecordHandler<t_container> : IReadWriteStepRecordHandler<t_container, CameraYawComponentStep>
        where t_container : IStepContainer<CameraYawComponentStep>, new()
    {
        #region Methods

        public CameraYawComponentStepRecordHandler(CameraYawComponent cameraYawComponent, int maxNbFrame) : base(maxNbFrame)
        {
            _cameraYawComponent = cameraYawComponent;
        }
        
        public override void Delete()
        {
            _cameraYawComponent = null;
            _cameraYawComponentStep.Delete();
            base.Delete();
        }

        // ------------------------------
        #region IReadWriteVehicleStreamRecordHandler

        protected override void WriteRecord(float deltaTime)
        {
            // Get next free step to add to the list to save
            CameraYawComponentStep step = GetNextFreeStep();
            // Captures the yaw component's current values together with the handler's current
            // time.
            FillStepWithData(ref step, _cameraYawComponent, Time, deltaTime);

            // Add it in the list of steps
            AddStep(step);
        }

        /// <summary>
        /// Playback of the yaw state. A ratio of exactly 0 or 1 copies one step; any other ratio
        /// blends the step at CurrentStepIndex with the next one.
        /// </summary>
        protected override void ReadRecord()
        {
            // Get current step
            if (RatioToNextStep == 0.0f)
            {
                // If no tween, get the last one
                CameraYawComponentStep currentStep = GetStep(CurrentStepIndex);
                
                // Step is a struct, we want to avoid the copy of the container
                // so we do a copy of its value instead of the reference
                CopyStep(ref currentStep, ref _cameraYawComponentStep);
            }
            else if (RatioToNextStep == 1.0f)
            {
                // If no tween, get the next one
                CameraYawComponentStep nextStep = GetStep(CurrentStepIndex + 1);
                
                // Step is a struct, we want to avoid the copy of the container
                // so we do a copy of its value instead of the reference
                CopyStep(ref nextStep, ref _cameraYawComponentStep);
            }
            else
            {
                // Tween current step and next to have a nice transition
                CameraYawComponentStep currentStep = GetStep(CurrentStepIndex);
                // The step after CurrentStepIndex, the one the blend
                // moves toward.
                CameraYawComponentStep nextStep = GetStep(CurrentStepIndex + 1);

                // With ratio 0.5, a CamAngle of 10 and then 30 gives 20; CamAngle is blended as a
                // plain float with no angle wraparound.
                CopyLerpedStep(ref _cameraYawComponentStep, ref currentStep, ref nextStep, RatioToNextStep);
            }

            // The handler clock follows the played-back step, so a blended frame reports a time
            // between the two recorded times.
            Time = _cameraYawComponentStep.Time;
            
            // Apply all data from the step to the yaw component
            ApplyStepToYawComponent(ref _cameraYawComponentStep, _cameraYawComponent);
        }

        #endregion

        // ------------------------------
        private static void ApplyStepToYawComponent(ref CameraYawComponentStep step, CameraYawComponent cameraYawComponent)
        {
            // Only the three yaw values are pushed back to the component; DeltaTime and Time stay
            // in the handler.
            cameraYawComponent.CameraAngle = step.CamAngle;
            cameraYawComponent.AngleRatio = step.AngleRatio;
            cameraYawComponent.Offset = step.Offset;
        }
        
        /// <summary>
        /// Copy a CameraYawComponentStep's value to another.
        /// </summary>
        /// <param name="source"> The step used to get the new data </param>
        /// <param name="destination"> The step that will be updated with the new data</param>
        private static void CopyStep(ref CameraYawComponentStep source, ref CameraYawComponentStep destination)
        {
            destination.CamAngle = source.CamAngle;
            destination.AngleRatio = source.AngleRatio;
            destination.Offset = source.Offset;
            destination.DeltaTime = source.DeltaTime;
            destination.Time = source.Time;
        }
        
        /// <summary>
        /// Save all needed data into a CameraYawComponentStep.
        /// Used when we record.
        /// </summary>
        /// <param name="yawComponentStep"> The step that will be updated with the new data </param>
        /// <param name="cameraYawComponent"> The CameraYawComponent used to record data </param>
        /// <param name="time"> The time(in real time) of this step</param>
        /// <param name="deltaTime"> Elapsed time since last frame </param>
        private static void FillStepWithData(ref CameraYawComponentStep yawComponentStep, CameraYawComponent cameraYawComponent, float time, float deltaTime)
        {
            yawComponentStep.CamAngle = cameraYawComponent.CameraAngle;
            yawComponentStep.AngleRatio = cameraYawComponent.AngleRatio;
            yawComponentStep.Offset = cameraYawComponent.Offset;
            yawComponentStep.DeltaTime = deltaTime;
            yawComponentStep.Time = time;
        }

        /// <summary>
        /// Lerp two steps and copy the result into a third one.
        /// </summary>
        /// <param name="stepToCopyto"> The step where the result will be copied</param>
        /// <param name="step1"> The first step used in the lerp. </param>
        /// <param name="step2"> The second step used in the lerp. </param>
        /// <param name="ratio"> The lerp ratio for each member. </param>
        private static void CopyLerpedStep(ref CameraYawComponentStep stepToCopyto, ref CameraYawComponentStep step1, ref CameraYawComponentStep step2, float ratio)
        {
            stepToCopyto.AngleRatio = Mathf.Lerp(step1.AngleRatio, step2.AngleRatio, ratio);
            stepToCopyto.CamAngle = Mathf.Lerp(step1.CamAngle, step2.CamAngle, ratio);
            stepToCopyto.Offset = Mathf.Lerp(step1.Offset, step2.Offset, ratio);
            
            stepToCopyto.DeltaTime = Mathf.Lerp(step1.DeltaTime, step2.DeltaTime, ratio);
            // Time is blended like the other members, giving a value between the two steps' record
            // times.
            stepToCopyto.Time = Mathf.Lerp(step1.Time, step2.Time, ratio);
        }
        #endregion

        #region Fields
        private CameraYawComponent _cameraYawComponent = null;
        /// <summary>
        /// Reused every read frame as the blend output, so playback allocates no new step per
        /// frame.
        /// </summary>
        private CameraYawComponentStep _cameraYawComponentStep;
        #endregion
    }
}

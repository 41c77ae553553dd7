#region Using Statements
using Drasario.Common.Record;
using UnityEngine;
#endregion


namespace Drasario.Racing.Camera.Record
{
    /// <summary>
    /// CameraStepRecordHandler based on the CameraStep
    /// </summary>
    public sealed class CameraStepRecordHandler<t_container> : IReadWriteStepRecordHandler<t_container, CameraStep>
        where t_container : IStepContainer<CameraStep>, new()
    {
        #region Methods

        public CameraStepRecordHandler(IRacingCamera racingCamera, int maxNbFrame) : base(maxNbFrame)
        {
            _racingCamera = racingCamera;
        }
        
        public override void Delete()
        {
            _racingCamera = null;
            _cameraStep.Delete();
            base.Delete();
        }

        // ------------------------------
        #region IReadWriteVehicleStreamRecordHandler

        protected override void WriteRecord(float deltaTime)
        {
            // Get next free step to add to the list to save
            CameraStep step = GetNextFreeStep();
            // Time is the handler's current record time; the step stores it so ReadRecord can
            // restore it during playback.
            FillStepWithData(ref step, _racingCamera, Time, deltaTime);

            // Add it in the list of steps
            AddStep(step);
        }

        /// <summary>
        /// Playback rebuilds a camera state from the recorded steps. A ratio of exactly 0 or 1
        /// copies a single step; any other ratio blends the step at CurrentStepIndex with the next
        /// one.
        /// </summary>
        protected override void ReadRecord()
        {
            // Get current step
            if (RatioToNextStep == 0.0f)
            {
                // If no tween, get the last one
                CameraStep currentStep = GetStep(CurrentStepIndex);
                
                // Step is a struct, we want to avoid the copy of the container
                // so we do a copy of its value instead of the reference
                CopyStep(ref currentStep, ref _cameraStep);
            }
            else if (RatioToNextStep == 1.0f)
            {
                // If no tween, get the next one
                CameraStep nextStep = GetStep(CurrentStepIndex + 1);
                
                // Step is a struct, we want to avoid the copy of the container
                // so we do a copy of its value instead of the reference
                CopyStep(ref nextStep, ref _cameraStep);
            }
            else
            {
                // Tween current step and next to have a nice transition
                var currentStep = GetStep(CurrentStepIndex);
                // The step after CurrentStepIndex, the one the blend
                // moves toward.
                var nextStep = GetStep(CurrentStepIndex + 1);

                // With ratio 0.25, a FieldOfView of 60 in the current step and 70 in the next
                // gives 62.5.
                CopyLerpedStep(ref _cameraStep, ref currentStep, ref nextStep, RatioToNextStep);
            }

            // The handler clock follows the played-back step, so on a blended frame it lands
            // between the two recorded times.
            Time = _cameraStep.Time;
            
            // Apply all data from the step to the camera
            ApplyStepToCamera(ref _cameraStep, _racingCamera);
        }

        #endregion

        // ------------------------------
        private static void ApplyStepToCamera(ref CameraStep step, IRacingCamera racingCamera)
        {
            // RacingCameraState is read as a copy, edited, then written back at the end; setting
            // fields without that final assignment would change nothing on the camera.
            RacingCameraState cameraState = racingCamera.CameraState;
            
            cameraState.RawPosition = step.LocalPosition;
            cameraState.PositionCorrection = step.LocalPositionCorrection;
            
            cameraState.RawOrientation = step.LocalRotation;
            cameraState.OrientationCorrection = step.LocalRotationCorrection;

            
            // Without a target the recorded target pose is ignored, and nothing here creates a
            // target.
            if (cameraState.Target != null)
            {
                cameraState.Target.localPosition = step.TargetTransformPosition;
                cameraState.Target.localRotation = step.TargetTransformRotation;
            }
            
            cameraState.Fov = step.FieldOfView;
            cameraState.LookAt = step.LookAt;

            // This write-back is what actually applies the step to the camera.
            racingCamera.CameraState = cameraState;
        }
        
        /// <summary>
        /// Copy a CameraStep's value to another.
        /// </summary>
        /// <param name="source"> The step used to get the new data </param>
        /// <param name="destination"> The step that will be updated with the new data</param>
        private static void CopyStep(ref CameraStep source, ref CameraStep destination)
        {
            destination.DeltaTime = source.DeltaTime;
            destination.Time = source.Time;
            
            destination.FieldOfView = source.FieldOfView;
            destination.LocalPosition = source.LocalPosition;
            destination.LocalPositionCorrection = source.LocalPositionCorrection;
            destination.LocalRotation = source.LocalRotation;
            destination.LocalRotationCorrection = source.LocalRotationCorrection;
            destination.TargetTransformPosition = source.TargetTransformPosition;
            destination.TargetTransformRotation = source.TargetTransformRotation;
            destination.LookAt = source.LookAt;
        }
        
        /// <summary>
        /// Save all needed data into a CameraStep.
        /// Used when we record.
        /// </summary>
        /// <param name="cameraStep"> The step that will be updated with the new data </param>
        /// <param name="racingCamera"> The RacingCamera used to record data </param>
        /// <param name="time"> The time(in real time) of this step</param>
        /// <param name="deltaTime"> Elapsed time since last frame </param>
        private static void FillStepWithData(ref CameraStep cameraStep, IRacingCamera racingCamera, float time, float deltaTime)
        {
            // Make local variable to avoid calling property getter and setter lots of time
            // It's worth it because RacingCameraState is a big struct
            RacingCameraState racingCameraState = racingCamera.CameraState;
            
            cameraStep.FieldOfView = racingCameraState.Fov;
            cameraStep.LocalPosition = racingCameraState.RawPosition;
            cameraStep.LocalPositionCorrection = racingCameraState.PositionCorrection;
            cameraStep.LocalRotation = racingCameraState.RawOrientation;
            // The rotation correction is read from OrientationCorrection, and playback writes it
            // back into OrientationCorrection.
            cameraStep.LocalRotationCorrection = racingCameraState.OrientationCorrection;
            
            // With no target the step keeps whatever target pose it already held, which is
            // identity and zero after Initialize.
            if (racingCameraState.Target != null)
            {
                cameraStep.TargetTransformPosition = racingCameraState.Target.localPosition;
                cameraStep.TargetTransformRotation = racingCameraState.Target.localRotation;
            }
            cameraStep.LookAt = racingCameraState.LookAt;
            
            cameraStep.DeltaTime = deltaTime;
            cameraStep.Time = time;
        }
        
        /// <summary>
        /// Lerp two steps and copy the result into a third one.
        /// </summary>
        /// <param name="stepTocopyTo"> The step where the result will be copied</param>
        /// <param name="step1"> The first step used in the lerp. </param>
        /// <param name="step2"> The second step used in the lerp. </param>
        /// <param name="ratio"> The lerp ratio for each member. </param>
        private static void CopyLerpedStep(ref CameraStep stepTocopyTo, ref CameraStep step1, ref CameraStep step2, float ratio)
        {
            // ---
            // Time 
            stepTocopyTo.DeltaTime = Mathf.Lerp(step1.DeltaTime, step2.DeltaTime, ratio);
            stepTocopyTo.Time = Mathf.Lerp(step1.Time, step2.Time, ratio);
            
            // Axis
            stepTocopyTo.FieldOfView = Mathf.Lerp(step1.FieldOfView, step2.FieldOfView, ratio);
            
            stepTocopyTo.LocalPosition = Vector3.Lerp(step1.LocalPosition, step2.LocalPosition, ratio);
            // Quaternion.Lerp normalizes the result, so a blended rotation stays a valid unit
            // rotation even when the two keys are far apart.
            stepTocopyTo.LocalRotation = Quaternion.Lerp(step1.LocalRotation, step2.LocalRotation, ratio);
            stepTocopyTo.TargetTransformPosition = Vector3.Lerp(step1.TargetTransformPosition, step2.TargetTransformPosition, ratio);
            stepTocopyTo.TargetTransformRotation = Quaternion.Lerp(step1.TargetTransformRotation, step2.TargetTransformRotation, ratio);
            stepTocopyTo.LocalPositionCorrection = Vector3.Lerp(step1.LocalPositionCorrection, step2.LocalPositionCorrection, ratio);
            stepTocopyTo.LocalRotationCorrection = Quaternion.Lerp(step1.LocalRotationCorrection, step2.LocalRotationCorrection, ratio);
            stepTocopyTo.LookAt = Vector3.Lerp(step1.LookAt, step2.LookAt, ratio);
        }
        #endregion
        
        #region Fields

        private IRacingCamera _racingCamera = null;
        /// <summary>
        /// Reused every read frame as the blend output, so playback allocates no new step per
        /// frame.
        /// </summary>
        private CameraStep _cameraStep;
        #endregion
    }
}

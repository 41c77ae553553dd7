/*
 * Shifts the camera position to follow a simulated mass on a spring and damper, driven by the
 * vehicle's smoothed linear acceleration. Acceleration is averaged over recent frames and
 * expressed in camera space. It is then fed to the spring in fixed sub-steps, lerping from the
 * previous frame's value to the new one. Fixed-step state is kept apart from the displayed state,
 * and leftover time carries into the next frame. Optionally it also tilts the view in pitch in
 * proportion to forward acceleration.
 */
using Cinemachine;

using UnityEngine;
using Drasario.Common;

namespace Drasario.Racing.CinemachineCamera
{
    [HelpURL("https://docs.example/wiki/spaces/EN/pages/3062235228/Camera+Extensions")]
    public sealed class CameraSpringDamperAccelerationCinemachineExtension :
        IRacingCameraCinemachineExtension<Camera.CameraSpringDamperAccelerationComponentSettings>
    {
        /// <summary>
        /// Offset and velocity of the simulated mass, with zero as the rest point. The z component
        /// is clamped forward and back.
        /// </summary>
        Vector3 _massPosition = Vector3.zero;
        Vector3 _massVelocity = Vector3.zero;
        float _headPitchAngle;
        float _headPitchAngleVelocity;
        Vector3Recorder _accelerationRecorder = null;
        /// <summary>
        /// State after the last whole sub-step. Each frame restarts from these values, so the
        /// partial sub-step at the end of a frame only affects what is shown and never builds up.
        /// </summary>
        Vector3 _lastFixedStepMassPosition = Vector3.zero;
        Vector3 _lastFixedStepMassVelocity = Vector3.zero;
        Vector3 _deltaPosition = Vector3.zero;
        Vector3 _deltaRotation = Vector3.zero;
        Vector3 _lastFixedStepAcceleration = Vector3.zero;
        /// <summary>
        /// Time left over from the previous frame that was too short for a whole sub-step, added to
        /// the next frame's deltaTime.
        /// </summary>
        float _timeRemainingFromLastUpdate = 0.0f;
        Transform _cameraTransform = null;
        
        protected override void OnDestroy()
        {
            if(_accelerationRecorder is not null)
            {
                _accelerationRecorder.Clear();
                _accelerationRecorder = null;
            }
            _cameraTransform = null;
            base.OnDestroy();
        }
        /// <summary>
        /// Must run before the first camera update, because Reset and UpdateCameraState both use
        /// the recorder built here.
        /// </summary>
        public override void Initialize()
        {
            _accelerationRecorder = new Vector3Recorder(Settings.AccelerationAverageFrames);
            Reset();
        }
        private void Reset()
        {
            _massPosition = Vector3.zero;
            _massVelocity = Vector3.zero;
            _lastFixedStepMassPosition = _massPosition;
            _lastFixedStepMassVelocity = _massVelocity;
            _accelerationRecorder.Clear();
            // Seeding one zero sample gives the average a value from the first update on.
            _accelerationRecorder.AddValue(Vector3.zero);
            _cameraTransform = VehicleCamera.transform;
            _lastFixedStepAcceleration = Vector3.zero;
        }
        
        protected override void UpdateCameraState(CinemachineVirtualCameraBase vcam, ref CameraState state, float deltaTime)
        {
            // No dynamics means no acceleration source, so the camera state is left untouched.
            if(VehicleActor.DynamicsModule.Dynamics == null){return;}
            
            _deltaPosition = Vector3.zero;
            _deltaRotation = Vector3.zero;
            // A frame longer than MaxDeltaTime, such as a hitch, zeroes the spring state and
            // applies no correction this frame. This keeps a huge step from throwing the mass far
            // out.
            if(deltaTime > Settings.MaxDeltaTime)
            {
                Reset();
                return;
            }

            // Example: StepTimeSec 0.01, deltaTime 0.016 plus 0.005 carried over gives 0.021. That
            // makes 2 whole steps, with 0.001 left for the partial step and the next frame.
            deltaTime += _timeRemainingFromLastUpdate;

            //Get step count
            int stepCount = Mathf.FloorToInt(deltaTime/Settings.StepTimeSec);
            //Get mass position before each step.
            _massPosition = _lastFixedStepMassPosition;

            _massVelocity = _lastFixedStepMassVelocity;

            //Get accel before each step
            Vector3 fromAccel = _lastFixedStepAcceleration;

            //Record everything last fixedUpdate Information
            _accelerationRecorder.AddValue(VehicleActor.DynamicsModule.Dynamics.LinearAccelerationSmoothed);

            // We calculate all the accel at once even if we're gonna use it step by step (lerp)
            Vector3 toAccel = _cameraTransform.InverseTransformVector(_accelerationRecorder.AverageValue);
            

            // The lerp fraction is i*StepTimeSec/deltaTime, which is about 0.476 and then 0.952 in
            // the example above. It stays below 1, and the partial step below uses toAccel in
            // full.
            for (int i = 1; i <= stepCount; i++)
            {
                float percentage = (i * Settings.StepTimeSec) / deltaTime;
                Vector3 usedAccel = Vector3.Lerp(fromAccel, toAccel, percentage);
                UpdateSpringDamper(usedAccel, Settings.StepTimeSec);

                //Save every last state.
                if (i == stepCount)
                {
                    // Only the state after the last whole step is saved. When stepCount is 0
                    // nothing is saved and the loop does not run.
                    _lastFixedStepAcceleration = usedAccel;
                    _lastFixedStepMassPosition = _massPosition;
                    _lastFixedStepMassVelocity = _massVelocity;
                }
            }

            // The partial step moves _massPosition for display but is not stored as fixed-step
            // state, so the next frame resimulates from the last whole step.
            float remainingTime = deltaTime - (stepCount * Settings.StepTimeSec);
            _timeRemainingFromLastUpdate = remainingTime;
            UpdateSpringDamper(toAccel, remainingTime);
            
            // The local mass offset is turned into a world offset through this extension's own
            // transform and added to Cinemachine's position correction.
            _deltaPosition = transform.TransformVector(_massPosition);
            state.PositionCorrection += _deltaPosition;

            // Head pitch
            if(Settings.HeadPitch && Time.deltaTime > 0f)
            {

                float destinationPitch = toAccel.z / Settings.HeadPitchAttenuationFactor;
                _headPitchAngle = Mathf.SmoothDamp(_headPitchAngle, destinationPitch, ref _headPitchAngleVelocity, Settings.HeadPitchSmoothTime);
                _deltaRotation.x = -_headPitchAngle;
                state.OrientationCorrection = state.OrientationCorrection * Quaternion.Euler(_deltaRotation);
            }
        }
        /// <summary>
        /// Advances the mass by one step: it picks the attenuation by acceleration direction, adds
        /// spring and damper terms, and integrates velocity and then position.
        /// </summary>
        private void UpdateSpringDamper(Vector3 localSpaceAcceleration, float deltaTime)
        {
            Vector3 previousMassPosition = _massPosition;
            Vector3 attenuedAccel;
            // Positive local z acceleration uses AccelerationAttenuation, and zero or negative
            // uses DecelerationAttenuation. The forward and braking responses can therefore be
            // tuned apart.
            if (localSpaceAcceleration.z > 0.0f)
            {
                attenuedAccel = Vector3.Scale(localSpaceAcceleration, Settings.AccelerationAttenuation);
            }
            else
            {
                attenuedAccel = Vector3.Scale(localSpaceAcceleration, Settings.DecelerationAttenuation);
            }
            
            //Invert lateral acceleration if needed (for vertical mounted camera)
            if(Settings.InvertLateralAccel)
            {
                // Flipping x mirrors the lateral response.
                attenuedAccel = Vector3.Scale(attenuedAccel, new Vector3(-1f,1f,1f));
            }
            
            Vector3 springForce = Vector3.Scale(Settings.SpringFactor, previousMassPosition);
            Vector3 damperForce = Vector3.Scale(Settings.DamperFactor, _massVelocity);

            // Force is spring times position plus damper times velocity, minus attenuated
            // acceleration, all scaled per axis and divided by CameraMass.
            Vector3 resultantForce = (springForce + damperForce - attenuedAccel) / Settings.CameraMass;

            // Velocity is updated first, and the new velocity moves the position (semi-implicit
            // Euler).
            _massVelocity += resultantForce * deltaTime;
            Vector3 deltaPosition = _massVelocity * deltaTime;
            
            _massPosition += deltaPosition;
            // Only z is bounded: StretchingLimitForward.x is the lower limit and .y is the upper.
            // The x and y axes are not clamped.
            if (_massPosition.z > Settings.StretchingLimitForward.y)
            {
                _massPosition.z = Settings.StretchingLimitForward.y;
            }
            else if (_massPosition.z < Settings.StretchingLimitForward.x)
            {
                _massPosition.z = Settings.StretchingLimitForward.x;
            }
        }
    }

}

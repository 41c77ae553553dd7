using UnityEngine;
using Drasario.Common;
using System;
using Unity.Mathematics;

namespace Drasario.Racing.Game
{
    /// <summary> This class calculate the constant force of the steering wheel based on the self aligning torque of front axle (Mz = Fy*LC0_Y_WLV)</summary>
    [Serializable]
    public class ConstantForceFeedbackEffect
    {
        /// <summary>
        /// The maximum constant FFB amplitude
        /// </summary>
        public float MaximumConstantFFB { get { return _maximumConstantFFB; } }
        
        [SerializeField, Tooltip("Self-aligning torque threshold for which the torque ratio is equal to 1 [N.m]")] 
        private float _maximumSelfAligningTorque = 900;
        
        [SerializeField, Range(0, 10000), Tooltip("Raw value of the force given to the force feedback")] 
        private float _maximumConstantFFB = 5000;
        
        [SerializeField, Tooltip("Multiplicative force ratio [s.o.] as function of the torque ratio [s.o.]")] 
        private AnimationCurve _forceRatioAgainstTorqueRatio = 
            new AnimationCurve(new Keyframe(0.0f, 0.0f, 0.8f, 0.8f), new Keyframe(1.0f, 1.0f, 0.0f, 0.0f));

        [SerializeField, Tooltip("Multiplicative force ratio [s.o.] as function of the steering position [s.o.]")]
        private AnimationCurve _forceRatioAgainstAbsSteeringPosition = new AnimationCurve(new Keyframe(0.0f, 0.3f, 0.0f, 0.0f), new Keyframe(0.05f, 1.0f, 0.0f, 0.0f));
        
        /// <summary>
        /// Get the constant force value from the self-aligning torque
        /// </summary>
        /// <param name="totalSelfAligningTorque">The self-aligning torque in N.m-1</param>
        /// <param name="currentSteeringPosition">The actual position of the steering wheel</param>
        public float GetConstantForce(float totalSelfAligningTorque, float currentSteeringPosition)
        {
            // Ratio of torque to threshold, clamped to -1..1; for example, 450 N.m over 900 gives
            // 0.5, and 1800 N.m saturates at 1.
            float torqueRatio = math.clamp(totalSelfAligningTorque/_maximumSelfAligningTorque, -1, 1 );
            
            // The curve takes the magnitude and the sign is restored afterwards, so the force is
            // odd-symmetric in torque and then scaled down near centre by steering position.
            return _forceRatioAgainstTorqueRatio.Evaluate(math.abs(torqueRatio)) * math.sign(torqueRatio) * 
                   _forceRatioAgainstAbsSteeringPosition.Evaluate(math.abs(currentSteeringPosition)) * 
                   _maximumConstantFFB;
        }
    }
    
    /// <summary>This class calculate the constant force of the steering wheel based on the rear axle vertical offset</summary>
    [Serializable]
    public class ConstantForceRumbleFeedbackEffect
    {
        /// <summary>
        /// The maximum constant rumble feedback amplitude
        /// </summary>
        public float MaximumConstantFFB { get { return _maximumConstantFFB; } }
        
        [SerializeField, Tooltip("Vertical offset threshold for which the vertical offset ratio is equal to 1 [m]")]
        private float _maximumVerticalOffset = 0.2f;
        
        [SerializeField, Range(0, 10000), Tooltip("Raw value of the force given to the force feedback")] 
        private float _maximumConstantFFB = 2000;
        
        [SerializeField, Tooltip("Multiplicative force ratio [s.o.] as function of the steering position [m]")]
        private AnimationCurve _forceRatioAgainstVerticalOffsetRatio = new AnimationCurve(new Keyframe(0.0f, 1.0f, 0, 0), new Keyframe(1, 1, 0, 0));
        
        /// <summary>
        /// Get the constant rumble force from the rear vertical offset
        /// </summary>
        /// <param name="verticalOffset">The vertical offset in m</param>
        public float GetConstantForce(float verticalOffset)
        {            
            // Offset over 0.2 m, clamped to -1..1; 0.1 m gives 0.5, and with the default flat
            // curve at 1 the output is just the sign times 2000.
            float verticalOffsetRatio = math.clamp(verticalOffset/_maximumVerticalOffset, -1, 1 );

            return _forceRatioAgainstVerticalOffsetRatio.Evaluate(math.abs(verticalOffsetRatio)) *
                   math.sign(verticalOffsetRatio) * _maximumConstantFFB;
        }
    }
    
    /// <summary>
    /// This class calculate the constant force of the steering wheel based on the vehicle speed
    /// </summary>
    [Serializable]
    public class FrictionForceFeedbackEffect
    {
        /// <summary>
        /// The default curve falls linearly from 1 at 0 km/h to this ratio at 400 km/h, so the
        /// tangent is -(1-0.2)/400 = -0.002 per km/h.
        /// </summary>
        private static readonly float RATIO_AT_MAX_VELOCITY = 0.2f;

        /// <summary>
        /// The maximum constant FFB amplitude
        /// </summary>
        public float MaximumFrictionFFB { get { return _maximumFrictionFFB; } }
        
        [Range(0, 10000), SerializeField, Tooltip("Raw value of the force given to the force feedback")]
        private float _maximumFrictionFFB = 4000;
        
        [SerializeField, Tooltip("Multiplicative force ratio [s.o.] as function of the vehicle velocity [km.h^(-1)]")]
        private AnimationCurve _forceRatioAgainstVelocityInKmph = new AnimationCurve(
            new Keyframe(0.0f, 1.0f, -(1f-RATIO_AT_MAX_VELOCITY)/400f, -(1f-RATIO_AT_MAX_VELOCITY)/400f), 
            new Keyframe(400f, RATIO_AT_MAX_VELOCITY, 0.0f, 0.0f));
        
        
        /// <summary>
        /// Get the constant force value from the absolute velocity
        /// </summary>
        /// <param name="velocity">The vehicle velocity in m.s-1</param>
        public float GetFrictionForce(float velocity)
        {
            // Input is in m/s and is converted before evaluation; 10 m/s becomes 36 km/h, which
            // gives a ratio of about 0.93 and a force of about 3711 with the defaults.
            return _forceRatioAgainstVelocityInKmph.Evaluate(math.abs(velocity * Constants.MpsToKmph)) * _maximumFrictionFFB;
        }
    }
    
    /// <summary>
    /// This class calculate the constant force value of the reset wheel position effect.
    /// </summary>
    [Serializable]
    public class ResetWheelPositionEffect
    {
        [SerializeField, Range(0, 10000), Tooltip("Raw value of the force given to the force feedback")]
        private float _maximumConstantFFB = 4000;
        
        [SerializeField, Tooltip("Multiplicative force ratio [s.o.] as function of the steering position [s.o.]")]
        private AnimationCurve _forceRatioAgainstAbsSteeringPosition = new AnimationCurve(new Keyframe(0.0f, 0.5f, 0, 0), new Keyframe(1, 1, 0, 0));
        
        /// <summary>
        /// Get the reset spring force value from the steering position
        /// </summary>
        /// <param name="currentSteeringPosition">The actual position of the steering wheel. Range is between -1 and 1.</param>
        public float GetSpringForce(float currentSteeringPosition)
        {
            // The sign of the steering position is dropped, so this returns a magnitude only, 2000
            // at centre and 4000 at full lock with the defaults.
            return  _forceRatioAgainstAbsSteeringPosition.Evaluate(math.abs(currentSteeringPosition)) * _maximumConstantFFB;
        }
    }
    
    /// <summary> This class calculate the constant force value of the Spring force Feedback </summary>
    [Serializable]
    public class SpringForcefeedbackEffect
    {
        private static readonly float DEFAULT_VELOCITY_TO_HAVE_MINIMAL_EFFECT_IN_KMPH = 40;
        private static readonly float MINIMAL_AMPLITUDE = 0.1f;

        /// <summary>
        /// The maximum constant ffb amplitude
        /// </summary>
        public float MaximumSpringFFB
        {
            get { return _maximumSpringFFB; }
            set { _maximumSpringFFB = value; }
        }
        
        /// <summary>
        /// The constant force saturation
        /// </summary>
        public uint Saturation { get { return (uint)_saturation; } }
        
        [SerializeField, Range(0, 10000), Tooltip("Raw value of the force given to the force feedback spring effect")] 
        private float _maximumSpringFFB = 2000;
        
        [SerializeField, Range(0, 10000), Tooltip("Raw value of the saturation given to the force feedback spring effect")] 
        private int _saturation = 5000;
        
        [SerializeField, Tooltip("Multiplicative force ratio [s.o.] as function of the vehicle velocity [km.h^(-1)]")] 
        private AnimationCurve _forceRatioAgainstVelocityInKmph = new AnimationCurve(new Keyframe(0.0f, 0.0f, 0, 0), new Keyframe(3, 0, 0, 0), new Keyframe(7, 1, 0, 0), new Keyframe(DEFAULT_VELOCITY_TO_HAVE_MINIMAL_EFFECT_IN_KMPH, MINIMAL_AMPLITUDE, 0, 0), new Keyframe(400, MINIMAL_AMPLITUDE, 0, 0));

        /// <summary>
        /// Get the constant force value from the velocity
        /// </summary>
        /// <param name="velocity">The absolute vehicle velocity in m.s-1</param>
        /// <param name="signedVelocity">The signed vehicle velocity in m.s-1</param>
        public float GetSpringForce(float velocity, float signedVelocity)
        {
          // Only the absolute velocity is used; signedVelocity does not affect the result.
          return  _forceRatioAgainstVelocityInKmph.Evaluate(math.abs(velocity * Constants.MpsToKmph)) * _maximumSpringFFB;
        }
    }
}

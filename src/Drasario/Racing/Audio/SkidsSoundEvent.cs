/*
 * Feeds an FMOD skid event ten parameters taken from axle data. CheckParameters looks them up by
 * name in a fixed order joined with &&, so the first missing name returns false and leaves every
 * later field unset. TryHandleSkidsSound acts only for driven axles and writes at most once per
 * Unity frame. Several values are sent as absolute magnitudes, so the event never sees a direction
 * sign.
 */
using Drasario.Vehicle;
using UnityEngine;
using AxleEventArgs = Drasario.Vehicle.AxleEventArgs;

namespace Drasario.Racing.Audio
{
    public class SkidsSoundEvent : IVehicleSoundEvent
    {
        private const string SLIP_RATIO = "slipRatio";
        private const string ABS_LATERAL_VELOCITY = "absLateralVelocity";
        private const string ABS_ANGULAR_VELOCITY = "absAngularVelocity";
        private const string LATERAL_SLIPPING_COEFFICIENT = "lateralSlippingCoefficient";
        private const string LONGITUDINAL_SLIPPING_COEFFICIENT = "longitudinalSlippingCoefficient";
        private const string ABS_SLIP_ANGLE_IN_DEG = "absSlipAngleInDeg";
        private const string ABS_BRAKING_ACCELERATION = "absBrakingAcceleration";
        private const string ABS_LONGITUDINAL_VELOCITY = "absLongitudinalVelocity";
        private const string ENGINE_RPM = "engineRpm";
        private const string GROUND_MATERIAL_PARAMETER_NAME = "groundMaterial";

        private FMOD.Studio.PARAMETER_DESCRIPTION _slipRatioParameter;
        private FMOD.Studio.PARAMETER_DESCRIPTION _absLateralVelocityParameter;
        private FMOD.Studio.PARAMETER_DESCRIPTION _absAngularVelocityParameter;
        private FMOD.Studio.PARAMETER_DESCRIPTION _lateralSlippingCoefficientParameter;
        private FMOD.Studio.PARAMETER_DESCRIPTION _longitudinalSlippingCoefficientParameter;
        private FMOD.Studio.PARAMETER_DESCRIPTION _absSlipAngleInDegParameter;
        private FMOD.Studio.PARAMETER_DESCRIPTION _absBrakingAccelerationParameter;
        private FMOD.Studio.PARAMETER_DESCRIPTION _absLongitudinalVelocityParameter;
        private FMOD.Studio.PARAMETER_DESCRIPTION _engineRpmParameter;
        private FMOD.Studio.PARAMETER_DESCRIPTION _groundMaterialParameter;
        
        /// <summary>
        /// Holds the Time.frameCount of the last frame in which parameters were written for a
        /// driven axle.
        /// </summary>
        private int _skipFrame;

        
        protected override bool CheckParameters()
        {
            return EventHandler.TryGetParameterDescription(SLIP_RATIO, out _slipRatioParameter) &&
                   EventHandler.TryGetParameterDescription(ABS_LATERAL_VELOCITY, out _absLateralVelocityParameter) &&
                   EventHandler.TryGetParameterDescription(ABS_ANGULAR_VELOCITY, out _absAngularVelocityParameter) &&
                   EventHandler.TryGetParameterDescription(LATERAL_SLIPPING_COEFFICIENT, out _lateralSlippingCoefficientParameter) &&
                   EventHandler.TryGetParameterDescription(LONGITUDINAL_SLIPPING_COEFFICIENT, out _longitudinalSlippingCoefficientParameter) &&
                   EventHandler.TryGetParameterDescription(ABS_SLIP_ANGLE_IN_DEG, out _absSlipAngleInDegParameter) &&
                   EventHandler.TryGetParameterDescription(ABS_BRAKING_ACCELERATION, out _absBrakingAccelerationParameter) &&
                   EventHandler.TryGetParameterDescription(ABS_LONGITUDINAL_VELOCITY, out _absLongitudinalVelocityParameter) &&
                   EventHandler.TryGetParameterDescription(ENGINE_RPM, out _engineRpmParameter) &&
                   EventHandler.TryGetParameterDescription(GROUND_MATERIAL_PARAMETER_NAME, out _groundMaterialParameter);
        }
        
        public bool TryHandleSkidsSound(AxleEventArgs eventArgs, CollisionMaterialSound groundMaterial)
        {
            bool success = true;

            // A non-driven axle returns the same false as a failed write, so callers cannot tell
            // the two cases apart.
            if (eventArgs.IsDriven)
            {
                // Suppose two driven axles both call on frame 500. The first writes and stores
                // 500, and the second returns true without touching the event, so the first driven
                // axle handled each frame sets the values.
                if (Time.frameCount == _skipFrame)
                {
                    return true;
                }

                // Each write runs even when an earlier one failed; success stays true only if all
                // ten succeed.
                success &= EventHandler.TrySetParameterValue(_slipRatioParameter.id, eventArgs.SlipRatio);
                // Mathf.Abs folds direction away, so a lateral velocity of -30 km/h is sent as 30.
                success &= EventHandler.TrySetParameterValue(_absLateralVelocityParameter.id, Mathf.Abs(eventArgs.LateralVelocityInKmph));
                success &= EventHandler.TrySetParameterValue(_absAngularVelocityParameter.id, Mathf.Abs(eventArgs.AngularVelocity));
                success &= EventHandler.TrySetParameterValue(_lateralSlippingCoefficientParameter.id, eventArgs.LateralSlippingCoefficient);
                success &= EventHandler.TrySetParameterValue(_longitudinalSlippingCoefficientParameter.id, eventArgs.LongitudinalSlippingCoefficient);
                success &= EventHandler.TrySetParameterValue(_absSlipAngleInDegParameter.id, Mathf.Abs(eventArgs.SlipAngleInDeg));
                success &= EventHandler.TrySetParameterValue(_absBrakingAccelerationParameter.id, Mathf.Abs(eventArgs.BrakingAcceleration));
                success &= EventHandler.TrySetParameterValue(_absLongitudinalVelocityParameter.id, Mathf.Abs(eventArgs.LongitudinalVelocityInKmph));
                // Slip ratio, both slipping coefficients and engine rpm are passed as given, with
                // no Abs applied.
                success &= EventHandler.TrySetParameterValue(_engineRpmParameter.id, eventArgs.EngineRpm);
                success &= EventHandler.TrySetParameterValue(_groundMaterialParameter.id, groundMaterial.MaterialEventId);

                // The frame is recorded even when some writes failed, so a failing frame is not
                // retried by another axle in the same frame.
                _skipFrame = Time.frameCount;

                return success;
            }

            return false;
        }
    }
}

/*
 * Base type for racing wheel tuning values, all declared as virtual get/set auto-properties.
 * Subclasses override the ones they store themselves; any property left alone keeps the base
 * auto-property's own storage, as SteeringResponseCurve does in RacingWheelSettings.
 */
using UnityEngine;

namespace Drasario.Core.Inputs
{
    public abstract class IRacingWheelSettings
    {
        public virtual float SteeringDeadZone { get; set; }
        public virtual bool SteeringCentering { get; set; }
        public virtual float MaxWheelAngleInDeg { get; set; }
        public virtual AnimationCurve SteeringResponseCurve { get; set; }

        public virtual float BrakingDeadZone { get; set; }
        public virtual float BrakingMaxValue { get; set; }
        public virtual bool BrakingSmartInvert { get; set; }

        public virtual float ThrottleDeadZone { get; set; }
        public virtual float ThrottleMaxValue { get; set; }
        public virtual bool ThrottleSmartInvert { get; set; }

        public virtual float MinLEDRPMRatio { get; set; }
    }
}

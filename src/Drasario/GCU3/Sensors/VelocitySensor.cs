/*
 * Reports the vehicle's longitudinal velocity, converted to km/h or mph by the asset's speed unit
 * and optionally made non-negative. The attribute registers this class with the sensor factory for
 * VelocitySensorAsset, and base Setup must run before reading, since it supplies the dynamics
 * module and the asset.
 */
using System;
using Drasario.Common;
using Drasario.Core;
using Drasario.Game.Actor;
using Drasario.GCU3.Sensors.Attributes;

namespace Drasario.GCU3.Sensors
{
    [RegisterForAsset(typeof(VelocitySensorAsset), typeof(VelocitySensor))]
    public sealed class VelocitySensor : IVehicleDynamicsSensor<VelocitySensorAsset>
    {
        #region Methods
        
        public override float RetrieveValue()
        {
            // Returns 0 before Setup or after Dispose clears the dynamics reference, instead of
            // throwing.
            if (VehicleDynamics == null || VehicleDynamics.Dynamics == null)
            {
                return 0f;
            }
			
            // Longitudinal velocity is in metres per second; any other unit leaves it unconverted.
            float retrievedValue = VehicleDynamics.Dynamics.LongitudinalVelocity;

            switch (SensorAsset.SpeedUnit)
            {
                case SpeedUnit.KMH:
                    retrievedValue *= Constants.MpsToKmph;
                    break;
                case SpeedUnit.MPH:
                    retrievedValue *= Constants.MpsToMph;
                    break;
            }

            // Without this the sign follows the direction, negative when reversing.
            if (SensorAsset.AbsoluteValue)
            {
                // For example, a reversing reading of -5 is returned as 5.
                return Math.Abs(retrievedValue);
            }
            
            return retrievedValue;
        }
        #endregion
    }
}

/*
 * Reports the vehicle's smoothed acceleration in units of standard gravity, along the axis chosen
 * in its asset. The linear acceleration is turned into the vehicle's local frame and scaled to g.
 * Then one of three values is picked: the lateral part, the longitudinal part or the horizontal
 * combined magnitude. It yields 0 while no dynamics are bound.
 */
using Drasario.Common;
using Drasario.Game.Actor;
using Drasario.GCU3.Racing;
using UnityEngine;
using Drasario.GCU3.Sensors.Attributes;

namespace Drasario.GCU3.Sensors
{
    [RegisterForAsset(typeof(AccelerationSensorAsset), typeof(AccelerationSensor))]
    public sealed class AccelerationSensor : IVehicleDynamicsSensor<AccelerationSensorAsset>
    {
        #region Static fields

        /// <summary>
        /// Reciprocal of standard gravity, so multiplying turns m/s² into g: 4.9 m/s² gives about
        /// 0.5.
        /// </summary>
        private const float INVERSE_GRAVITY = 1.0f / 9.80665f;

        #endregion

        #region Methods

        public override float RetrieveValue()
        {
            if (VehicleDynamics == null || !VehicleDynamics.HasDynamics)
                return 0.0f;

            Vector3 localAccelerationIncludingGravity = VehicleDynamics.Dynamics.GetLocalVector(VehicleDynamics.Dynamics.LinearAccelerationSmoothed) * INVERSE_GRAVITY;

            switch (SensorAsset.ChosenAxis)
            {
                case AccelerationSensorAsset.Axis.Longitudinal:
                    return localAccelerationIncludingGravity.z;

                case AccelerationSensorAsset.Axis.Combined:
                    // Horizontal magnitude that leaves out the vertical y: x 0.3 g and z 0.4 g
                    // give 0.5 g.
                    return Mathf.Sqrt(localAccelerationIncludingGravity.x * localAccelerationIncludingGravity.x + localAccelerationIncludingGravity.z * localAccelerationIncludingGravity.z);

                default:
                    // Lateral, the enum's first value, lands here, as would any unlisted value.
                    return localAccelerationIncludingGravity.x;
            }
        }

        #endregion
    }
}

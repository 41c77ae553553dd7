/*
 * Reports engine output in the unit chosen by its asset, derived from the native engine's torque
 * and rpm. Negative torque is clamped to 0 before any conversion, so it reads as 0 in every unit.
 * It returns 0 while no dynamics are bound.
 */
using Drasario.Common;
using Drasario.Game.Actor;
using Drasario.GCU3.Racing;
using UnityEngine;
using Drasario.GCU3.Sensors.Attributes;

namespace Drasario.GCU3.Sensors
{
    [RegisterForAsset(typeof(EngineOutputSensorAsset), typeof(EngineOutputSensor))]
    public sealed class EngineOutputSensor : IVehicleDynamicsSensor<EngineOutputSensorAsset>
    {
        #region Static fields

        private const float POUND_FEET_PER_NEWTON_METRE = 0.7375621f;
        /// <summary>
        /// 2π/60: rpm times this gives rad/s, e.g. 6000 rpm is about 628.3 rad/s.
        /// </summary>
        private const float RPM_TO_RADIANS_PER_SECOND = 0.10471976f;
        private const float WATTS_PER_KILOWATT = 1.0e3f;
        private const float WATTS_PER_HORSEPOWER = 745.6999f;

        #endregion

        #region Methods

        public override float RetrieveValue()
        {
            if (VehicleDynamics == null || !VehicleDynamics.HasDynamics)
                return 0.0f;

            var nativeEngine = VehicleDynamics.Dynamics.NativeEngine;
            var torque = Mathf.Max(nativeEngine.Torque, 0.0f);

            switch (SensorAsset.ChosenMetric)
            {
                case EngineOutputSensorAsset.Metric.TorquePoundFeet:
                    return torque * POUND_FEET_PER_NEWTON_METRE;

                case EngineOutputSensorAsset.Metric.PowerKilowatts:
                    // Power is torque times angular speed: 300 N·m at 6000 rpm is about 188,496 W,
                    // so 188.5 kW. Rpm is taken as absolute, so reverse rotation still gives
                    // positive power.
                    return torque * Mathf.Abs(nativeEngine.Rpm) * RPM_TO_RADIANS_PER_SECOND / WATTS_PER_KILOWATT;

                case EngineOutputSensorAsset.Metric.PowerHorsepower:
                    // The same 188,496 W divided by 745.6999 gives about 252.8 hp.
                    return torque * Mathf.Abs(nativeEngine.Rpm) * RPM_TO_RADIANS_PER_SECOND / WATTS_PER_HORSEPOWER;

                default:
                    return torque; // NewtonMetres
            }
        }

        #endregion
    }
}

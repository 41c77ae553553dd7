/*
 * Reports one engine rpm metric from the vehicle dynamics: current, red line, maximum or filtered.
 * Setup must call the base first and then binds one reader delegate from the asset's metric.
 * RetrieveValue returns the absolute value of that reader's result.
 */
using System;
using Drasario.Game.Actor;
using Drasario.GCU3.Sensors.Attributes;

namespace Drasario.GCU3.Sensors
{
    [RegisterForAsset(typeof(RPMSensorAsset), typeof(RPMSensor))]
    public sealed class RPMSensor : IVehicleDynamicsSensor<RPMSensorAsset>
    {
        private Func<float> _valueRetrievingDelegate;

        public override void Dispose()
        {
            _valueRetrievingDelegate = null;
        }

        public override void Setup(ISensorAsset sensorAsset, IActor actor)
        {
            // Must run before the switch, because SensorAsset is assigned in the base Setup.
            base.Setup(sensorAsset, actor);
            
            switch (SensorAsset.ChosenMetric)
            {
                case RPMSensorAsset.Metric.AngularVelocityRpm:
                    _valueRetrievingDelegate = RetrieveRPM;
                    break;
                case RPMSensorAsset.Metric.RedLineRpm:
                    _valueRetrievingDelegate = RetrieveRedLineRPM;
                    break;
                case RPMSensorAsset.Metric.MaxAngularVelocityRpm:
                    _valueRetrievingDelegate = RetrieveMaxRPM;
                    break;
                case RPMSensorAsset.Metric.AngularVelocityFilteredRpm:
                    _valueRetrievingDelegate = RetrieveFilteredRPM;
                    break;
                default:
                    // An unknown metric throws here, at setup time, so a misconfigured asset is
                    // caught before any value is read.
                    throw new NotImplementedException();
            }
        }

        public override float RetrieveValue()
        {
            // The sign is dropped, so an rpm of -800 is reported as 800.
            return Math.Abs(_valueRetrievingDelegate.Invoke());
        }
        
        private float RetrieveRPM() => VehicleDynamics.Dynamics.NativeEngine.Rpm;
        
        private float RetrieveFilteredRPM()
        {
            // While the vehicle is controlled the raw rpm is returned; the filtered value is used
            // only when a record drives it.
            return VehicleDynamics.Dynamics.ControlMode != Drasario.Vehicle.ControlMode.Record ? 
                VehicleDynamics.Dynamics.NativeEngine.Rpm 
                : VehicleDynamics.Dynamics.NativeEngine.RpmFiltered;
        }

        private float RetrieveRedLineRPM() => VehicleDynamics.Dynamics.NativeEngine.RedLineRpm;
        private float RetrieveMaxRPM() => VehicleDynamics.Dynamics.NativeEngine.MaxRpm;
    }
}

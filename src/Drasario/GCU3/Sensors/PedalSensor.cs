/*
 * Reports the position of the throttle, brakes or handbrake from the vehicle dynamics, as chosen
 * by the asset. Setup picks one reader delegate, and RetrieveValue returns the absolute value of
 * that delegate's result.
 */
using System;
using Drasario.Game.Actor;
using Drasario.GCU3.Sensors.Attributes;

namespace Drasario.GCU3.Sensors
{
    [RegisterForAsset(typeof(PedalSensorAsset), typeof(PedalSensor))]
    public sealed class PedalSensor : IVehicleDynamicsSensor<PedalSensorAsset>
    {
        private Func<float> _valueRetrievingDelegate;
        
        public override void Dispose()
        {
            _valueRetrievingDelegate = null;
            // The delegate is cleared before the base drops the dynamics module, and after
            // Dispose, RetrieveValue throws until Setup runs again.
            base.Dispose();
        }

        public override void Setup(ISensorAsset sensorAsset, IActor actor)
        {
            // This has to come before the switch, because SensorAsset and VehicleDynamics are only
            // set by the base Setup.
            base.Setup(sensorAsset, actor);
            
            switch (SensorAsset.ChosenPedal)
            {
                case PedalSensorAsset.Pedal.Throttle:
                    _valueRetrievingDelegate = RetrieveThrottle;
                    break;
                case PedalSensorAsset.Pedal.Brakes:
                    _valueRetrievingDelegate = RetrieveBrakes;
                    break;
                case PedalSensorAsset.Pedal.HandBrake:
                    _valueRetrievingDelegate = RetrieveHandBrake;
                    break;
                default:
                    // An unhandled pedal fails here during setup, not on a later read.
                    throw new NotImplementedException();
            }
        }

        public override float RetrieveValue()
        {
            // The sign is dropped, so a reading of -0.4 is reported as 0.4.
            return Math.Abs(_valueRetrievingDelegate.Invoke());
        }
        
        private float RetrieveThrottle() => VehicleDynamics.Dynamics.NativeEngine.Control.Position;
        private float RetrieveBrakes() => VehicleDynamics.Dynamics.BrakingControlPosition;
        private float RetrieveHandBrake() => VehicleDynamics.Dynamics.BrakingControlPosition;
    }
}

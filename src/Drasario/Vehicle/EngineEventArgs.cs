using System.Runtime.CompilerServices;
using Drasario.Common;
using Drasario.Physics.Dynamics;
using Drasario.Vehicle.DOTS;
using Unity.Entities;
using UnityEngine;

namespace Drasario.Vehicle
{
    /// <summary>
    /// Defines arguments of events raised by an <see cref="Engine"/>.
    /// </summary>
    public struct EngineEventArgs : IEventArgs
    {
        private Entity _entity;

        private bool _isValid;
        private EngineState _state;
        private float _pedalPosition;
        private float _rpm;
        private float _rpmFiltered;
        private float _absVelocityInKmph;
        private float _torque;
        private float _transmissionRpm;
        private float _transmissionTorque;
        private float _shouldWeForceEngineLimited;

        public EngineEventArgs(Entity entity)
        {
            _entity = entity;

            _isValid = false;
            // The Count sentinel marks an unfilled state; it is not a real engine state, so
            // readers should check IsValid first.
            _state = EngineState.Count;
            _pedalPosition = 0.0f;
            _rpm = 0.0f;
            _rpmFiltered = 0.0f;
            _absVelocityInKmph = 0.0f;
            _torque = 0.0f;
            _transmissionRpm = 0.0f;
            _transmissionTorque = 0.0f;
            _shouldWeForceEngineLimited = 0.0f;
        }

        /// <summary>
        /// Gets a reference to the source <see cref="Dynamics"/>.
        /// </summary>
        public Dynamics Dynamics
        {
            // Looks the dynamics up through the singleton on every access, so each read pays a
            // lookup and depends on the entity still being registered.
            get => DynamicsSingleton.Instance.GetDynamicsByEntity(_entity);
        }

        /// <summary>
        /// Gets a value indicating whether this instance has been filled and
        /// contains valid data.
        /// </summary>
        public bool IsValid
        {
            get => _isValid;
        }

        /// <summary>
        /// Gets the current RPM level.
        /// </summary>
        public float RpmLevel
        {
            // Not captured by Fill: this reads live settings, so it can differ from the snapshot
            // values held in the other fields.
            get => Dynamics.DynamicSettings.EngineRpmLevel;
        }

        /// <summary>
        /// Gets the state of the <see cref="Engine"/>.
        /// </summary>
        public EngineState State
        {
            get => _state;
        }

        /// <summary>
        /// Gets the load coefficient.
        /// </summary>
        /// <remarks>
        /// Empirical value in the range [0, 1] that defines the pedal position.
        /// Keep in mind the pedal position can be alter by our input controller through assistance ratios.
        /// </remarks>
        public float LoadCoefficient
        {
            get
            {
                // Only Started passes the pedal through; Limited, Stalling and Stopped report zero
                // load even when the pedal is pressed. Any unknown state, including the Count
                // sentinel, also falls through to the pedal value.
                switch(_state)
                {
                    case EngineState.Limited:
                    case EngineState.Stalling:
                    case EngineState.Stopped:
                        return 0.0f;
                    case EngineState.Started:
                    default:
                        return _pedalPosition;
                }
            }
        }

        /// <summary>
        /// Gets the engine RPM.
        /// </summary>
        public float Rpm
        {
            get => _rpm;
        }

        /// <summary>
        /// Gets the filtered engine RPM.
        /// </summary>
        public float RpmFiltered
        {
            get => _rpmFiltered;
        }

        /// <summary>
        /// Gets the absolute value of the the vehicle translational velocity.
        /// </summary>
        public float AbsVelocityInKmph
        {
            get => _absVelocityInKmph;
        }

        /// <summary>
        /// Gets the engine torque.
        /// </summary>
        public float Torque
        {
            get => _torque;
        }

        /// <summary>
        /// Gets the output shaft RPM.
        /// </summary>
        public float TransmissionRpm
        {
            get => _transmissionRpm;
        }

        /// <summary>
        /// Gets the output shaft torque.
        /// </summary>
        public float TransmissionTorque
        {
            get => _transmissionTorque;
        }

        /// <summary>
        /// Gets the value indicting if we should force the engine to the Limited states.
        /// </summary>
        /// <remarks>
        /// 1.0f indicates to force the state otherwise 0.0f
        /// </remarks>
        public float ShouldWeForceEngineLimited
        {
            get => _shouldWeForceEngineLimited;
        }

        /// <summary>
        /// Fills this instance with data from the specified <see cref="Engine"/> data.
        /// </summary>
        internal void Fill(in NativeVehicleDynamics nativeDynamics, in NativeEngine engine, in NativeGearBox nativeGearBox)
        {
            _isValid = true;
            _state = engine.State;
            // This is the controlled pedal position, which may already be blended by the
            // assistance mixer rather than being raw player input.
            _pedalPosition = engine.Control.Position;
            _rpm = engine.Rpm;
            _rpmFiltered = engine.RpmFiltered;
            // Speed is unsigned, so reversing reports the same value as driving forward. For
            // example, -10 m/s becomes 36 km/h.
            _absVelocityInKmph = Mathf.Abs(nativeDynamics.LongitudinalVelocity) * Constants.MpsToKmph;
            _torque = engine.Torque;
            // Converts shaft velocity in revolutions per second to RPM, so 50 rps gives 3000 RPM.
            _transmissionRpm = nativeGearBox.OutputShaftVelocity * Constants.RpsToRpm;
            // Output torque is engine torque scaled by the overall gear ratio. For example, 200 Nm
            // through a 3.5 ratio gives 700 Nm.
            _transmissionTorque = nativeGearBox.GlobalRatioInputOutput * engine.Torque;
            // Encoded as a float flag rather than a bool. It is 1 when gearbox efficiency drops
            // below 0.95 and 0 otherwise, and exactly 0.95 counts as not limited.
            _shouldWeForceEngineLimited = nativeDynamics.GearboxEfficiencyRatio < 0.95f ? 1.0f : 0.0f;
        }

        /// <summary>
        /// Clears this instance and invalidates it.
        /// </summary>
        public void Clear()
        {
            // Mirrors the constructor's defaults; keep the two in sync when adding fields.
            _isValid = false;
            _state = EngineState.Count;
            _pedalPosition = 0.0f;
            _rpm = 0.0f;
            _rpmFiltered = 0.0f;
            _absVelocityInKmph = 0.0f;
            _torque = 0.0f;
            _transmissionRpm = 0.0f;
            _transmissionTorque = 0.0f;
            _shouldWeForceEngineLimited = 0.0f;
        }
    }
}

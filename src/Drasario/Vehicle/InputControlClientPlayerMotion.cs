/*
 * Packs the driver's steering angle and two braking flags into a small network form. Serialize
 * writes the steering float and then the flag byte, and Deserialize reads them in that same order.
 * FillFrom copies from native dynamics, and Lerp blends steering only.
 */
using Drasario.Common;
using Drasario.Serialization;
using Drasario.Vehicle.DOTS;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Vehicle
{
    internal struct InputControlClientPlayerMotion
    {
        /// <summary>
        /// 1 byte of flags plus a 4-byte float gives 5 bytes.
        /// </summary>
        internal const int DataBufferSize = sizeof(byte) + sizeof(float);
        
        private enum BrakingControl : byte
        {
            /// <summary>
            /// These values are passed to BitArray8 as bit positions, so both flags share one byte.
            /// </summary>
            BrakingActivated = 1, HandbrakingActivated = 2,
        }

        internal bool IsBrakingControlActive => _brakingControlValue.GetBit((byte) BrakingControl.BrakingActivated);

        internal bool IsHandbrakingControlActive => _brakingControlValue.GetBit((byte) BrakingControl.HandbrakingActivated);
        
        private BitArray8 _brakingControlValue;

        internal float SteeringControlAngle
        {
            get => _steeringControlAngle;
            // Clamps to ±Constants.Pi_2. Only Deserialize goes through this setter; FillFrom and
            // Lerp write the field directly without clamping.
            private set => _steeringControlAngle = math.clamp(value, -Constants.Pi_2, Constants.Pi_2);
        } 
        
        private float _steeringControlAngle;
        
        internal void Serialize(SerializationWriter writer)
        {
            writer.Write(SteeringControlAngle);
            _brakingControlValue.Serialize(writer);
        }
        
        internal void Deserialize(SerializationReader reader)
        {
            SteeringControlAngle = reader.ReadSingle();
            _brakingControlValue.Deserialize(reader);
        }
        
        internal void FillFrom(NativeVehicleDynamics nativeDynamics)
        {
            _steeringControlAngle = nativeDynamics.SteeringControl.Angle;
            _brakingControlValue.SetBit((byte) BrakingControl.BrakingActivated, nativeDynamics.BrakingControl.IsActive);
            _brakingControlValue.SetBit((byte) BrakingControl.HandbrakingActivated, nativeDynamics.BrakingControl.IsHandBrakeActive);
        }
        
        internal void Lerp(InputControlClientPlayerMotion inputControlClientPlayerMotionBegin, InputControlClientPlayerMotion inputControlClientPlayerMotionEnd, float coefficient)
        {
            _steeringControlAngle = math.lerp(inputControlClientPlayerMotionBegin._steeringControlAngle,
                inputControlClientPlayerMotionEnd._steeringControlAngle, coefficient);
            // The flags cannot be interpolated, so the begin snapshot's flags are kept for any
            // coefficient.
            _brakingControlValue = inputControlClientPlayerMotionBegin._brakingControlValue;
        }
    }
}

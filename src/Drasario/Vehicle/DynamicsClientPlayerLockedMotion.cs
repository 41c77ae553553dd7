/*
 * Bundles a locked-motion pose, engine and gearbox state, and driver inputs into one value. That
 * value can be filled from native simulation structs, written to or read from a serializer, or
 * blended between two snapshots. Each operation delegates to the three parts in the same order:
 * locked motion, mechanisms, then input control. Serialize and Deserialize must keep that order
 * identical for the bytes to line up. The read-only properties forward to the nested parts.
 */
using Drasario.Serialization;
using Drasario.Vehicle.DOTS;
using UnityEngine;

namespace Drasario.Vehicle
{
    public struct DynamicsClientPlayerLockedMotion
    {
        /// <summary>
        /// Fixed byte count for this snapshot; of it, the mechanisms part declares 5 bytes (float +
        /// byte) and the input part 5 bytes (byte + float).
        /// </summary>
        internal const int DataBufferSize = 38;

        private LockedMotion _lockedMotion;
        
        private MechanismsClientPlayerMotion _mechanismsClientPlayerMotion;
        
        private InputControlClientPlayerMotion _inputControlClientPlayerMotion;
        
        internal LockedMotion LockedMotion => _lockedMotion;
        
        internal MechanismsClientPlayerMotion MechanismsClientPlayerMotion => _mechanismsClientPlayerMotion;
        
        internal float EngineVelocity => _mechanismsClientPlayerMotion.EngineVelocity;

        internal GearBoxRatio GearBoxRatioId => _mechanismsClientPlayerMotion.GearBoxRatioId;
        
        internal InputControlClientPlayerMotion InputControlClientPlayerMotion => _inputControlClientPlayerMotion;
        
        internal bool IsBrakingControlActive => _inputControlClientPlayerMotion.IsBrakingControlActive;

        internal float SteeringControlAngle => _inputControlClientPlayerMotion.SteeringControlAngle;

        internal void Serialize(SerializationWriter writer)
        {
            _lockedMotion.Serialize(writer);
            _mechanismsClientPlayerMotion.Serialize(writer);
            _inputControlClientPlayerMotion.Serialize(writer);
        }

        internal void Deserialize(SerializationReader reader)
        {
            _lockedMotion.Deserialize(reader);
            _mechanismsClientPlayerMotion.Deserialize(reader);
            _inputControlClientPlayerMotion.Deserialize(reader);
        }
        
        internal void FillFrom(NativeVehicleDynamics nativeDynamics, NativeGearBox nativeGearBox, NativeEngine nativeEngine)
        {
            // The locked motion is replaced by a fresh instance before filling, while the other
            // two parts are filled in place.
            _lockedMotion = new LockedMotion();
            _lockedMotion.FillFromNative(nativeDynamics);
            _mechanismsClientPlayerMotion.FillFrom(nativeGearBox, nativeEngine);
            _inputControlClientPlayerMotion.FillFrom(nativeDynamics);
        }
        
        /// <summary>
        /// Each part blends between the begin and end snapshots by the same coefficient. Discrete
        /// values are handled per part: the gear ratio and braking flags take the begin snapshot's
        /// values.
        /// </summary>
        internal void Lerp(DynamicsClientPlayerLockedMotion beginDynamicsClientPlayerMotion, DynamicsClientPlayerLockedMotion endDynamicsClientPlayerMotion, float coefficient)
        {
            _lockedMotion.Lerp(beginDynamicsClientPlayerMotion._lockedMotion, endDynamicsClientPlayerMotion._lockedMotion, coefficient);
            _mechanismsClientPlayerMotion.Lerp(beginDynamicsClientPlayerMotion._mechanismsClientPlayerMotion, endDynamicsClientPlayerMotion._mechanismsClientPlayerMotion, coefficient);
            _inputControlClientPlayerMotion.Lerp(beginDynamicsClientPlayerMotion._inputControlClientPlayerMotion, endDynamicsClientPlayerMotion._inputControlClientPlayerMotion, coefficient);
        }
    }
}

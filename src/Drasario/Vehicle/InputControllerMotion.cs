/*
 * Captures driver input: engine and clutch pedal positions, the brake pedal, the handbrake, and
 * steering position and velocity. ApplyNative spreads these values over three native objects
 * (engine, clutch and vehicle dynamics), and FillFromNative gathers them back from the same three,
 * so both calls need all three passed in. The struct can also be copied, blended between two
 * inputs, serialized by key, and read from a SerializationReader in a fixed field order.
 */
using System;
using UnityEngine;
using UnityEngine.Serialization;
using Unity.Mathematics;

using Drasario.Serialization;
using Drasario.Vehicle.DOTS;

namespace Drasario.Vehicle
{
    /// <summary>
    /// As this is a struct, Set, Lerp, FillFromNative and Deserialize change only the variable they
    /// are called on; a copy obtained from a property or passed by value keeps its old values.
    /// [SerializeField] on the private fields lets Unity's own serialization store them.
    /// </summary>
    [Serializable]
    public struct InputControllerMotion : ISerializable
    {
        [SerializeField] private float _engineControlPedalPosition;
        [SerializeField] private float _clutchControlPedalPosition;
        [SerializeField] private float _brakingControlPedalPosition;
        [SerializeField] private float _brakingControlHandbrakePosition;
        [SerializeField] private float _steeringControlPosition;
        [SerializeField] private float _steeringControlVelocity;

        public float EngineControlPedalPosition => _engineControlPedalPosition;
        public float ClutchControlPedalPosition => _clutchControlPedalPosition;
        public float BrakingControlPedalPosition => _brakingControlPedalPosition;
        public float BrakingControlHandbrakePosition => _brakingControlHandbrakePosition;
        public float SteeringControlPosition => _steeringControlPosition;
        public float SteeringControlVelocity => _steeringControlVelocity;

        internal void Set(InputControllerMotion inputController)
        {
            _engineControlPedalPosition = inputController._engineControlPedalPosition;
            _clutchControlPedalPosition = inputController._clutchControlPedalPosition;
            _brakingControlPedalPosition = inputController._brakingControlPedalPosition;
            _brakingControlHandbrakePosition = inputController._brakingControlHandbrakePosition;
            _steeringControlPosition = inputController._steeringControlPosition;
            _steeringControlVelocity = inputController._steeringControlVelocity;
        }
        
        /// <summary>
        /// Each value has exactly one destination: the engine and clutch pedals go to their own
        /// native objects, and braking, handbrake and steering go to the dynamics.
        /// </summary>
        internal void ApplyNative(ref NativeVehicleDynamics nativeDynamics, ref NativeClutch nativeClutch, ref NativeEngine nativeEngine)
        {
            nativeEngine.ControlPedalPosition = _engineControlPedalPosition;
            nativeClutch.ControlPedalPosition = _clutchControlPedalPosition;
            
            nativeDynamics.BrakingControlPedalPosition = _brakingControlPedalPosition;
            nativeDynamics.BrakingControlHandBrakePedalPosition = _brakingControlHandbrakePosition;
            nativeDynamics.SteeringControlPosition = _steeringControlPosition;
            nativeDynamics.SteeringControlVelocity = _steeringControlVelocity;
        }
        
        /// <summary>
        /// Reads through the nested Control, BrakingControl and SteeringControl members, while
        /// ApplyNative writes flat members such as ControlPedalPosition, so each direction relies
        /// on different native members.
        /// </summary>
        internal void FillFromNative(in NativeVehicleDynamics nativeDynamics, in NativeClutch nativeClutch, in NativeEngine nativeEngine)
        {
            _engineControlPedalPosition = nativeEngine.Control.PedalPosition;
            _clutchControlPedalPosition = nativeClutch.Control.PedalPosition;
            _brakingControlPedalPosition = nativeDynamics.BrakingControl.PedalPosition;
            _brakingControlHandbrakePosition = nativeDynamics.BrakingControl.HandBrakePedalPosition;
            _steeringControlPosition = nativeDynamics.SteeringControl.Position;
            _steeringControlVelocity = nativeDynamics.SteeringControl.Velocity;
        }

        /// <summary>
        /// math.lerp does not clamp, so a coefficient past 1 overshoots the next input: steering 0
        /// before and 0.5 after gives 0.6 at 1.2.
        /// </summary>
        internal void Lerp(InputControllerMotion previousMotion, InputControllerMotion nextMotion, float coefficient)
        {
            _engineControlPedalPosition = math.lerp(previousMotion._engineControlPedalPosition, nextMotion._engineControlPedalPosition, coefficient);
            _clutchControlPedalPosition = math.lerp(previousMotion._clutchControlPedalPosition, nextMotion._clutchControlPedalPosition, coefficient);
            _brakingControlPedalPosition = math.lerp(previousMotion._brakingControlPedalPosition, nextMotion._brakingControlPedalPosition, coefficient);
            _brakingControlHandbrakePosition = math.lerp(previousMotion._brakingControlHandbrakePosition, nextMotion._brakingControlHandbrakePosition, coefficient);
            _steeringControlPosition = math.lerp(previousMotion._steeringControlPosition, nextMotion._steeringControlPosition, coefficient);
            _steeringControlVelocity = math.lerp(previousMotion._steeringControlVelocity, nextMotion._steeringControlVelocity, coefficient);
        }
    
        public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            serializer.Serialize(ref _engineControlPedalPosition,"enginePosition");
            serializer.Serialize(ref _clutchControlPedalPosition,"clutchPosition");
            serializer.Serialize(ref _brakingControlPedalPosition,"brakingControlPosition");
            serializer.Serialize(ref _brakingControlHandbrakePosition,"handbrakingControlPosition");
            serializer.Serialize(ref _steeringControlPosition,"steeringControlPosition");
            serializer.Serialize(ref _steeringControlVelocity,"steeringControlVelocity");
        }

        /// <summary>
        /// Reads five singles strictly in the order engine, clutch, brake, steering position,
        /// steering velocity; key names play no part here, only order. The handbrake is not in this
        /// sequence and is set to 0.
        /// </summary>
        public void Deserialize(SerializationReader reader)
        {
            _engineControlPedalPosition = reader.ReadSingle();
            _clutchControlPedalPosition = reader.ReadSingle();
            _brakingControlPedalPosition = reader.ReadSingle();
            _brakingControlHandbrakePosition = 0;
            _steeringControlPosition = reader.ReadSingle();
            _steeringControlVelocity = reader.ReadSingle();
        }
    }
}

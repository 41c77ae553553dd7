/*
 * Carries a vehicle's motion snapshot. FillFrom copies native dynamics, dynamics infos, gearbox
 * and engine state into a DynamicsClientPlayerMotion payload. Serialize appends the payload after
 * the base message fields, and Deserialize restores it in the same order on the receiving side.
 * The read-only properties expose single fields of that payload (steering angle, acceleration,
 * engine velocity, gear ratio, braking, lite motion).
 */
using Drasario.Serialization;
using Drasario.Vehicle.DOTS;
using UnityEngine;

namespace Drasario.Vehicle
{
    public sealed class MotionClientPlayerMessage : ClientPlayerMessage
    {
        private const int DataBufferSize = 84;

        public MotionClientPlayerMessage(byte id)
        : base((int)NetworkClientPlayerMessageType.Motion, id, false, false, DataBufferSize)
        {

        }

        internal DynamicsClientPlayerMotion DynamicsClientPlayerMotion
        {
            get { return _dynamicsClientPlayerMotion; }
        }

        internal float SteeringControlAngle
        {
            // Each accessor reads straight from the payload, so it reflects the latest FillFrom or
            // Deserialize.
            get => _dynamicsClientPlayerMotion.SteeringControlAngle;
        }
        internal Vector3 Acceleration
        {
            get => _dynamicsClientPlayerMotion.Acceleration;
        }
        internal float EngineVelocity
        {
            get => _dynamicsClientPlayerMotion.EngineVelocity;
        }
        internal GearBoxRatio GearBoxRatioId
        {
            get => _dynamicsClientPlayerMotion.GearBoxRatioId;
        }
        internal bool IsBrakingControlActive
        {
            get => _dynamicsClientPlayerMotion.IsBrakingControlActive;
        }
        internal LiteMotion LiteMotion
        {
            get => _dynamicsClientPlayerMotion.LiteMotion;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        internal void FillFrom(Dynamics dynamics)
        {
            _dynamicsClientPlayerMotion.FillFrom(dynamics.NativeDynamics, dynamics.NativeDynamicsInfos, dynamics.NativeGearBox, dynamics.NativeEngine);
        }

        protected internal override void Serialize(SerializationWriter writer)
        {
            base.Serialize(writer);
            // The payload goes after the base fields; Deserialize must read it in this same
            // position.
            _dynamicsClientPlayerMotion.Serialize(writer);
        }

        protected internal override void Deserialize(SerializationReader reader)
        {
            base.Deserialize(reader);
            _dynamicsClientPlayerMotion.Deserialize(reader);
        }

        private DynamicsClientPlayerMotion _dynamicsClientPlayerMotion;
    }
}

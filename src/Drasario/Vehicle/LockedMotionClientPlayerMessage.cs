/*
 * Locked-motion message that wraps a DynamicsClientPlayerLockedMotion payload. FillFrom fills the
 * payload from a Dynamics' native dynamics, gearbox and engine. The payload is written after the
 * base message fields and read back in the same order, so Serialize and Deserialize must stay
 * symmetric.
 */
using Drasario.Serialization;
using Drasario.Vehicle;
using Drasario.Vehicle.DOTS;

namespace Drasario.Vehicle
{
    public class LockedMotionClientPlayerMessage : ClientPlayerMessage
    {
        private const int DataBufferSize = 48;

        public LockedMotionClientPlayerMessage(byte id)
        : base((int)NetworkClientPlayerMessageType.LockedMotion, id, false, false, DataBufferSize)
        {
            // The payload is created once here and reused by every FillFrom and Deserialize on
            // this message.
            _dynamicsClientPlayerLockedMotion = new DynamicsClientPlayerLockedMotion();
        }

        internal DynamicsClientPlayerLockedMotion DynamicsClientPlayerLockedMotion
        {
            get { return _dynamicsClientPlayerLockedMotion; }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        protected internal override void Serialize(SerializationWriter writer)
        {
            base.Serialize(writer);

            _dynamicsClientPlayerLockedMotion.Serialize(writer);
        }

        protected internal override void Deserialize(SerializationReader reader)
        {
            base.Deserialize(reader);

            // Reads the base fields first, then the payload, mirroring the order Serialize writes
            // them.
            _dynamicsClientPlayerLockedMotion.Deserialize(reader);
        }

        internal void FillFrom(Dynamics dynamics)
        {
            _dynamicsClientPlayerLockedMotion.FillFrom(dynamics.NativeDynamics, dynamics.NativeGearBox, dynamics.NativeEngine);
        }

        private DynamicsClientPlayerLockedMotion _dynamicsClientPlayerLockedMotion;
    }
}

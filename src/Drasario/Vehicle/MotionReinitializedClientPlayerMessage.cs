/*
 * Announces that a vehicle's motion was reinitialized. It keeps a reference to the local Dynamics,
 * and only a LiteMotion crosses the wire, in its optimized form after the base fields.
 */
using Drasario.Serialization;
using Drasario.Vehicle.DOTS;

namespace Drasario.Vehicle
{
    public sealed class MotionReinitializedClientPlayerMessage : ClientPlayerMessage
    {
        private const int DataBufferSize = 54;

        public MotionReinitializedClientPlayerMessage(byte id, Dynamics dynamics)
        : base((int)NetworkClientPlayerMessageType.MotionReinitialized, id, true, false, DataBufferSize)
        {
            _dynamics = dynamics;
            _liteMotion = new LiteMotion();
        }

        internal Dynamics Dynamics
        {
            get { return _dynamics; }
        }
        internal LiteMotion LiteMotion
        {
            get { return _liteMotion; }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            // Clearing the reference on dispose stops the message from keeping the vehicle's
            // Dynamics reachable.
            _dynamics = null;
        }

        protected internal override void Serialize(SerializationWriter writer)
        {
            base.Serialize(writer);

            // Serialize and Deserialize must both use the optimized LiteMotion form to stay
            // symmetric.
            _liteMotion.SerializeOptimized(writer);
        }

        protected internal override void Deserialize(SerializationReader reader)
        {
            base.Deserialize(reader);

            _liteMotion.DeserializeOptimized(reader);
        }

        private Dynamics _dynamics;
        private LiteMotion _liteMotion;
    }
}

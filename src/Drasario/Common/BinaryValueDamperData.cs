/*
 * Holds a damper's description (maximum value, convergence time, maximum acceleration, default
 * maximum velocity and three default flags packed into a bit array) and writes it to or reads it
 * from a binary stream. SerializeDescription and DeserializeDescription must use the same order,
 * three booleans then four floats. If the orders differ, every later value is read from the wrong
 * bytes.
 */
using Drasario.Serialization;

namespace Drasario.Common {
    public class BinaryValueDamperData : IValueDamperData {
        //---------------------------
        // Description
        //---------------------------

        private BitArray _defaultFlags;
        private float _maxAcceleration, _defaultMaxVelocity, _maxValue;
        /// <summary>
        /// Starts at 1, but the only constructor overwrites it with its argument.
        /// </summary>
        private float _convergenceTime = 1;

        /// <summary>
        /// The three default flags are bits 2, 4 and 1 of _defaultFlags. DefaultFlags exposes the
        /// raw bits.
        /// </summary>
        private bool IsDefaultVelocityControlled { get { return _defaultFlags.GetBit(2); } set { _defaultFlags.SetBit(2, value); } }
        private bool IsDefaultVelocityClamped { get { return _defaultFlags.GetBit(4); } set { _defaultFlags.SetBit(4, value); } }
        private bool IsDefaultAccelerationClamped { get { return _defaultFlags.GetBit(1); } set { _defaultFlags.SetBit(1, value); } }

        public float MaxAcceleration => _maxAcceleration;

        public float MaxValue => _maxValue;

        //---------------------------
        // Properties
        //---------------------------

        public float ConvergenceTime => _convergenceTime;

        public float DefaultMaxVelocity => _defaultMaxVelocity;

        public BitArray DefaultFlags => _defaultFlags;

        /// <summary>
        /// Only the maximum value and convergence time are set here; maximum acceleration and
        /// default maximum velocity stay 0 until deserialization fills them.
        /// </summary>
        public BinaryValueDamperData(float maxValue, float convergenceTime) {
            _maxValue = maxValue;
            _convergenceTime = convergenceTime;
        }

        //---------------------------
        // Serializers
        //---------------------------

        public void SerializeDescription(SerializationWriter writer) {
            // Flags are written as velocity-controlled, acceleration-clamped, velocity-clamped,
            // which is bits 2, 1, 4 rather than bit order.
            writer.Write(IsDefaultVelocityControlled);
            writer.Write(IsDefaultAccelerationClamped);
            writer.Write(IsDefaultVelocityClamped);
            writer.Write(_maxAcceleration);
            writer.Write(_defaultMaxVelocity);
            writer.Write(_maxValue);
            writer.Write(_convergenceTime);
        }

        public void DeserializeDescription(SerializationReader reader) {
            IsDefaultVelocityControlled = reader.ReadBoolean();
            IsDefaultAccelerationClamped = reader.ReadBoolean();
            IsDefaultVelocityClamped = reader.ReadBoolean();
            _maxAcceleration = reader.ReadSingle();
            _defaultMaxVelocity = reader.ReadSingle();
            _maxValue = reader.ReadSingle();
            _convergenceTime = reader.ReadSingle();
        }

        public void PostDeserializeDescription() { }
    }
} //end of namespace Drasario.Common

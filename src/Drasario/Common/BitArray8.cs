/*
 * Packs eight boolean flags into one byte. That byte is saved by both the project's serializer and
 * Unity, and is written to or read from a SerializationWriter/SerializationReader as a single
 * byte. Flags are addressed by mask rather than by index, so callers pass values such as 1, 2, 4 …
 * 128, or several of them ORed together.
 */
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Common
{
    public struct BitArray8
    {
        public static BitArray Full { get { return new BitArray(-1); } }

        /// <summary>
        /// Private but serialized by both serializers and hidden in the inspector; Data is the only
        /// public way to read or replace the whole byte.
        /// </summary>
        [DtdSerializeField]
        [SerializeField]
        [HideInInspector]
        private byte _data;

        public byte Data { get { return _data; } set { _data = value; } }

        public BitArray8(byte data)
        {
            _data = data;
        }

        public static bool operator ==(BitArray8 firstBitArray, BitArray8 secondBitArray)
        {
            if (firstBitArray == null || secondBitArray == null)
            {
                return firstBitArray == null && secondBitArray == null;
            }

            return firstBitArray.Data == secondBitArray.Data;
        }

        public static bool operator !=(BitArray8 firstBitArray, BitArray8 secondBitArray)
        {
            if (firstBitArray == null || secondBitArray == null)
            {
                return firstBitArray != null || secondBitArray != null;
            }

            return firstBitArray.Data != secondBitArray.Data;
        }

        public void Serialize(SerializationWriter writer)
        {
            writer.Write(_data);
        }

        public void Deserialize(SerializationReader reader)
        {
            _data = reader.ReadByte();
        }

        /// <summary>
        /// bit is a mask, not a position: with _data 0b0101, SetBit(0b0010, true) gives 0b0111, and
        /// SetBit(0b0001, false) then gives 0b0110; a mask with several bits sets or clears all of
        /// them at once.
        /// </summary>
        public void SetBit(byte bit, bool state)
        {
            if (state)
                _data |= bit;
            else
                _data &= (byte)(~bit);
        }

        /// <summary>
        /// True if any bit of the mask is set, so GetBit(0b0011) is false on 0b0100 and true on
        /// 0b0010.
        /// </summary>
        public bool GetBit(byte bit)
        {
            return (_data & bit) != 0;
        }

        public void Clear()
        {
            _data = 0;
        }

        public void Fill()
        {
            _data = 255;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (!(obj is BitArray8))
            {
                return false;
            }

            BitArray8 data = (BitArray8)obj;

            return _data == data.Data;
        }

        public bool Equals(BitArray bitArray)
        {
            return _data == bitArray.Data;
        }

        /// <summary>
        /// The byte widened to int, so equal Data values always give equal hashes, and each of the
        /// 256 values gets its own hash.
        /// </summary>
        public override int GetHashCode()
        {
            return _data;
        }
    }
}

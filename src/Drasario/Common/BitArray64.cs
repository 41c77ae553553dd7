/*
 * A 64-bit flag set kept in one unsigned long. It uses masks the same way as the 32-bit BitArray
 * but has no ISerializable or Lerp members. Serialize and Deserialize write and read the value as
 * a UInt64, so both sides must use this pair. Equality compares only the stored value.
 */
using System;
using UnityEngine;
using Drasario.Serialization;

namespace Drasario.Common
{
    public struct BitArray64
    {
        [SerializeField] [DtdSerializeField] [HideInInspector]
        private UInt64 _data;
        public UInt64 Data { get { return _data; } set { _data = value; } }

        public BitArray64(UInt64 data) : this()
        {
            _data = data;
        }

        public static BitArray64 Full
        {
            get
            {
                // Complementing zero sets all 64 bits, so Full.GetBit returns true for any nonzero
                // mask.
                return new BitArray64(~System.Convert.ToUInt64(0));
            }
        }

        public static bool operator ==(BitArray64 firstBitArray, BitArray64 secondBitArray)
        {
            if (ReferenceEquals(firstBitArray, null) || ReferenceEquals(secondBitArray, null))
            {
                return ReferenceEquals(firstBitArray, null) && ReferenceEquals(secondBitArray, null);
            }
            return firstBitArray.Data == secondBitArray.Data;
        }

        public static bool operator !=(BitArray64 firstBitArray, BitArray64 secondBitArray)
        {
            if (ReferenceEquals(firstBitArray, null) || ReferenceEquals(secondBitArray, null))
            {
                return !ReferenceEquals(firstBitArray, null) || !ReferenceEquals(secondBitArray, null);
            }
            return firstBitArray.Data != secondBitArray.Data;
        }

        public void Serialize(SerializationWriter writer)
        {
            writer.Write(_data);
        }

        public void Deserialize(SerializationReader reader)
        {
            _data = reader.ReadUInt64();
        }

        /// <summary>
        /// The mask is unsigned, so the top flag needs a value such as 1UL &lt;&lt; 63. For
        /// example, data 0xF with SetBit(0x3, false) leaves 0xC.
        /// </summary>
        public void SetBit(UInt64 bit, bool state)
        {
            if (state)
            {
                _data |= bit;
            }
            else
            {
                _data &= ~bit;
            }
        }

        public bool GetBit(UInt64 bit)
        {
            // Returns true when the mask shares any set bit with the value, not only when all of
            // its bits are set.
            return (_data & bit) != 0;
        }

        public void Clear()
        {
            _data = 0;
        }

        public void Fill()
        {
            // Sets the same all-ones value as Full, but in place.
            _data = ~System.Convert.ToUInt64(0);
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (!(obj is BitArray64))
                return false;

            BitArray64 p = (BitArray64)obj;
            return _data == p.Data;
        }

        public bool Equals(BitArray64 bitArray)
        {
            if (ReferenceEquals(bitArray, null))
            {
                return false;
            }
            return (_data == bitArray.Data);
        }

        public override int GetHashCode()
        {
            // UInt64.GetHashCode folds the 64 bits into an int, so different values can collide
            // while equal values still match.
            return _data.GetHashCode();
        }
    }
}

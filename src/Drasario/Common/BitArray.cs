/*
 * A 32-bit flag set kept in one int. SetBit and GetBit take a mask rather than a bit index, so one
 * call can set or test several flags. The value is stored in two ways: Serialize(ISerializer)
 * passes the int by ref under a label, while Serialize(SerializationWriter) and
 * Deserialize(SerializationReader) write and read it as a raw Int32. Equality and hashing look
 * only at the stored int.
 */
using UnityEngine;
using System.Collections;
using Drasario.Serialization;

namespace Drasario.Common
{
    public struct BitArray : ISerializable
    {
        [SerializeField] [DtdSerializeField] [HideInInspector]
        private int _data;
        public int Data { get { return _data; } set { _data = value; } }

        public BitArray(int data) : this()
        {
            _data = data;
        }

        public static BitArray Full
        {
            get
            {
                // -1 in two's complement has all 32 bits set, so every mask tests true.
                return new BitArray(-1);
            }
        }

        public static bool operator ==(BitArray firstBitArray, BitArray secondBitArray)
        {
            if (ReferenceEquals(firstBitArray, null) || ReferenceEquals(secondBitArray, null))
            {
                return ReferenceEquals(firstBitArray, null) && ReferenceEquals(secondBitArray, null);
            }
            return firstBitArray.Data == secondBitArray.Data;
        }

        public static bool operator !=(BitArray firstBitArray, BitArray secondBitArray)
        {
            if (ReferenceEquals(firstBitArray, null) || ReferenceEquals(secondBitArray, null))
            {
                return !ReferenceEquals(firstBitArray, null) || !ReferenceEquals(secondBitArray, null);
            }
            return firstBitArray.Data != secondBitArray.Data;
        }

        public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            serializer.Serialize(ref _data, "bit array data");
        }

        public void Lerp(BitArray bitArray1, BitArray bitArray2, float ratio)
        {
            // This switches between the two values rather than blending them: only a ratio of 1 or
            // more gives bitArray2, so 0.99 still gives bitArray1.
            _data = ratio >= 1f ? bitArray2._data : bitArray1._data;
        }

        public void Serialize(SerializationWriter writer)
        {
            writer.Write(_data);
        }

        public void Deserialize(SerializationReader reader)
        {
            _data = reader.ReadInt32();
        }

        public void SetBit(int bit, bool state)
        {
            // With data 5 (binary 101), SetBit(4, false) clears bit 2 and leaves 1, while
            // SetBit(2, true) gives 7.
            if (state)
            {
                _data |= bit;
            }
            else
            {
                _data &= ~bit;
            }
        }
        
        public bool GetBit(int bit)
        {
            // Returns true if any bit of the mask is set, so data 2 with mask 6 returns true.
            return (_data & bit) != 0;
        }

        public void Clear()
        {
            _data = 0;
        }

        public void Fill()
        {
            _data = -1;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (!(obj is BitArray))
                return false;

            BitArray p = (BitArray)obj;
            return _data == p.Data;
        }

        public bool Equals(BitArray bitArray)
        {
            return _data == bitArray.Data;
        }
        public override int GetHashCode()
        {
            // Returning the int itself makes equal values hash equally, which matches Equals.
            return _data;
        }
    }
}

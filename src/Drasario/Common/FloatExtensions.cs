using System;
using Drasario.Common.RealTimeNetwork;
using Drasario.Serialization;

namespace Drasario.Common
{
    /// <summary>
    /// Compact float encodings for network and save streams. EncodeToShort stores a float as a
    /// half-precision value (about three significant digits, up to 65504); one byte keeps the
    /// half's top byte (sign, exponent and two mantissa bits).
    /// </summary>
    public static class FloatExtensions
    {
        public static short EncodeToShort( this float value )
        {
            return BitConverter.HalfToInt16Bits( (Half)value );
        }

        public static float DecodeToSingle( this short value )
        {
            return (float)BitConverter.Int16BitsToHalf( value );
        }

        /// <summary>
        /// Writes packingSize bytes; the reader must pass the same size.
        /// </summary>
        public static void SerializeOptimized( this float value, SerializationWriter writer, FloatPackingSize packingSize )
        {
            switch ( packingSize )
            {
                case FloatPackingSize.Byte1:
                    writer.Write( (byte)( (ushort)value.EncodeToShort() >> 8 ) );
                    break;
                case FloatPackingSize.Bytes2:
                    writer.Write( value.EncodeToShort() );
                    break;
                default:
                    writer.Write( value );
                    break;
            }
        }

        public static void DeserializeOptimized( ref float value, SerializationReader reader, FloatPackingSize packingSize )
        {
            switch ( packingSize )
            {
                case FloatPackingSize.Byte1:
                    value = ( (short)( reader.ReadByte() << 8 ) ).DecodeToSingle();
                    break;
                case FloatPackingSize.Bytes2:
                    value = reader.ReadInt16().DecodeToSingle();
                    break;
                default:
                    value = reader.ReadSingle();
                    break;
            }
        }
            public static float Square( this float value )
        {
            return value * value;
        }

        /// <summary>
        /// Rounds to the nearest multiple of deviation, e.g. 12.4 with 5 gives 10 and 12.6 gives
        /// 15. A deviation of 0 leaves the value as it is.
        /// </summary>
        public static float RoundWithDeviation( this float value, float deviation )
        {
            return deviation == 0f ? value : UnityEngine.Mathf.Round( value / deviation ) * deviation;
        }

        /// <summary>
        /// Rounds up to the next multiple of deviation, e.g. 11 with 5 gives 15.
        /// </summary>
        public static float CeilWithDeviation( this float value, float deviation )
        {
            return deviation == 0f ? value : UnityEngine.Mathf.Ceil( value / deviation ) * deviation;
        }
            /// <summary>
        /// Remainder that is never negative for a positive modulo, e.g. -1 modulo 4 gives 3.
        /// </summary>
        public static float Modulo( this float value, float modulo )
        {
            return value - modulo * UnityEngine.Mathf.Floor( value / modulo );
        }
            public static float Sum( this float[] values )
        {
            float sum = 0f;
            for ( int i = 0; i < values.Length; i++ )
                sum += values[i];
            return sum;
        }
    }
}

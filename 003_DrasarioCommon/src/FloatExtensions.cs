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
    }
}

/*
 * Converts primitive numbers to and from little-endian bytes in caller-supplied arrays, so no
 * buffer is allocated per call. Each GetBytes overload writes the value least significant byte
 * first, starting at index 0 of the output array. The matching TryGetValue overload reads the same
 * layout back from any start index. Arrays that are too small are reported through the logger:
 * writers then leave the array untouched, and readers return false with the value set to zero.
 * Floats and doubles travel as their raw IEEE 754 bit patterns.
 */
using Drasario.Common;
using Unity.Mathematics;

namespace Drasario.Common
{
    public static class NoAllocBytesConverter
    {
        /// <summary>
        /// Byte widths of each supported type. The size checks compare against these, and callers
        /// can use them to size buffers and to step startIndex when reading several values from one
        /// array.
        /// </summary>
        public const int USHORT_BYTES = 2;
        public const int SHORT_BYTES = 2;
        public const int UINT_BYTES = 4;
        public const int INT_BYTES = 4;
        public const int ULONG_BYTES = 8;
        public const int LONG_BYTES = 8;
        public const int FLOAT_BYTES = 4;
        public const int DOUBLE_BYTES = 8;

        /// <summary>
        /// Writes indexes 0 and 1 only. The array is never resized or replaced, so it must already
        /// hold at least two bytes. Example: 0x1234 becomes {0x34, 0x12}.
        /// </summary>
        public static void GetBytes(ushort value, ref byte[] outputBuffer)
        {
            if (outputBuffer.Length < USHORT_BYTES)
            {
                IDrasarioLogger.LogError<CommonRuntimeTags>("Not enough bytes in provided array to write values");
                return;
            }

            outputBuffer[0] = (byte)(value & 0xFF);
            outputBuffer[1] = (byte)(value >> 8 & 0xFF);
        }

        /// <summary>
        /// Reads two bytes at startIndex, low byte first, and rebuilds the value with OR. The check
        /// needs startIndex + 2 to fit, so a 3-byte array accepts startIndex 0 or 1. Example:
        /// {0x34, 0x12} gives 0x1234.
        /// </summary>
        public static bool TryGetValue(byte[] bytes, out ushort value, int startIndex = 0)
        {
            value = 0;
            if (bytes.Length < startIndex + USHORT_BYTES)
            {
                IDrasarioLogger.LogError<CommonRuntimeTags>("Not enough bytes in provided array to read value");
                return false;
            }
                
            value |= bytes[startIndex];
            value |= (ushort) (bytes[startIndex + 1] << 8);
            return true;
        }

        /// <summary>
        /// The shift promotes the short to int and keeps its sign, and the mask keeps only the low
        /// eight bits. Example: -2 (0xFFFE) gives {0xFE, 0xFF}.
        /// </summary>
        public static void GetBytes(short value, ref byte[] outputBuffer)
        {
            if (outputBuffer.Length < SHORT_BYTES)
            {
                IDrasarioLogger.LogError<CommonRuntimeTags>("Not enough bytes in provided array to write values");
                return;
            }
            
            outputBuffer[0] = (byte)(value & 0xFF);
            outputBuffer[1] = (byte)(value >> 8 & 0xFF);
        }

        /// <summary>
        /// Trace for {0xFE, 0xFF}: the low byte sets 0x00FE, then (short)(0xFF &lt;&lt; 8) is -256
        /// (0xFF00), and ORing both gives -2. Negative values therefore round-trip through two's
        /// complement.
        /// </summary>
        public static bool TryGetValue(byte[] bytes, out short value, int startIndex = 0)
        {
            value = 0;
            if (bytes.Length < startIndex + SHORT_BYTES)
            {
                IDrasarioLogger.LogError<CommonRuntimeTags>("Not enough bytes in provided array to read value");
                return false;
            }
                
            value |= bytes[startIndex];
            value |= (short) (bytes[startIndex + 1] << 8);
            return true;
        }

        /// <summary>
        /// Four bytes, least significant first: 0x11223344 becomes {0x44, 0x33, 0x22, 0x11}.
        /// </summary>
        public static void GetBytes(uint value, ref byte[] outputBuffer)
        {
            if (outputBuffer.Length < UINT_BYTES)
            {
                IDrasarioLogger.LogError<CommonRuntimeTags>("Not enough bytes in provided array to write values");
                return;
            }
            
            outputBuffer[0] = (byte) (value & 0xFF);
            outputBuffer[1] = (byte) (value >> 8 & 0xFF);
            outputBuffer[2] = (byte) (value >> 16 & 0xFF);
            outputBuffer[3] = (byte) (value >> 24 & 0xFF);
        }

        /// <summary>
        /// Each byte is shifted as an int, so a top byte of 0x80 or more yields a negative int
        /// before the cast to uint. In the default unchecked context the cast keeps the same bits.
        /// </summary>
        public static bool TryGetValue(byte[] bytes, out uint value, int startIndex = 0)
        {
            value = 0;
            if (bytes.Length < startIndex + UINT_BYTES)
            {
                IDrasarioLogger.LogError<CommonRuntimeTags>("Not enough bytes in provided array to read value");
                return false;
            }
            
            value |= bytes[startIndex];
            value |= (uint) (bytes[startIndex + 1] << 8);
            value |= (uint) (bytes[startIndex + 2] << 16);
            value |= (uint) (bytes[startIndex + 3] << 24);
            return true;
        }

        /// <summary>
        /// Same layout as the uint writer. Negative values keep their two's complement bits, so -1
        /// becomes {0xFF, 0xFF, 0xFF, 0xFF}.
        /// </summary>
        public static void GetBytes(int value, ref byte[] outputBuffer)
        {
            if (outputBuffer.Length < INT_BYTES)
            {
                IDrasarioLogger.LogError<CommonRuntimeTags>("Not enough bytes in provided array to write values");
                return;
            }
            
            outputBuffer[0] = (byte) (value & 0xFF);
            outputBuffer[1] = (byte) (value >> 8 & 0xFF);
            outputBuffer[2] = (byte) (value >> 16 & 0xFF);
            outputBuffer[3] = (byte) (value >> 24 & 0xFF);
        }

        /// <summary>
        /// Shifting the top byte into bit 31 sets the sign, so {0xFF, 0xFF, 0xFF, 0xFF} reads back
        /// as -1.
        /// </summary>
        public static bool TryGetValue(byte[] bytes, out int value, int startIndex = 0)
        {
            value = 0;
            if (bytes.Length < startIndex + UINT_BYTES)
            {
                IDrasarioLogger.LogError<CommonRuntimeTags>("Not enough bytes in provided array to read value");
                return false;
            }
            
            value |= bytes[startIndex];
            value |= bytes[startIndex + 1] << 8;
            value |= bytes[startIndex + 2] << 16;
            value |= bytes[startIndex + 3] << 24;
            return true;
        }

        /// <summary>
        /// Eight bytes, least significant first. The shifts act on the 64-bit value, so bytes 4 to
        /// 7 come from the upper half.
        /// </summary>
        public static void GetBytes(ulong value, ref byte[] outputBuffer)
        {
            if (outputBuffer.Length < ULONG_BYTES)
            {
                IDrasarioLogger.LogError<CommonRuntimeTags>("Not enough bytes in provided array to write values");
                return;
            }
            
            outputBuffer[0] = (byte) (value & 0xFF);
            outputBuffer[1] = (byte) (value >> 8 & 0xFF);
            outputBuffer[2] = (byte) (value >> 16 & 0xFF);
            outputBuffer[3] = (byte) (value >> 24 & 0xFF);
            outputBuffer[4] = (byte) (value >> 32 & 0xFF);
            outputBuffer[5] = (byte) (value >> 40 & 0xFF);
            outputBuffer[6] = (byte) (value >> 48 & 0xFF);
            outputBuffer[7] = (byte) (value >> 56 & 0xFF);
        }

        /// <summary>
        /// Each byte is cast to ulong before shifting. An int shift uses only the low five bits of
        /// its count, so an uncast byte &lt;&lt; 32 would land back in bits 0 to 7.
        /// </summary>
        public static bool TryGetValue(byte[] bytes, out ulong value, int startIndex = 0)
        {
            value = 0;
            if (bytes.Length < startIndex + ULONG_BYTES)
            {
                IDrasarioLogger.LogError<CommonRuntimeTags>("Not enough bytes in provided array to read value");
                return false;
            }
            
            value |= bytes[startIndex];
            value |= (ulong) bytes[startIndex + 1] << 8;
            value |= (ulong) bytes[startIndex + 2] << 16;
            value |= (ulong) bytes[startIndex + 3] << 24;
            value |= (ulong) bytes[startIndex + 4] << 32;
            value |= (ulong) bytes[startIndex + 5] << 40;
            value |= (ulong) bytes[startIndex + 6] << 48;
            value |= (ulong) bytes[startIndex + 7] << 56;
            return true;
        }

        /// <summary>
        /// The right shift on a long copies the sign bit, which the 0xFF mask discards, so -1
        /// becomes eight 0xFF bytes.
        /// </summary>
        public static void GetBytes(long value, ref byte[] outputBuffer)
        {
            if (outputBuffer.Length < LONG_BYTES)
            {
                IDrasarioLogger.LogError<CommonRuntimeTags>("Not enough bytes in provided array to write values");
                return;
            }
            
            outputBuffer[0] = (byte) (value & 0xFF);
            outputBuffer[1] = (byte) (value >> 8 & 0xFF);
            outputBuffer[2] = (byte) (value >> 16 & 0xFF);
            outputBuffer[3] = (byte) (value >> 24 & 0xFF);
            outputBuffer[4] = (byte) (value >> 32 & 0xFF);
            outputBuffer[5] = (byte) (value >> 40 & 0xFF);
            outputBuffer[6] = (byte) (value >> 48 & 0xFF);
            outputBuffer[7] = (byte) (value >> 56 & 0xFF);
        }

        /// <summary>
        /// As in the ulong reader, each byte is widened to long before shifting. The top byte lands
        /// in bits 56 to 63 and sets the sign when it is 0x80 or more.
        /// </summary>
        public static bool TryGetValue(byte[] bytes, out long value, int startIndex = 0)
        {
            value = 0;
            if (bytes.Length < startIndex + LONG_BYTES)
            {
                IDrasarioLogger.LogError<CommonRuntimeTags>("Not enough bytes in provided array to read value");
                return false;
            }
            
            value |= bytes[startIndex];
            value |= (long) bytes[startIndex + 1] << 8;
            value |= (long) bytes[startIndex + 2] << 16;
            value |= (long) bytes[startIndex + 3] << 24;
            value |= (long) bytes[startIndex + 4] << 32;
            value |= (long) bytes[startIndex + 5] << 40;
            value |= (long) bytes[startIndex + 6] << 48;
            value |= (long) bytes[startIndex + 7] << 56;
            return true;
        }

        /// <summary>
        /// Copies the float's bits into a uint through a pointer rather than converting the number,
        /// so the IEEE 754 pattern is kept exactly. Example: 1.0f has bits 0x3F800000 and is
        /// written as {0x00, 0x00, 0x80, 0x3F}. The project must allow unsafe code.
        /// </summary>
        public static unsafe void GetBytes(float value, ref byte[] outputBuffer)
        {
            if (outputBuffer.Length < FLOAT_BYTES)
            {
                IDrasarioLogger.LogError<CommonRuntimeTags>("Not enough bytes in provided array to write values");
                return;
            }
            
            uint bits = *((uint*)&value);
            
            outputBuffer[0] = (byte) (bits & 0xFF);
            outputBuffer[1] = (byte) (bits >> 8 & 0xFF);
            outputBuffer[2] = (byte) (bits >> 16 & 0xFF);
            outputBuffer[3] = (byte) (bits >> 24 & 0xFF);
        }

        /// <summary>
        /// Rebuilds the 32-bit pattern from four bytes and reinterprets it as a float, so negative
        /// zero and NaN bit patterns come back unchanged.
        /// </summary>
        public static unsafe bool TryGetValue(byte[] bytes, out float value, int startIndex = 0)
        {
            value = 0.0f;
            
            if (bytes.Length < startIndex + FLOAT_BYTES)
            {
                IDrasarioLogger.LogError<CommonRuntimeTags>("Not enough bytes in provided array to read value");
                return false;
            }

            uint bits = 0;
            
            bits |= bytes[startIndex];
            bits |= (uint) bytes[startIndex + 1] << 8;
            bits |= (uint) bytes[startIndex + 2] << 16;
            bits |= (uint) bytes[startIndex + 3] << 24;

            value = *((float*)&bits);

            return true;
        }

        /// <summary>
        /// Same bit-copy approach for 64 bits: 1.0 has bits 0x3FF0000000000000 and is written as
        /// {0, 0, 0, 0, 0, 0, 0xF0, 0x3F}.
        /// </summary>
        public static unsafe void GetBytes(double value, ref byte[] outputBuffer)
        {
            if (outputBuffer.Length < DOUBLE_BYTES)
            {
                IDrasarioLogger.LogError<CommonRuntimeTags>("Not enough bytes in provided array to write values");
                return;
            }
            
            ulong bits = (ulong)*((long*)&value);
            
            outputBuffer[0] = (byte) (bits & 0xFF);
            outputBuffer[1] = (byte) (bits >> 8 & 0xFF);
            outputBuffer[2] = (byte) (bits >> 16 & 0xFF);
            outputBuffer[3] = (byte) (bits >> 24 & 0xFF);
            outputBuffer[4] = (byte) (bits >> 32 & 0xFF);
            outputBuffer[5] = (byte) (bits >> 40 & 0xFF);
            outputBuffer[6] = (byte) (bits >> 48 & 0xFF);
            outputBuffer[7] = (byte) (bits >> 56 & 0xFF);
        }

        /// <summary>
        /// Reverses the double writer: eight bytes rebuild the 64-bit pattern, which is
        /// reinterpreted as a double with no numeric conversion.
        /// </summary>
        public static unsafe bool TryGetValue(byte[] bytes, out double value, int startIndex = 0)
        {
            value = 0.0;
            
            if (bytes.Length < startIndex + DOUBLE_BYTES)
            {
                IDrasarioLogger.LogError<CommonRuntimeTags>("Not enough bytes in provided array to read value");
                return false;
            }

            ulong bits = 0;
            
            bits |= bytes[startIndex];
            bits |= (ulong)bytes[startIndex + 1] << 8;
            bits |= (ulong)bytes[startIndex + 2] << 16;
            bits |= (ulong)bytes[startIndex + 3] << 24;
            bits |= (ulong)bytes[startIndex + 4] << 32;
            bits |= (ulong)bytes[startIndex + 5] << 40;
            bits |= (ulong)bytes[startIndex + 6] << 48;
            bits |= (ulong)bytes[startIndex + 7] << 56;

            value = *((double*)&bits);

            return true;
        }
    }
}

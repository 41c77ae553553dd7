/*
 * Shared helpers for the packers. One pair quantizes floats linearly to bytes over 0 to 1. The
 * other is a bit array of 32-bit words, where flag i lives in word i >> 5 at bit i & 31.
 */
namespace Drasario.Core.Graphics
{
    using UnityEngine;

    public class CompressedMeshTools
    {
        public static byte FloatToByte(float value)
        {
            // Truncates rather than rounds after clamping: 0.5 becomes 127, and 1.2 becomes 255.
            return (byte)(Mathf.Clamp01(value) * byte.MaxValue);
        }

        public static float ByteToFloat(byte value)
        {
            return (float)value / byte.MaxValue;
        }

        private const int BitSlotShift = 5;
        /// <summary>
        /// Equals 31, which selects the bit position inside one 32-bit word.
        /// </summary>
        private const int BitSlotMask = (1 << BitSlotShift) - 1;

        public static int GetBitArrayLength(int length)
        {
            // Rounds up to whole words: 33 flags need (33 + 31) >> 5 = 2 words, and 0 flags need
            // 0.
            return ((length + BitSlotMask) >> BitSlotShift);
        }

        public static unsafe bool GetBit(int index, uint* pBits)
        {
            int slot = index >> BitSlotShift;

            // No bounds check: the buffer must hold at least GetBitArrayLength(count) words.
            return ((pBits[slot] >> (index & BitSlotMask)) & 1) != 0;
        }

        public static unsafe void SetBit(int index, uint* pBits)
        {
            int slot = index >> BitSlotShift;
            *(pBits + slot) |= 1u << (index & BitSlotMask);
        }
    }
}

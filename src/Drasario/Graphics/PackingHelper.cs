/*
 * Packs unsigned integers and 0-to-1 floats into bit ranges of a 32-bit word and reads them back;
 * the float versions scale through the integer ones.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Drasario.Graphics
{

/// \summary Helper utilities for packing and unpacking packed data
public static class PackingHelper
{
    public static void BitFieldEncodeU32(uint value, uint bitOffset, uint bitSize, ref uint dst)
    {
        // value is masked to bitSize bits, then ORed in without clearing, so the target bits of
        // dst must already be zero.
        dst |= (value & ((1u << (int) bitSize) - 1)) << (int) bitOffset;
    }

    public static uint BitFieldDecodeU32(uint src, uint bitOffset, uint bitSize)
    {
        return (src >> (int) bitOffset) & ((1u << (int) bitSize) - 1);
    }

    public static void BitFieldEncodeF32Unorm(float f32Value, uint bitOffset, uint bitSize, ref uint dst)
    {
        // Truncates rather than rounds: 0.5 at 8 bits gives 127, which decodes to 127/255, about
        // 0.498.
        BitFieldEncodeU32((uint) (f32Value * (uint) ((1 << (int) bitSize) - 1)), bitOffset, bitSize, ref dst);
    }

    public static float BitFieldDecodeF32Unorm(uint src, uint bitOffset, uint bitSize)
    {
        return BitFieldDecodeU32(src, bitOffset, bitSize) / (float) (uint) ((1 << (int) bitSize) - 1);
    }
}

}

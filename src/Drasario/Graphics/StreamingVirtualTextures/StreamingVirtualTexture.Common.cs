/*
 * Holds 32 mip offsets in an inline fixed float buffer; Copy builds a zeroed value and fills it
 * with a raw 128-byte memory copy from the source.
 */
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;

namespace Drasario.Graphics.StreamingVirtualTextures
{
    public unsafe struct StreamingVirtualTextureMipOffsets
    {
        public fixed float values[32];

        public static StreamingVirtualTextureMipOffsets Copy(StreamingVirtualTextureMipOffsets src)
        {
            StreamingVirtualTextureMipOffsets dst = new StreamingVirtualTextureMipOffsets();
            UnsafeUtility.MemCpy(dst.values, src.values, 32 * sizeof(float));
            return dst;
        }
    }
}

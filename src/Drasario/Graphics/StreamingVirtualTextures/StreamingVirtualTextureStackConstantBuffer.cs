/*
 * Stack constant buffer: two 16-byte rows, the second ending in float2 padding, hold page, mip and
 * physical page values ahead of the mip offsets.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using Unity.Mathematics;

namespace Drasario.Graphics.StreamingVirtualTextures
{
   public struct StreamingVirtualTextureStackConstantBuffer
   {
      public uint       pageSize;
      public uint       remainingMipCount;
      public float      anisoLog2;
      public float      physicalPageTiling;

      public float      physicalPageOffset;
      public float      physicalPageUVSize;
      public float2     padding; 

      public StreamingVirtualTextureMipOffsets mipOffsets;
   }
}

/*
 * Runtime state of one virtual texture stack: page size and border, remaining mip count, maximum
 * texture size, two loading switches and the mip offsets.
 */
using System.Runtime.CompilerServices;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Graphics.StreamingVirtualTextures
{
   public struct StreamingVirtualTextureStack
   {
      public uint                         pageSize;
      public uint                         border;

      public uint                         remainingMipCount;
      public uint                         maxTextureSize;

      public bool                         preloadLowResMip;
      public bool                         loadOnlyAskedMip;

      public StreamingVirtualTextureMipOffsets mipOffsets;
   }
}

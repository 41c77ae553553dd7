/*
 * Serializable description of a stack: name, uavRegister, mip bias, page size and border, physical
 * texture size, aniso level, two loading switches, and an array of physical textures that is null
 * until assigned.
 */
using System;
using UnityEngine;



namespace Drasario.Graphics.StreamingVirtualTextures
{
   [Serializable]
   public struct StreamingVirtualTextureStackDescription
   {
      public string                       name;
      public uint                         uavRegister;
      public float                        mipBias;

      public uint                         pageSize;
      public uint                         border;
      
      public uint                         physicalTextureSize;
      public uint                         anisoLevel;

      public bool                         preloadLowResMip;
      public bool                         loadOnlyAskedMip;

      public StreamingVirtualTexturePhysicalDescription[]  textures;
   }
}

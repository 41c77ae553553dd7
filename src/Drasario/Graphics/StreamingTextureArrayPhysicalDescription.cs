/*
 * Serializable description of one physical texture array: its name, bindless format description,
 * filter and wrap modes, and a uint maximum size.
 */
using System;
using UnityEngine;

namespace Drasario.Graphics
{
   [Serializable]
   public struct StreamingTextureArrayPhysicalDescription
   {
      public string                                 name;
      public GraphicsBindlessTextureFormatDescription format;
      public FilterMode                             filterMode;
      public TextureWrapMode                        wrapMode;
      public uint                                   maxSize;
   }
}

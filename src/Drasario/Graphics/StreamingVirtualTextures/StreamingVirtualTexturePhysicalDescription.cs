/*
 * Serializable physical texture entry for virtual texturing: a name and a bindless format
 * description.
 */
using System;
using UnityEngine;

namespace Drasario.Graphics.StreamingVirtualTextures
{
   [Serializable]
   public struct StreamingVirtualTexturePhysicalDescription
   {
      public string                          name;
      public GraphicsBindlessTextureFormatDescription format;
   }
}

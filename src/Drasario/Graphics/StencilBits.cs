using System;

namespace Drasario.Graphics
{
   /// <summary>
   /// Bits are combined per pixel; All (0xff) covers every bit of an 8-bit stencil.
   /// </summary>
   [Flags]
   public enum StencilBits : int
   {
      /// <summary>Stencil reference value.</summary>
      None                 = 0,
      ///<summary>The pixel is part of a vehicle.</summary>
      Vehicle = 1,
      ///<summary>The pixel is part of a light facing geometry to which shadow should be applied.</summary>
      ShadowReciever = 2,
      ///<summary>The pixel is part of a per-object motion.</summary>
      PerObjectMotion       = 4,
      
      /// <summary>
      /// Bits 3 to 7 have no assigned meaning yet.
      /// </summary>
      Bit3 = 1<<3,
      Bit4 = 1<<4,
      Bit5 = 1<<5,
      Bit6 = 1<<6,
      Bit7 = 1<<7,
      /// <summary>All bits (for complete stencil clear).</summary>
      All                  = 0xff,
   }
}

/*
 * Uint width and height for the maximum, previous and current frames; comparing previous with
 * current reveals a resize.
 */
namespace Drasario.Graphics.Denoisers
{
   public struct NRDDenoiserResolution
   {
      public uint                maxWidth;
      public uint                maxHeight;
      public uint                previousWidth;
      public uint                previousHeight;
      public uint                currentWidth;
      public uint                currentHeight;
   }
}

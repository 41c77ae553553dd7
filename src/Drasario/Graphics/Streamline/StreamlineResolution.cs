/*
 * Output, previous and current sizes as uint width-height pairs.
 */
namespace Drasario.Graphics.Streamline
{
   public struct StreamlineResolution
   {
      public uint outputWidth;
      public uint outputHeight;
      public uint previousWidth;
      public uint previousHeight;
      public uint currentWidth;
      public uint currentHeight;
   }
}

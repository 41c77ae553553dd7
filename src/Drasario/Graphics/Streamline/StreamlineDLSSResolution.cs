/*
 * Signed optimal, minimum and maximum render widths and heights for DLSS.
 */
namespace Drasario.Graphics.Streamline
{
   public struct StreamlineDLSSResolution
   {
      public int optimalRenderWidth;
      public int optimalRenderHeight;
      public int minimumRenderWidth;
      public int maximumRenderWidth;
      public int minimumRenderHeight;
      public int maximumRenderHeight;
   }
}

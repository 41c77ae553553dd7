/*
 * Signed int width and height for virtual texture rendering.
 */
namespace Drasario.Graphics.StreamingVirtualTextures
{
   public struct StreamingVirtualTextureRenderParams
   {
      public int                                width;
      public int                                height;
   }
}

/*
 * Signed int width and height for mip rendering.
 */
namespace Drasario.Graphics
{
   public struct StreamingTextureArrayMipRenderParameters
   {
      public int                                  width;
      public int                                  height;
   }
}

/*
 * Each value equals its cascade count, so casting to int yields the number of cascades.
 */
namespace Drasario.Graphics.Shadow
{
   public enum ShadowLayout
   {
      NoCascades = 1,
      TwoCascades = 2,
      ThreeCascades = 3,
      FourCascades = 4,
   }
}

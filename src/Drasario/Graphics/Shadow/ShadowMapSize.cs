/*
 * Each value is the denominator of its fraction: Half is 2 and Quarter is 4.
 */
namespace Drasario.Graphics.Shadow
{
   public enum ShadowMapSize
   {
      Full = 1,
      Half = 2,
      Quarter = 4,
   }
}

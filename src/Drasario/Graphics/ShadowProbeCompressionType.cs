/*
 * None is 0, followed by BC4, ASTC_6x6 and ASTC_4x4.
 */
namespace Drasario.Graphics
{
   public enum ShadowProbeCompressionType
   {
      None,
      BC4,
      ASTC_6x6,
      ASTC_4x4,
   }
}

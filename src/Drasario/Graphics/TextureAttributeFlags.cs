/*
 * Bit values combined as a mask; Everything sets all 32 bits.
 */
namespace Drasario.Graphics
{
   public enum TextureAttributeFlags
   {
      None     = 0,
      SupportsHDR = 1 << 0,
      Compressed = 1 << 1,
      Everything = ~0
   }
}

/*
 * Color channels numbered 0 to 2; Count, which is 3, is the channel total.
 */
namespace Drasario.Graphics
{
   public enum SHChannel
   {
      Red,
      Green,
      Blue,
      Count,
   }
}

/*
 * None is 0 and Soft is 2; the value 1 has no name.
 */
namespace Drasario.Graphics
{
   public enum ShadowType
   {
      None,
      Soft = 2,
   }
}

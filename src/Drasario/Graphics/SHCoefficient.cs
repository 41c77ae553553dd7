/*
 * Nine coefficients, made of L0, three L1 and five L2; Count is 9.
 */
namespace Drasario.Graphics
{
   public enum SHCoefficient
   {
      L0,
      L1_0,
      L1_1,
      L1_2,
      L2_0,
      L2_1,
      L2_2,
      L2_3,
      L2_4,
      Count,
   }
}

/*
 * Light sample: a light index, visibility as a uint, and a float2 UV.
 */
using Unity.Mathematics;

namespace Drasario.Graphics
{
   public struct RestirDI_Sample
   {
      public uint    lightIndex;
      public uint    lightVisibility;
      public float2  lightUV;
   }
}

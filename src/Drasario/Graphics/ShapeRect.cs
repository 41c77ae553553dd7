/*
 * Rectangle shape stored only as a float2 size.
 */
using Unity.Mathematics;

namespace Drasario.Graphics
{
   public struct ShapeRect
   {
      public float2     size;
   }
}

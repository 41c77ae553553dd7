/*
 * Implicit values run from 0 to 9 in order, so reordering the members changes any stored value.
 */
namespace Drasario.Graphics.ClusterInstancing
{
   public enum ClusterInstancingMaterialPropertyType
   {
      Vector,
      Float,
      Matrix,
      Color,
      Int,
      Texture,
      VectorArray,
      FloatArray,
      MatrixArray,
      ColorArray,
   }
}

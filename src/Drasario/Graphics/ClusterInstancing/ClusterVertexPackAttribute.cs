/*
 * Vertex attributes by implicit index, from Position at 0 through UV3 at 7.
 */
namespace Drasario.Graphics.ClusterInstancing
{
   public enum ClusterVertexPackAttribute
   {
      Position,
      Normal,
      Tangent,
      Color,

      UV0,
      UV1,
      UV2,
      UV3
   }
}

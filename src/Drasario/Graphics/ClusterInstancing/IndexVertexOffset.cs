/*
 * Starting index and vertex positions, both uint, in that order.
 */
namespace Drasario.Graphics.ClusterInstancing
{
   public struct IndexVertexOffset
   {
      public uint indexOffset;
      public uint vertexOffset;
   }
}

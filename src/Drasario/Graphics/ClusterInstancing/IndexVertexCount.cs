/*
 * Index and vertex totals, both uint, in that order.
 */
namespace Drasario.Graphics.ClusterInstancing
{
   public struct IndexVertexCount
   {
      public uint indexCount;
      public uint vertexCount;
   }
}

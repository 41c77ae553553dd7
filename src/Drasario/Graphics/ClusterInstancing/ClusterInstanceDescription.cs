/*
 * Four uint indices packed into 16 bytes, in declared field order.
 */
namespace Drasario.Graphics.ClusterInstancing
{
   public struct ClusterInstanceDescription
   {
      public uint       instanceIndex;
      public uint       visibilityIndex;
      public uint       drawIndex;
      public uint       clusterIndex;
   }
}

/*
 * Pairs an instance index with a material index, 8 bytes in all.
 */
namespace Drasario.Graphics.ClusterInstancing
{
   public struct VisibleCluster
   {
      public uint instanceIndex;
      public uint materialIndex;
   }
}

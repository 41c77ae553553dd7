/*
 * Five uint fields for one cluster, 20 bytes in declared order.
 */
namespace Drasario.Graphics.ClusterInstancing
{
   public struct UnpackedCluster
   {
      public uint visibilityIndex;
      public uint meshIndex;
      public uint shaderIndex;
      public uint triangleCount;
      public uint materialIndex;
   }
}

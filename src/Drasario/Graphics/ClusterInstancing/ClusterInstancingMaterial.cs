/*
 * Start index and count that describe a run of material properties.
 */
namespace Drasario.Graphics.ClusterInstancing
{
   [System.Serializable]
   public struct ClusterInstancingMaterial
   {
      public int firstMaterialPropertyIndex;
      public int materialPropertyCount;
   }
}

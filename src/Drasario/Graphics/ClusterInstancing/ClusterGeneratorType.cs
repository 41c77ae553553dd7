namespace Drasario.Graphics.ClusterInstancing
{
   public enum ClusterGeneratorType
   {
      /// <summary>
      /// Generates each clusters independently one from the other.
      /// Can rely heavily on cluster sizes to control dynamic batching.
      /// </summary>
      Simple,
      /// <summary>
      /// Names the algorithm used to split meshes into clusters.
      /// </summary>
      DirectX,
      METIS,
   }
}

using UnityEngine;

namespace Drasario.Graphics.ClusterInstancing
{
   /// <summary>
   /// This structure is a parallel of the shader structure InlineClusterTable.
   /// </summary>
   public struct InlineCluster
   {
      /// <summary>
      /// Ranges into the shared vertex and triangle tables.
      /// </summary>
      public int uniqueVertexOffset;
      public int uniqueVertexCount;
      public int triangleOffset;
      public int triangleCount;
      
      public struct PackedTriangle
      {
         /// <summary>
         /// uncompressed Mesh index/CompressedVertex table index
         /// </summary>
         public int i0;
         /// <summary>
         /// Padded to four ints so each triangle is 16 bytes.
         /// </summary>
         public int i1;
         public int i2;
         public int spare;
      }
   }
}

/*
 * A handle wraps an index, a description pairs that handle with vertex and index buffer GUIDs, and
 * a request adds the uint pointer named completed.
 */
using System.Runtime.CompilerServices;

namespace Drasario.Graphics.ClusterInstancing
{
   public struct ClusterMeshHandle
   {
      public uint index;
   }
   
   public struct ClusterMeshDescription
   {
      public ClusterMeshHandle handle;
      public AssetGUID vertexBufferAsset;
      public AssetGUID indexBufferAsset;
   }
   
   public unsafe struct ClusterMeshRequest
   {
      public ClusterMeshDescription desc;
      public uint* completed;
   }
}

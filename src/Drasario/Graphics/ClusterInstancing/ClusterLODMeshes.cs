/*
 * Range into a mesh list, with meshOffset as the start and meshCount as its length.
 */
using Unity.Mathematics;
using UnityEngine.Rendering;

namespace Drasario.Graphics.ClusterInstancing
{
   [System.Serializable]
   public struct ClusterLODMeshes
   {
      public uint meshOffset;
      public uint meshCount;
   }
}


/*
 * Vertex packing request: flags, plus a count and a pointer to that many attribute entries.
 */
using UnityEngine;

using Unity.Mathematics;
using Unity.Collections.LowLevel.Unsafe;

namespace Drasario.Graphics.ClusterInstancing
{
   public struct ClusterVertexPackDescription
   {
      public ClusterVertexFlags flags;
      public int attributeCount;
      public unsafe ClusterVertexPackAttribute* attributes;
   }
}

/*
 * LOD group record of 64 bytes: transitions, center and extents, first LOD index plus count, and a
 * float4 center-radius.
 */
using System;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;

namespace Drasario.Graphics.ClusterInstancing
{
   [Serializable]
   public struct ClusterLODGroupDescription
   {
      public uint4    lodTransition;

      public float3   osCenter;
      public uint     firstLODIndex;

      public float3   osExtents;
      public uint     lodCount;

      public float4    unityOsCenterRadius;
   }
}

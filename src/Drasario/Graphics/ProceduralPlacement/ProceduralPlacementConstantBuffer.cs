/*
 * Constant buffer layout of three 16-byte rows, 48 bytes in all; each float3 shares a row with a
 * scalar, and pad0 fills the second row.
 */
using UnityEngine;
using Unity.Mathematics;

namespace Drasario.Graphics.ProceduralPlacement
{
   public struct ProceduralPlacementConstantBuffer
   {
      public float3 squaredBoundsMin;
      public float seed;
      public float3 squaredBoundsMax;
      public uint pad0;
      public uint layerIndex;
      public uint requestID;
      public uint maxInstanceCount;
      public uint numThreadsPerGroup;
   }
}

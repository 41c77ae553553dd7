/*
 * Constant buffer of two 16-byte rows: a float4 filter, then three scalars and pad0.
 */
using UnityEngine;
using Unity.Mathematics;

namespace Drasario.Graphics.ProceduralPlacement
{
   public struct ProceduralPlacementLayerConstantBuffer
   {
      public float4 densityMapFilter;
      public float rcpDiscretizationStep;
      public uint layerIndex;
      public uint discretizationStep;
      public uint pad0;
   }
}

/*
 * Prefab placement entry: index, frequency weight, scale range, normal alignment amount, fade
 * distance ratio, and fadeType as a uint.
 */
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;

namespace Drasario.Graphics.ProceduralPlacement
{
   [System.Serializable]
   public struct ProceduralPlacementPrefab
   {
      public uint prefabIndex;
      public float frequencyWeight;

      public float minScale;
      public float maxScale;

      public float alignToNormal;

      public float fadeMinDistanceRatio;
      public uint fadeType;
   }
}

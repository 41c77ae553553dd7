/*
 * A layer's run of prefabs, given as a start index plus a count, both uint.
 */
using UnityEngine;

namespace Drasario.Graphics.ProceduralPlacement
{
   [System.Serializable]
   public struct ProceduralPlacementLayer
   {
      public uint firstPrefabIndex;
      public uint prefabCount;
   }
}

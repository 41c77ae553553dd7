/*
 * Layer and prefab totals for procedural placement data, as signed ints.
 */
using Unity.Collections;

namespace Drasario.Graphics.ProceduralPlacement
{
   [System.Serializable]
   public struct ProceduralPlacementDataDescription
   {
      public int layerCount;
      public int prefabCount;
   }
}

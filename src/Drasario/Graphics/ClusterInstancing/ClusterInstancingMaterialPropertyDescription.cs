/*
 * Offset and size as signed ints, so an entry runs from offset up to offset plus size.
 */
using Unity.Mathematics;
using UnityEngine.Rendering;

namespace Drasario.Graphics.ClusterInstancing
{
   [System.Serializable]
   public struct ClusterInstancingMaterialPropertyDescription
   {
      public int                                    offset;
      public int                                    size;
   }
}

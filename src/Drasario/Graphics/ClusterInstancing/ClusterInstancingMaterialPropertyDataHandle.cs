/*
 * Wraps a single uint offset in its own struct, kept apart from bare integers.
 */
using Unity.Mathematics;
using UnityEngine.Rendering;

namespace Drasario.Graphics.ClusterInstancing
{
   [System.Serializable]
   public struct ClusterInstancingMaterialPropertyDataHandle
   {
      public uint offset;
   }
}

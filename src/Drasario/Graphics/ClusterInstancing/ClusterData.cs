/*
 * Per-cluster record that pairs each 12-byte Vector3 with a 4-byte int, for 32 bytes in all with
 * no padding.
 */
using System;
using UnityEngine;
using Unity.Mathematics;
using Drasario.Graphics;

namespace Drasario.Graphics.ClusterInstancing
{
   [Serializable]
   public struct ClusterData
   {
      public Vector3  osCenter;
      public int      triangleCount;
      public Vector3  osExtents;
      public int      materialIndex;
   }
}

/*
 * Eight bytes in all: a four-byte fixed buffer, which needs unsafe code, followed by one float.
 */
using System;
using UnityEngine;
using Unity.Mathematics;
using Drasario.Graphics;
using System.Runtime.CompilerServices;

namespace Drasario.Graphics.ClusterInstancing
{
   [Serializable]
   public unsafe struct ClusterCullingCone
   {
      public fixed byte normalCone[4];
      public float apexOffset;
   }
}

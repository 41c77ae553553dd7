/*
 * Offset and length that locate a string; offset 4 with length 3 spans positions 4 to 6.
 */
using System;
using UnityEngine;

namespace Drasario.Graphics.ClusterInstancing
{
   [Serializable]
   public struct ClusterInstancingStringHandle
   {
      public uint    offset;
      public uint    length;
   }
}

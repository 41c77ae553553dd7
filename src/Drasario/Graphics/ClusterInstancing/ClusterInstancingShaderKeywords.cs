using System;

using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics.ClusterInstancing
{
   [Serializable]
   public struct ClusterInstancingShaderKeywords
   {
      // Range in the global string buffer from which the global shader keyword name are serialized
      public uint    first;
      // Number of entries in the serialized buffer
      public uint    count;
   }
}

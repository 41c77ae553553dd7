/*
 * Serializable bundle of a pipeline description, a keyword range and a shader name; the name is
 * held as an offset-and-length string handle, not as a string.
 */
using System;

using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.Rendering;

using Unity.Mathematics;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;

namespace Drasario.Graphics.ClusterInstancing
{
   [Serializable]
   public struct ClusterInstancingPipelineState
   {
      public ClusterInstancingStringHandle      shaderName;
      public ClusterInstancingPipelineDescription desc;
      public ClusterInstancingShaderKeywords      keywords;
   }
}

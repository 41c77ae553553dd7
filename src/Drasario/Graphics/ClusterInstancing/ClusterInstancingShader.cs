/*
 * Per-shader entry: its pipeline state, a Hash128 of the shader name, stride and texture count,
 * the range of materials that use it as a first index plus a count, and an index count.
 */
using System;

using UnityEngine;

using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Burst;

namespace Drasario.Graphics.ClusterInstancing
{
   [Serializable]
   public struct ClusterInstancingShader
   {
      public ClusterInstancingPipelineState          pipelineState;
      public Hash128                                 shaderNameHash;

      public uint                                    stride;
      public uint                                    textureCount;

      public uint                                    firstMaterialIndex;
      public uint                                    materialCount;

      public uint                                    indexCount;
   }
}

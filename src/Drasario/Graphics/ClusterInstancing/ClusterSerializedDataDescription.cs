/*
 * Counts for each section of serialized cluster data, from LOD groups and clusters to materials,
 * shaders and keywords, plus the lengths of the shader-name and keyword buffers, all as signed
 * ints.
 */
using Unity.Collections;
using Unity.Assertions;
using Unity.Collections.LowLevel.Unsafe;

namespace Drasario.Graphics.ClusterInstancing
{
   public struct ClusterSerializedDataDescription
   {
      public int lodGroupCount;
      public int clusterCount;
      public int lodCount;
      public int lodMeshIDCount;
      public int customDataCount;
      public int localTransformCount;
      public int meshCount;
      public int textureCount;
      public int shaderCount;
      public int visibilityShaderCount;
      public int materialCount;
      public int materialPropertyCount;
      public int materialPropertyDataSize;
      public int keywordsCount;
      public int shaderNameBufferLength;
      public int keywordsBufferLength;
   };
}

/*
 * Builds the combine input for one submesh of a source mesh and fills a MeshCombineData with it,
 * always pointing at submesh 0 of the returned data. CreateSubmeshData returns a single-submesh
 * mesh unchanged. Otherwise it remaps the submesh's indices onto a compact vertex range.
 * AllocateSubMeshPropertiesArrays then sizes the per-vertex arrays to that range, and
 * StoreVertexProperties copies each used vertex into its new slot. The new mesh holds only the
 * vertices the submesh references, ordered by their first appearance in its index list.
 */
using UnityEngine;

namespace Drasario.Common
{
  public class MemoryOptimizedSubmeshCombineDataExtractor : ISubmeshCombineDataExtractor
  {
    public void Extract(MeshData meshData, int submeshIndex, Matrix4x4 transform, Vector4 lightmapTilingOffset, ref MeshCombineData combine)
    {
      combine.data = CreateSubmeshData(meshData, submeshIndex);
      // Both branches of CreateSubmeshData leave the wanted indices in submesh 0, so the source
      // submeshIndex is not carried over.
      combine.subMeshIndex = 0;
      combine.transform = transform;
      combine.lightmapTilingOffset = lightmapTilingOffset;
    }

    private static MeshData CreateSubmeshData(MeshData meshData, int submeshIndex)
    {
      // With a single submesh the caller's data is returned as is, so no native arrays are
      // allocated and combine.data shares it.
      if (meshData.subMeshes.Length == 1)
      {
        return meshData;
      }

      var subMesh = meshData.subMeshes[submeshIndex];
      var subMeshData = new MeshData();

      subMeshData.subMeshes = new Unity.Collections.NativeArray<Unity.Collections.NativeArray<int>>(1,
        Unity.Collections.Allocator.Persistent, Unity.Collections.NativeArrayOptions.UninitializedMemory);
      subMeshData.subMeshes[0] = new Unity.Collections.NativeArray<int>(subMesh.Length,
        Unity.Collections.Allocator.Persistent, Unity.Collections.NativeArrayOptions.UninitializedMemory);

      // find all index
      var vertexCount = meshData.vertexCount;
      // Maps a source vertex index to its compact index, or to -1 while this submesh has not used
      // it yet. It spans the whole source vertex range, so every index in the submesh must be
      // below meshData.vertexCount.
      var sharedVertexIndex = new int[vertexCount];
      for (var i = 0; i < vertexCount; i++)
      {
        sharedVertexIndex[i] = -1;
      }

      var uniqueVertexCount = 0;
      for (var i = 0; i < subMesh.Length; i++)
      {
        var meshVertexIndex = subMesh[i];
        // The ref local lets the new index be written straight into the table. Example: indices
        // [5, 2, 5, 7] map 5→0, 2→1 and 7→2. The rewritten index list is [0, 1, 0, 2], and
        // uniqueVertexCount ends at 3.
        ref var subMeshVertexIndex = ref sharedVertexIndex[meshVertexIndex];
        if (subMeshVertexIndex == -1)
        {
          subMeshVertexIndex = uniqueVertexCount;
          uniqueVertexCount++;
        }

        var subMeshIndices = subMeshData.subMeshes[0];
        subMeshIndices[i] = subMeshVertexIndex;
      }

      AllocateSubMeshPropertiesArrays(uniqueVertexCount, meshData, ref subMeshData);

      subMeshData.vertexCount = uniqueVertexCount;

      // Each compact index from 0 to uniqueVertexCount - 1 belongs to exactly one source vertex,
      // so this pass writes every slot of the uninitialized arrays once.
      for(var i = 0; i < sharedVertexIndex.Length; i++)
      {
        var subMeshVertexIndex = sharedVertexIndex[i];
        if (subMeshVertexIndex  > -1)
        {
          StoreVertexProperties(subMeshVertexIndex, i, meshData, ref subMeshData);
        }
      }

      return subMeshData;
    }

    private static void AllocateSubMeshPropertiesArrays(int vertexCount, MeshData meshData, ref MeshData subMeshData)
    {
      // Vertices, normals, uv and uv2 are always allocated, and StoreVertexProperties reads them
      // from the source without a length check, so the source must hold them for every vertex.
      // uv3, uv4, colors and tangents get arrays only when the source has them; otherwise they
      // stay default.
      subMeshData.vertices = new Unity.Collections.NativeArray<Vector3>(vertexCount, Unity.Collections.Allocator.Persistent,
        Unity.Collections.NativeArrayOptions.UninitializedMemory);
      subMeshData.normals = new Unity.Collections.NativeArray<Vector3>(vertexCount, Unity.Collections.Allocator.Persistent,
        Unity.Collections.NativeArrayOptions.UninitializedMemory);
      subMeshData.uv = new Unity.Collections.NativeArray<Vector2>(vertexCount, Unity.Collections.Allocator.Persistent,
        Unity.Collections.NativeArrayOptions.UninitializedMemory);
      subMeshData.uv2 = new Unity.Collections.NativeArray<Vector2>(vertexCount, Unity.Collections.Allocator.Persistent,
        Unity.Collections.NativeArrayOptions.UninitializedMemory);
      subMeshData.uv3 = meshData.uv3.Length > 0 ? new Unity.Collections.NativeArray<Vector2>(vertexCount,
        Unity.Collections.Allocator.Persistent, Unity.Collections.NativeArrayOptions.UninitializedMemory) : default;
      subMeshData.uv4 = meshData.uv4.Length > 0 ? new Unity.Collections.NativeArray<Vector2>(vertexCount,
        Unity.Collections.Allocator.Persistent, Unity.Collections.NativeArrayOptions.UninitializedMemory) : default;
      subMeshData.colors = meshData.colors.Length > 0 ? new Unity.Collections.NativeArray<Color32>(vertexCount,
        Unity.Collections.Allocator.Persistent, Unity.Collections.NativeArrayOptions.UninitializedMemory) : default;
      subMeshData.tangents = meshData.tangents.Length > 0 ? new Unity.Collections.NativeArray<Vector4>(vertexCount,
        Unity.Collections.Allocator.Persistent, Unity.Collections.NativeArrayOptions.UninitializedMemory) : default;
      // Bind poses are per bone, not per vertex, so the whole source array is copied here.
      subMeshData.bindposes = meshData.bindposes.Length != 0 ? (Matrix4x4[])meshData.bindposes.Clone() : new Matrix4x4[0];
      // Bone weights are per vertex, so they are sized to the compact count and filled by
      // StoreVertexProperties.
      subMeshData.boneWeights = meshData.boneWeights.Length != 0 ? new BoneWeight[vertexCount] : new BoneWeight[0];
    }

    private static void StoreVertexProperties(int subMeshVertexIndex, int meshVertexIndex, MeshData meshData, ref MeshData subMeshData)
    {
      var vertices = subMeshData.vertices;
      var normals = subMeshData.normals;
      var uv = subMeshData.uv;
      var uv2 = subMeshData.uv2;

      vertices[subMeshVertexIndex] = meshData.vertices[meshVertexIndex];
      normals[subMeshVertexIndex] = meshData.normals[meshVertexIndex];
      uv[subMeshVertexIndex] = meshData.uv[meshVertexIndex];
      uv2[subMeshVertexIndex] = meshData.uv2[meshVertexIndex];

      // These checks mirror the allocation rules, so an unallocated default array is never
      // indexed.
      if (meshData.uv3.Length > 0)
      {
        subMeshData.uv3[subMeshVertexIndex] = meshData.uv3[meshVertexIndex];
      }

      if (meshData.uv4.Length > 0)
      {
        subMeshData.uv4[subMeshVertexIndex] = meshData.uv4[meshVertexIndex];
      }

      if (meshData.colors.Length > 0)
      {
        subMeshData.colors[subMeshVertexIndex] = meshData.colors[meshVertexIndex];
      }

      if (meshData.tangents.Length > 0)
      {
        subMeshData.tangents[subMeshVertexIndex] = meshData.tangents[meshVertexIndex];
      }

      if (meshData.boneWeights.Length != 0)
      {
        subMeshData.boneWeights[subMeshVertexIndex] = meshData.boneWeights[meshVertexIndex];
      }
    }
  }
}

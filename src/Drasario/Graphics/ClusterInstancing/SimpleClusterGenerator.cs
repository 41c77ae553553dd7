/*
 * Builds a cluster mesh without any adjacency or scoring: each sub-mesh's triangles are cut in
 * index order into runs of up to PackedCluster.TriangleCountPerCluster. Each run gets box bounds
 * from its corner positions and uses its sub-mesh as its material. Cluster vertices come from the
 * same generator that DirectXClusterGenerator uses.
 */
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Graphics.ClusterInstancing
{
	/// <summary>
	/// Cuts each sub-mesh into clusters of up to PackedCluster.TriangleCountPerCluster triangles
	/// in index order, each cluster on its own.
	/// </summary>
	public static class SimpleClusterGenerator
	{
		public static unsafe ClusterMesh BuildClusterMesh(Mesh.MeshData mesh, Allocator nativeArrayAllocator)
		{
			var positions = new NativeArray<Vector3>(mesh.vertexCount, Allocator.Temp);
			mesh.GetVertices(positions);
			var positionsPtr = (float3*)positions.GetUnsafeReadOnlyPtr();

			int totalIndexCount = 0;
			int clusterCount = 0;
			for (int s = 0; s < mesh.subMeshCount; ++s)
			{
				// Trailing indices that do not form a whole triangle are dropped.
				int subMeshTriangleCount = mesh.GetSubMesh(s).indexCount / 3;
				totalIndexCount += subMeshTriangleCount * 3;
				// Ceiling division adds one cluster for a partial run, e.g. 130 triangles at 64
				// per cluster give (130 + 63) / 64 = 3.
				clusterCount += (subMeshTriangleCount + PackedCluster.TriangleCountPerCluster - 1) / PackedCluster.TriangleCountPerCluster;
			}

			var result = new ClusterMesh
			{
				vertices = DirectXClusterGenerator.GenerateClusterVertices(mesh, nativeArrayAllocator),
				indices = new NativeArray<int>(totalIndexCount, nativeArrayAllocator),
				clusters = new NativeArray<ClusterData>(clusterCount, nativeArrayAllocator),
			};

			// This holds one position per index of a cluster, with shared corners repeated rather
			// than deduplicated.
			var clusterPositions = stackalloc float3[PackedCluster.IndexCountPerCluster];
			int indexCount = 0;
			int clusterIndex = 0;
			for (int s = 0; s < mesh.subMeshCount; ++s)
			{
				var subMeshIndices = new NativeArray<int>(mesh.GetSubMesh(s).indexCount, Allocator.Temp);
				mesh.GetIndices(subMeshIndices, s);
				int subMeshTriangleCount = subMeshIndices.Length / 3;

				for (int first = 0; first < subMeshTriangleCount; first += PackedCluster.TriangleCountPerCluster)
				{
					// Only the last run of a sub-mesh can be shorter than a full cluster.
					int triangleCount = Mathf.Min(PackedCluster.TriangleCountPerCluster, subMeshTriangleCount - first);
					for (int i = 0; i < triangleCount * 3; ++i)
					{
						int index = subMeshIndices[first * 3 + i];
						clusterPositions[i] = positionsPtr[index];
						// Indices are copied unchanged as mesh vertex indices, in their original
						// order.
						result.indices[indexCount++] = index;
					}

					DirectXClusterGeneratorUtilities.MinimumBoundingSphereAndAABB(clusterPositions, triangleCount * 3, out _, out float3 osCenter, out float3 osExtents);
					result.clusters[clusterIndex++] = new ClusterData
					{
						osCenter = osCenter,
						osExtents = osExtents,
						triangleCount = triangleCount,
						materialIndex = s,
					};
				}

				subMeshIndices.Dispose();
			}

			positions.Dispose();
			return result;
		}
	}
}

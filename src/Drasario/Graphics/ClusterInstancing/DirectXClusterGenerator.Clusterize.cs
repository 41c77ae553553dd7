/*
 * Turns the sub-meshes of a Unity mesh into one flat cluster index list plus per-cluster bounds
 * and material, and holds the greedy triangle-growing step that builds clusters. BuildClusterMesh
 * copies positions and each sub-mesh's indices, has ComputeClusterMesh build an InlineClusterMesh,
 * and then AppendClusters flattens it into shared outputs, with running index and cluster counts
 * carried across sub-meshes. Clusterize grows one cluster at a time from a seed triangle through
 * edge adjacency. It tracks which triangles are used and which are already candidates in byte
 * flags, and after each addition it rescores every candidate against the cluster's current
 * bounding sphere and averaged normal.
 */
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine;
using static Unity.Mathematics.math;

namespace Drasario.Graphics.ClusterInstancing
{
	public static partial class DirectXClusterGenerator
	{
		/// <summary>
		/// Splits every sub-mesh into clusters of at most maxVerticesPerCluster vertices and
		/// maxTrianglesPerCluster triangles. The indices of each cluster follow each other (mesh
		/// vertex indices), and each cluster's material is its sub-mesh.
		/// </summary>
		public static unsafe ClusterMesh BuildClusterMesh(Mesh.MeshData mesh, int maxVerticesPerCluster, int maxTrianglesPerCluster, Allocator nativeArrayAllocator)
		{
			// Positions are read back as float3* when clusters are appended; Vector3 and float3
			// are both three packed floats, so the cast keeps the layout.
			var positions = new NativeArray<Vector3>(mesh.vertexCount, Allocator.Temp);
			mesh.GetVertices(positions);

			// The output index array gets room for every index of every sub-mesh.
			int totalIndexCount = 0;
			for (int s = 0; s < mesh.subMeshCount; ++s)
				totalIndexCount += mesh.GetSubMesh(s).indexCount;

			var indices = new NativeArray<int>(totalIndexCount, nativeArrayAllocator);
			// The scratch cluster list is sized as if every triangle became its own cluster; only
			// the first clusterCount entries are kept at the end.
			var clusters = new NativeArray<ClusterData>(totalIndexCount / 3, Allocator.Temp);
			int indexCount = 0;
			int clusterCount = 0;

			for (int s = 0; s < mesh.subMeshCount; ++s)
			{
				var subMeshIndices = new NativeArray<int>(mesh.GetSubMesh(s).indexCount, Allocator.Temp);
				mesh.GetIndices(subMeshIndices, s);

				// The per-sub-mesh cluster mesh is Temp-allocated and disposed at the end of each
				// iteration, so nothing of it outlives the loop.
				ComputeClusterMesh(in positions, in subMeshIndices, maxVerticesPerCluster, maxTrianglesPerCluster, Allocator.Temp, out InlineClusterMesh clusterMesh);
				// The sub-mesh index s becomes the material index. indexCount and clusterCount
				// keep running, so a later sub-mesh's clusters and indices follow the earlier
				// ones.
				AppendClusters(in clusterMesh, (float3*)positions.GetUnsafeReadOnlyPtr(), s, indices, ref indexCount, clusters, ref clusterCount);

				InlineClusterMesh.Dispose(ref clusterMesh);
				subMeshIndices.Dispose();
			}

			// indices is handed over as is, while clusters is copied into an exactly sized array;
			// the caller owns all three arrays allocated with nativeArrayAllocator.
			var result = new ClusterMesh
			{
				vertices = GenerateClusterVertices(mesh, nativeArrayAllocator),
				indices = indices,
				clusters = new NativeArray<ClusterData>(clusterCount, nativeArrayAllocator),
			};
			NativeArray<ClusterData>.Copy(clusters, result.clusters, clusterCount);

			clusters.Dispose();
			positions.Dispose();
			return result;
		}

		/// <summary>
		/// Writes the clusters of one sub-mesh: their triangles as mesh vertex indices and their
		/// object-space bounds.
		/// </summary>
		internal static unsafe void AppendClusters(in InlineClusterMesh clusterMesh, float3* positions, int materialIndex,
			NativeArray<int> indices, ref int indexCount, NativeArray<ClusterData> clusters, ref int clusterCount)
		{
			var inlineClusters = InlineClusterMesh.GetClusters(in clusterMesh);
			var vertexIndices = InlineClusterMesh.GetVertexIndices(in clusterMesh);
			var triangles = InlineClusterMesh.GetTriangles(in clusterMesh);
			// The scratch array is sized to all unique vertices of the sub-mesh, which bounds any
			// single cluster. max(1, …) avoids a zero-byte allocation when there are no vertices.
			var clusterPositions = (float3*)UnsafeUtility.Malloc(max(1, clusterMesh.vertexCount) * UnsafeUtility.SizeOf<float3>(), UnsafeUtility.AlignOf<float3>(), Allocator.Temp);

			for (int c = 0; c < clusterMesh.clusterCount; ++c)
			{
				var cluster = inlineClusters[c];
				for (int v = 0; v < cluster.uniqueVertexCount; ++v)
					clusterPositions[v] = positions[vertexIndices[cluster.uniqueVertexOffset + v]];

				// Only the box centre and extents are kept; the bounding sphere is discarded.
				DirectXClusterGeneratorUtilities.MinimumBoundingSphereAndAABB(clusterPositions, cluster.uniqueVertexCount, out _, out float3 osCenter, out float3 osExtents);

				for (int t = 0; t < cluster.triangleCount; ++t)
				{
					var triangle = triangles[cluster.triangleOffset + t];
					// Triangle corners are local to the cluster's unique-vertex range and are
					// mapped back to mesh vertex indices, e.g. uniqueVertexOffset 10 and i0 = 2
					// give vertexIndices[12].
					indices[indexCount++] = vertexIndices[cluster.uniqueVertexOffset + triangle.i0];
					indices[indexCount++] = vertexIndices[cluster.uniqueVertexOffset + triangle.i1];
					indices[indexCount++] = vertexIndices[cluster.uniqueVertexOffset + triangle.i2];
				}

				// Only triangleCount is stored, so a cluster's first index is three times the sum
				// of the triangle counts of the clusters before it.
				clusters[clusterCount++] = new ClusterData
				{
					osCenter = osCenter,
					osExtents = osExtents,
					triangleCount = cluster.triangleCount,
					materialIndex = materialIndex,
				};
			}

			UnsafeUtility.Free(clusterPositions, Allocator.Temp);
		}

		/// <summary>
		/// Grows one cluster at a time from the first triangle not yet taken: the neighbours of the
		/// triangles taken become candidates, and the best scored candidate (vertex reuse,
		/// distance to the cluster's bounding sphere, facing against the cluster's normal) is
		/// added next, until the cluster is full or has no connected candidate left.
		/// </summary>
		internal static unsafe void Clusterize(
			float3* vertices, int vertexCount,
			int* indices, int indexCount,
			int maxVerticesPerCluster, int maxTrianglesPerCluster,
			int* adjacencies, Allocator nativeArrayAllocator, out InlineClusterMesh clusterMesh)
		{
			int triangleCount = indexCount / 3;
			// The capacities are worst cases: one cluster per triangle, three new vertex indices
			// per triangle, and every triangle once.
			clusterMesh = InlineClusterMesh.Create(triangleCount, indexCount, triangleCount, nativeArrayAllocator);
			var clusters = InlineClusterMesh.GetClusters(in clusterMesh);
			var clusterVertexIndices = (int*)InlineClusterMesh.GetVertexIndices(in clusterMesh).GetUnsafePtr();

			// used marks triangles already placed in some cluster; inCandidates stops a triangle
			// from entering the candidate list twice, so that list never exceeds triangleCount.
			var used = (byte*)UnsafeUtility.Malloc(triangleCount, 1, nativeArrayAllocator);
			var inCandidates = (byte*)UnsafeUtility.Malloc(triangleCount, 1, nativeArrayAllocator);
			UnsafeUtility.MemClear(used, triangleCount);
			UnsafeUtility.MemClear(inCandidates, triangleCount);
			var candidates = (Candidate*)UnsafeUtility.Malloc(triangleCount * UnsafeUtility.SizeOf<Candidate>(), UnsafeUtility.AlignOf<Candidate>(), nativeArrayAllocator);
			var clusterPositions = (float3*)UnsafeUtility.Malloc(maxVerticesPerCluster * UnsafeUtility.SizeOf<float3>(), UnsafeUtility.AlignOf<float3>(), nativeArrayAllocator);
			float3* triangleVertices = stackalloc float3[3];

			int candidateCount = 0;
			int nextSeed = 0;
			int remaining = triangleCount;

			while (remaining > 0)
			{
				// nextSeed only moves forward because every triangle before it is already used.
				// remaining > 0 guarantees that an unused triangle lies ahead.
				while (used[nextSeed] != 0)
					++nextSeed;

				// Only the flags of candidates left over from the previous cluster are reset,
				// which is cheaper than clearing the whole array.
				for (int i = 0; i < candidateCount; ++i)
					inCandidates[candidates[i].triangleIndex] = 0;
				candidateCount = 0;

				int clusterIndex = clusterMesh.clusterCount++;
				// A new cluster starts at the current ends of the shared vertex-index and triangle
				// tables.
				clusters[clusterIndex] = new InlineCluster { uniqueVertexOffset = clusterMesh.vertexCount, triangleOffset = clusterMesh.triangleCount };

				int triangle = nextSeed;
				float3 normalSum = new float3();
				while (true)
				{
					TryAddTriangleToCluster(maxVerticesPerCluster, maxTrianglesPerCluster, indices, indices + triangle * 3, ref clusterMesh, clusterIndex, out bool triangleAdded);
					// When the triangle cannot join, the cluster closes. A triangle taken from the
					// candidates then has neither flag set, so a later cluster can take it as a
					// seed or candidate.
					if (!triangleAdded)
						break;

					used[triangle] = 1;
					--remaining;

					var cluster = clusters[clusterIndex];
					for (int v = 0; v < cluster.uniqueVertexCount; ++v)
						clusterPositions[v] = vertices[clusterVertexIndices[cluster.uniqueVertexOffset + v]];
					// The sphere is rebuilt from all of the cluster's vertices after each
					// addition, because the candidate scores depend on it.
					BoundingVolumeUtils.MinimumBoundingSphere(clusterPositions, cluster.uniqueVertexCount, out float4 sphere);

					GetTriangleVertices(vertices, indices, triangle, triangleVertices);
					ComputeNormal(triangleVertices, out float3 triangleNormal);
					// Non-finite normals are skipped so that one degenerate triangle cannot turn
					// the whole normal sum into NaN.
					if (all(isfinite(triangleNormal)))
						normalSum += triangleNormal;

					IsClusterFull(maxVerticesPerCluster, maxTrianglesPerCluster, in cluster, out bool isFull);
					if (isFull || remaining == 0)
						break;

					for (int e = 0; e < 3; ++e)
					{
						// adjacencies has three entries per triangle, one per edge, and a negative
						// value means that edge has no neighbour.
						int adjacent = adjacencies[triangle * 3 + e];
						if (adjacent >= 0 && used[adjacent] == 0 && inCandidates[adjacent] == 0)
						{
							candidates[candidateCount++] = new Candidate { triangleIndex = adjacent, score = 0.0f };
							inCandidates[adjacent] = 1;
						}
					}

					// With no connected candidate left, the cluster closes even if it is not full,
					// and the next seed starts a new cluster.
					if (candidateCount == 0)
						break;

					// normalizesafe yields zero when the sum is zero, e.g. when every triangle so
					// far is degenerate; w = 0 marks it as a direction.
					var normal = new float4(normalizesafe(normalSum), 0.0f);
					// All candidates are rescored on each step because the sphere and the normal
					// change with every triangle added.
					for (int i = 0; i < candidateCount; ++i)
					{
						int candidateTriangle = candidates[i].triangleIndex;
						GetTriangleVertices(vertices, indices, candidateTriangle, triangleVertices);
						ComputeScore(clusterVertexIndices, in cluster, in sphere, in normal, indices + candidateTriangle * 3, triangleVertices, out candidates[i].score);
					}

					// Sorted from the highest score down, so the best (lowest) one is last.
					SortCandidates(candidates, candidateCount);
					triangle = candidates[--candidateCount].triangleIndex;
					// The chosen triangle leaves the candidate list, so its flag is cleared to
					// match.
					inCandidates[triangle] = 0;
				}
			}

			UnsafeUtility.Free(clusterPositions, nativeArrayAllocator);
			UnsafeUtility.Free(candidates, nativeArrayAllocator);
			UnsafeUtility.Free(inCandidates, nativeArrayAllocator);
			UnsafeUtility.Free(used, nativeArrayAllocator);
		}

		/// <summary>
		/// Looks up the three corner positions of a triangle through the index buffer.
		/// </summary>
		private static unsafe void GetTriangleVertices(float3* vertices, int* indices, int triangle, float3* triangleVertices)
		{
			triangleVertices[0] = vertices[indices[triangle * 3]];
			triangleVertices[1] = vertices[indices[triangle * 3 + 1]];
			triangleVertices[2] = vertices[indices[triangle * 3 + 2]];
		}
	}
}

/*
 * Converts Unity mesh vertex data into a packed byte array of ClusterVertex records, and splits a
 * triangle list into size-limited clusters. ComputeClusterMesh first builds a per-edge face
 * adjacency table with DirectXClusterGeneratorUtilities, then passes it to Clusterize, then frees
 * it. The helper methods support the cluster-building steps: ComputeScore and ComputeReuse rate a
 * candidate triangle against a cluster, TryAddTriangleToCluster appends a triangle within the
 * vertex and triangle limits, IsClusterFull checks those limits, and SortCandidates orders
 * candidates by descending score.
 */
using System.Runtime.CompilerServices;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using static Drasario.Graphics.ClusterInstancing.InlineCluster;
using static Unity.Mathematics.math;

namespace Drasario.Graphics.ClusterInstancing
{

	/// <summary>
	/// Based on this whitepaper: <see href="https://gpuopen.com/learn/mesh_shaders/mesh_shaders-polygon_clustering/">Article</see>
	/// which itself is based off of DirectX clusterization: 
	/// <see href="https://github.com/microsoft/DirectXMesh/blob/main/DirectXMesh/DirectXMeshClusters.cpp#L720">Original code</see>
	/// </summary>
	[BurstCompile]
	public static partial class DirectXClusterGenerator
	{
		/// <summary>
		/// Opaque white, written for every vertex when the mesh has no Color attribute.
		/// </summary>
		static readonly Color32 DefaultVertexColor = new Color32(255, 255, 255, 255);

		/// <summary>
		/// One triangle considered for the current cluster, with the score that SortCandidates
		/// orders by.
		/// </summary>
		public struct Candidate
		{
			public int triangleIndex;
			public float score;
		}

		#region Generate Vertices

		public static unsafe NativeArray<byte> GenerateClusterVertices(Mesh.MeshData mesh, Allocator nativeArrayAllocator)
		{
			int vertexCount = mesh.vertexCount;

			// Every attribute below is read at base + vertexStride * i + attributeOffset, so the
			// offsets must describe the interleaved layout of stream 0.
			var vertexDataPtr = (byte*) mesh.GetVertexData<byte>().GetUnsafeReadOnlyPtr();

			int posOffset = mesh.GetVertexAttributeOffset(VertexAttribute.Position);
			int normOffset = mesh.GetVertexAttributeOffset(VertexAttribute.Normal);
			int tangOffset = mesh.GetVertexAttributeOffset(VertexAttribute.Tangent);
			int uv0Offset = mesh.GetVertexAttributeOffset(VertexAttribute.TexCoord0);

			//The expression max(uv1Offset, uv0Offset) makes sure that if UV1 is not defined, it defaults
			//to UV0s offset. Same idea applies for the rest of the UVs.
			int uv1Offset = max(mesh.GetVertexAttributeOffset(VertexAttribute.TexCoord1), uv0Offset);
			int uv2Offset = max(mesh.GetVertexAttributeOffset(VertexAttribute.TexCoord2), uv1Offset);
			int uv3Offset = max(mesh.GetVertexAttributeOffset(VertexAttribute.TexCoord3), uv2Offset);

			int colorOffset = mesh.GetVertexAttributeOffset(VertexAttribute.Color);

			int vertexStride = mesh.GetVertexBufferStride(0);

			int outVertexStride = UnsafeUtility.SizeOf<ClusterVertex>();
			// The caller owns the returned array and must dispose it with the same allocator. It
			// holds vertexCount fixed-size records, and every record is filled by the loop.
			NativeArray<byte> clusterVertices = new NativeArray<byte>(vertexCount * outVertexStride, nativeArrayAllocator, NativeArrayOptions.UninitializedMemory);

			for (int i = 0; i < vertexCount; ++i)
			{
				int vertexOffset = vertexStride * i;
				ClusterVertex vertex;

				//Using unsafe reads directly from the data buffer

				vertex.position = *(float3*)(vertexDataPtr + vertexOffset + posOffset);

				// GetVertexAttributeOffset gives a negative offset for an absent attribute, so a
				// missing normal, tangent or UV becomes zero. Position has no such check and must
				// be present.
				vertex.normal = normOffset >= 0 ? (Vector3)(*(float3*)(vertexDataPtr + vertexOffset + normOffset)) : Vector3.zero;
				vertex.tangent = tangOffset >= 0 ? (Vector4)(*(float4*)(vertexDataPtr + vertexOffset + tangOffset)) : Vector4.zero;

				vertex.uv0 = uv0Offset >= 0 ? (Vector2)(*(float2*)(vertexDataPtr + vertexOffset + uv0Offset)) : Vector2.zero;
				vertex.uv1 = uv1Offset >= 0 ? (Vector2)(*(float2*)(vertexDataPtr + vertexOffset + uv1Offset)) : Vector2.zero;
				vertex.uv2 = uv2Offset >= 0 ? (Vector2)(*(float2*)(vertexDataPtr + vertexOffset + uv2Offset)) : Vector2.zero;
				vertex.uv3 = uv3Offset >= 0 ? (Vector2)(*(float2*)(vertexDataPtr + vertexOffset + uv3Offset)) : Vector2.zero;

				// Reads four bytes as a Color32, so the color attribute is expected to be stored
				// as four bytes.
				vertex.color = colorOffset >= 0 ? *(Color32*) (vertexDataPtr + vertexOffset + colorOffset) : DefaultVertexColor;

				GraphicsUnsafeUtility.SetToByteNativeArray(clusterVertices, i, vertex);
			}

			return clusterVertices;
		}

		#endregion
		#region Compute Mesh

		/// <summary>
		/// The three weights add up to 1.0, so each term's scale alone sets how much it affects the
		/// score.
		/// </summary>
		private const float REUSE_WEIGHT = .334f;
		private const float LOCATION_WEIGHT = .333f;
		private const float ORIGIN_WEIGHT = .333f;

		public static unsafe void ComputeClusterMesh(in NativeArray<Vector3> vertices, in NativeArray<int> triangles,
			int maxVerticesPerCluster, int maxTrianglesPerCluster,
			Allocator nativeArrayAllocator, out InlineClusterMesh clusterMesh)
		{
			// An empty vertex or index array yields an empty cluster mesh without allocating
			// adjacency data.
			if (vertices.Length == 0 || triangles.Length == 0)
			{
				clusterMesh = InlineClusterMesh.Create(0, 0, 0);
				return;
			}

			var verticesPtr = (float3*)vertices.GetUnsafeReadOnlyPtr();
			var trianglesPtr = (int*)triangles.GetUnsafeReadOnlyPtr();
			var adjacencyCreateInfo =
				new DirectXClusterGeneratorUtilities.AdjacencyListCreateInfo()
				{
					positions = verticesPtr,
					indices = trianglesPtr,
					positionCount = vertices.Length,
					indexCount = triangles.Length
				};

			// Each adjacencies entry is either the index of the face across that triangle edge or
			// -1. There are triangles.Length entries, three per triangle.
			DirectXClusterGeneratorUtilities.CreateAdjacencyList(
				in adjacencyCreateInfo, nativeArrayAllocator, out int* adjacencies, out int adjacencyCount);

			Clusterize(
				verticesPtr, vertices.Length,
				trianglesPtr, triangles.Length,
				maxVerticesPerCluster, maxTrianglesPerCluster,
				adjacencies, nativeArrayAllocator, out clusterMesh);

			// Freed right after Clusterize, so clustering must not keep the adjacency pointer.
			UnsafeUtility.Free(adjacencies, nativeArrayAllocator);
		}
        #region Functions

        /// <summary>
        /// Appends one triangle to the cluster at currentClusterIndex. New vertices and the
        /// triangle are written at the mesh-wide vertexCount and triangleCount, so only a cluster
        /// whose data ends at those counts can grow consistently. Triangle corners are stored as
        /// cluster-local vertex indices.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [BurstCompile]
        internal static unsafe void TryAddTriangleToCluster(
			int maxVerticesPerCluster, int maxTrianglesPerCluster,
			int* meshIndices,
			in int* candidateTriangle,
			ref InlineClusterMesh clusterMesh,
			int currentClusterIndex,
			out bool triangleAdded)
		{
			//Computing the reuse during the scoring phase doesn't give us the new indices, so let's do another pass for that
			var clusters = InlineClusterMesh.GetClusters(in clusterMesh);
			var cluster = clusters[currentClusterIndex];

			if (cluster.uniqueVertexCount == maxVerticesPerCluster)
			{
				triangleAdded = false;
				return;
			}

			if (cluster.triangleCount == maxTrianglesPerCluster)
			{
				triangleAdded = false;
				return;
			}


			var clusterVertices = InlineClusterMesh.GetVertexIndices(in clusterMesh);

			var clusterTriangles = InlineClusterMesh.GetTriangles(in clusterMesh);

			int* triangles = stackalloc int[3] { -1, -1, -1 };
			// Counts how many of the three corners still need a new cluster vertex. It starts at 3
			// and drops by one for each corner found among the existing cluster vertices.
			int nextIndex = 3;
			for (int i = 0; i < cluster.uniqueVertexCount; ++i)
			{
				int offset = cluster.uniqueVertexOffset + i;
				for (int j = 0; j < 3; ++j)
				{
					if (clusterVertices[offset] == candidateTriangle[j])
					{
						// A corner that is already in the cluster reuses that local slot. Example:
						// with 62 unique vertices, a limit of 64, and one shared corner, nextIndex
						// is 2, and 62 + 2 is not above 64, so the triangle is accepted.
						triangles[j] = i;
						nextIndex--;
					}
				}
			}

			//Make sure that we do not exceed the limit of maximum vertices per cluster
			if (cluster.uniqueVertexCount + nextIndex > maxVerticesPerCluster)
			{
				triangleAdded = false;
				return;
			}

			//If there are any vertices left over, we need to add them as new vertex indices
			for (int i = 0; i < 3; ++i)
			{
				if (triangles[i] == -1)
				{
					// The new corner takes the next local slot, and its mesh vertex index is
					// appended to the shared vertex index array.
					triangles[i] = cluster.uniqueVertexCount;
					cluster.uniqueVertexCount++;
					clusterVertices[clusterMesh.vertexCount] = candidateTriangle[i];
					clusterMesh.vertexCount++;
				}
			}

			var t = new PackedTriangle()
				{ i0 = triangles[0], i1 = triangles[1], i2 = triangles[2] };
			clusterTriangles[clusterMesh.triangleCount] = t;
			clusterMesh.triangleCount++;

			//Increment count in cluster
			cluster.triangleCount += 1;
			// Writes the updated counts back into the cluster array so later calls see them.
			clusters[currentClusterIndex] = cluster;
			triangleAdded = true;
		}

		#endregion

		#region Triangle Add Heuristic

		//The normal of a triangle is the normalized cross product of two of its edges (P0P1 & P0P2)
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [BurstCompile]
        internal static unsafe void ComputeNormal(float3* points, out float3 normal)
		{
			var direction = points[0] - points[1];
			var direction2 = points[0] - points[2];
			// (p0-p1)×(p0-p2) equals (p1-p0)×(p2-p0), so the winding order sets the normal's
			// direction.
			normal = normalize(cross(direction, direction2));
		}

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [BurstCompile]
        internal static unsafe void ComputeScore(
			int* clusterMeshVertexIndices, in InlineCluster cluster,
			in float4 sphere,
			in float4 normal,
			int* triangleIndices, float3* triangleVertices,
			out float score)
		{
			ComputeReuse(clusterMeshVertexIndices, in cluster, triangleIndices, out int reuse);
			// r is 1, 2/3, 1/3 or 0 for 0, 1, 2 or 3 shared corners. Example: 2 shared corners
			// give r = 1/3.
			float r = 1.0f - ((float)reuse / 3.0f);

			//Vertex distance from sphere's center
			float3 distVector;
			float maxDist2 = 0;
			for (int k = 0; k < 3; ++k)
			{
				distVector = sphere.xyz - triangleVertices[k];
				maxDist2 = max(maxDist2, dot(distVector, distVector));
			}

			//Using x^2 (location about sphere center)
			float radius = sphere.w;
			float d2 = radius * radius;
			// Natural log of the farthest corner's squared distance relative to the squared
			// radius. Example: radius 1 and a corner at distance 2 give log(4 + 1) ≈ 1.61. All
			// corners at the center give 0.
			float l = log(maxDist2 / d2 + 1);

			//Using y^1 (normal opposite sphere normal, because object is convex)
			ComputeNormal(triangleVertices, out float3 triNormal);
			// A triangle facing exactly opposite the given normal scores 1, and one facing the
			// same way scores 0.
			float n = (-dot(triNormal, normal.xyz) + 1) / 2; //Remap from [-1, 1] to [0, 1]

			// Example: r = 1/3, l = 1.61, n = 1 gives about 0.111 + 0.536 + 0.333 ≈ 0.98.
			score = REUSE_WEIGHT * r + LOCATION_WEIGHT * l + ORIGIN_WEIGHT * n;
		}

		//Returns the amount of vertex reuses per triangle
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [BurstCompile]
        internal static unsafe void ComputeReuse(
			int* clusterMeshVertexIndices, in InlineCluster cluster,
			int* triangleIndices,
			out int reuse)
		{
			//Compute reuse
			reuse = 0;
			// Compares each cluster vertex with all three triangle indices. A triangle index
			// repeated in the triangle is counted once per occurrence.
			for (int i = 0; i < cluster.uniqueVertexCount; ++i)
			{
				int offset = cluster.uniqueVertexOffset + i;
				var clusterVert = clusterMeshVertexIndices[offset];

				for (int j = 0; j < 3; ++j)
				{
					if (clusterVert == triangleIndices[j])
					{
						reuse++;
					}
				}
			}
		}

		#endregion

		#region Cluster Is Full Heuristic

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [BurstCompile]
        internal static void IsClusterFull(
			int maxVerticesPerCluster, int maxTrianglesPerCluster,
			in InlineCluster cluster,
			out bool isFull)
		{
			// The limits are compared with equality because TryAddTriangleToCluster never lets
			// either count pass its limit.
			isFull = cluster.uniqueVertexCount == maxVerticesPerCluster ||
					cluster.triangleCount == maxTrianglesPerCluster;
		}

		#endregion

		#region Sort Candidates
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [BurstCompile]
        internal static unsafe void SortCandidates(Candidate* candidates, int candidateCount)
		{
			// A candidateCount of 0 or 1 leaves lastIndex at or below firstIndex, so nothing is
			// sorted.
			SortCandidates_SortRecursively(candidates, 0, candidateCount-1);
		}

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [BurstCompile]
        internal static unsafe void SortCandidates_SortRecursively(Candidate* candidates, int firstIndex, int lastIndex)
		{
			if (firstIndex < lastIndex)
			{
				// Quicksort with the first element as pivot. Input that is already ordered
				// recurses about once per element.
				int p = firstIndex; //Pick first element as pivot
				p = SortCandidates_Split(candidates, firstIndex, lastIndex, p);
				SortCandidates_SortRecursively(candidates, firstIndex, p - 1);
				SortCandidates_SortRecursively(candidates, p + 1, lastIndex);
			}
		}

        /// <summary>
        /// Partitions the range so that higher scores end up left of the returned pivot position.
        /// Example: scores [0.2, 0.9, 0.5] with pivot 0.2 become [0.9, 0.5, 0.2] and return 2.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [BurstCompile]
        internal static unsafe int SortCandidates_Split(Candidate* candidates, int firstIndex, int lastIndex, int pivotIndex)
		{
			//Swap elements at pivot and end
			Candidate tmpCandidate = candidates[lastIndex];
			candidates[lastIndex] = candidates[pivotIndex];
			candidates[pivotIndex] = tmpCandidate;

			int storeIndex = firstIndex;
			// Scores equal to the pivot stay to its right, so ties keep no fixed order.
			for (int j = firstIndex; j < lastIndex; ++j)
			{
                //arr[pivot/lastIndex] > arr[j] for ascending; arr[pivot/lastIndex] < arr[j] for descending
                //Now sorting in descending (from greatest to smallest) order
                if (candidates[j].score > candidates[lastIndex].score) 
				{
					tmpCandidate = candidates[j];
					candidates[j] = candidates[storeIndex];
					candidates[storeIndex] = tmpCandidate;
					++storeIndex;
				}
			}

            //Swap elements pivot and at the element before storeIndex
			//Now everything to the left of storeIndex is greater than the pivot.
			tmpCandidate = candidates[lastIndex];
			candidates[lastIndex] = candidates[storeIndex];
			candidates[storeIndex] = tmpCandidate;
			return storeIndex;
		}

		#endregion
        #endregion
    }
}

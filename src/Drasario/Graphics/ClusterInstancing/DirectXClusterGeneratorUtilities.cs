using System.Runtime.CompilerServices;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using static Unity.Mathematics.math;

namespace Drasario.Graphics.ClusterInstancing
{
	[BurstCompile]
	public static class DirectXClusterGeneratorUtilities
	{
		public struct AdjacencyListCreateInfo
		{
			public unsafe int* indices;
			public unsafe float3* positions;
			public int indexCount;
			public int positionCount;
		}

		public static unsafe void CreateAdjacencyList(in AdjacencyListCreateInfo createInfo, Allocator nativeArrayAllocator, out int* adjacencies, out int adjacencyCount)
		{
			int indexCount = createInfo.indexCount;
			int triangleCount = indexCount / 3;

			int positionCount = createInfo.positionCount;
			// Maps each vertex to the first vertex index with an identical position, so split
			// vertices share edges.
			int* vertex2PosIndex = (int*) UnsafeUtility.Malloc(positionCount * UnsafeUtility.SizeOf<int>(), UnsafeUtility.AlignOf<int>(), nativeArrayAllocator);

			//Mapping to identify vertex positions that are the same but have different indices
			NativeParallelHashMap<float3, int> pos2VertexIndex = new NativeParallelHashMap<float3, int>(positionCount, nativeArrayAllocator);
			for (int i = 0; i < positionCount; ++i)
			{
				float3 pos = createInfo.positions[i];
				if (pos2VertexIndex.ContainsKey(pos))
				{
					vertex2PosIndex[i] = pos2VertexIndex[pos];
				}
				else
				{
					pos2VertexIndex.Add(pos, i);
					vertex2PosIndex[i] = i;
				}
			}

			//Hashmap with edges
			//This is <A, <B, Triangles>> where A and B are indices to positions and Triangles are edges
			int hashMapSize = positionCount / 3;
			EdgeEntry** edgeHashMapBuckets = (EdgeEntry**) UnsafeUtility.Malloc(hashMapSize * sizeof(void*), UnsafeUtility.AlignOf<System.IntPtr>(), nativeArrayAllocator);
			UnsafeUtility.MemSet(edgeHashMapBuckets, 0, hashMapSize * sizeof(void*));

			//Storage for the actual data
			EdgeEntry* edgeHashMap = (EdgeEntry*) UnsafeUtility.Malloc(indexCount * UnsafeUtility.SizeOf<EdgeEntry>(), UnsafeUtility.AlignOf<EdgeEntry>(), nativeArrayAllocator);

			int edgeCount = 0;
			for (int f = 0; f < triangleCount; ++f)
			{
				int i = f * 3;
				for (int e = 0; e < 3; ++e)
				{
					//For a given edge of the triangle (AB), the opposite vertex index is the remaining one (C). We
					//need to map that to our vertex positions array as different vertices can have the same position.
					int aIndex = vertex2PosIndex[createInfo.indices[i + (e % 3)]];
					int bIndex = vertex2PosIndex[createInfo.indices[i + ((e + 1) % 3)]];
					int cIndex = vertex2PosIndex[createInfo.indices[i + ((e + 2) % 3)]];

					EdgeEntry* edge = &edgeHashMap[edgeCount];
					edge->i0 = aIndex;
					edge->i1 = bIndex;
					edge->i2 = cIndex;
					edge->faceIndex = f;

					//Not going to delete entries in the edge hash map, it doesn't matter since
					//number of entries is fixed.
					int key = aIndex % hashMapSize;
					// Pushes onto the front of the bucket's singly linked list.
					edge->next = edgeHashMapBuckets[key];
					edgeHashMapBuckets[key] = edge;
					edgeCount++;
				}
			}

			//"Contains the adjacent face index for each triangle edge, (triangleCount x 3) total entries,
			// where [(edgeIndex * 3) + 0] is the first vertex index of the first triangle edge, etc"
			adjacencyCount = indexCount;
			// adjacencies[f * 3 + e] holds the face across edge e of face f, or -1 when the edge
			// is a border.
			adjacencies = (int*) UnsafeUtility.Malloc(adjacencyCount * UnsafeUtility.SizeOf<int>(), UnsafeUtility.AlignOf<int>(), nativeArrayAllocator);
			for (int i = 0; i < indexCount; ++i)
			{
				adjacencies[i] = -1;
			}

			//Find unique edges
			for (int f = 0; f < triangleCount; ++f)
			{
				int i = f * 3;
				for (int e = 0; e < 3; ++e)
				{
					//Skip any spots where an adjacency has already been set
					if (adjacencies[(f * 3) + e] != -1)
					{
						continue;
					}

					// Looks up the edge reversed (B to A), since a neighbor with consistent
					// winding walks the shared edge the other way.
					int aIndex = vertex2PosIndex[createInfo.indices[i + ((e + 1) % 3)]];
					int bIndex = vertex2PosIndex[createInfo.indices[i + (e % 3)]];
					int cIndex = vertex2PosIndex[createInfo.indices[i + ((e + 2) % 3)]];

					int key = aIndex % hashMapSize;

					EdgeEntry* oe = null;
					EdgeEntry* ope = null;

					for (EdgeEntry* edge = edgeHashMapBuckets[key], pEdge = null; edge != null; edge = edge->next)
					{
						if (edge->i1 == bIndex && edge->i0 == aIndex)
						{
							oe = edge;
							ope = pEdge;
							break;
						}

						pEdge = edge;
					}

					//Starting at the first match, compare the face normals of all matching edges with this face's
					//normal and select the one with the largest dot product result
					float3 thisFaceNormal = normalize(cross(createInfo.positions[bIndex] - createInfo.positions[aIndex], createInfo.positions[aIndex] - createInfo.positions[cIndex]));

					// -2 is below any dot of two unit normals, so the first match always wins and
					// later ones replace it only with a larger dot.
					float minDot = -2.0f;
					for (EdgeEntry* edge = oe, pEdge = ope; edge != null; edge = edge->next)
					{
						// Among several faces sharing this edge, prefers the one whose normal is
						// closest to this face's.
						if (minDot == -2.0f || (edge->i1 == bIndex && edge->i0 == aIndex))
						{
							var edgeNormal = normalize(cross(createInfo.positions[edge->i0] - createInfo.positions[edge->i1], createInfo.positions[edge->i1] - createInfo.positions[edge->i2]));

							float edgeDot = dot(thisFaceNormal, edgeNormal);
							if (edgeDot > minDot)
							{
								oe = edge;
								ope = pEdge;
								minDot = edgeDot;
							}
						}

						pEdge = edge;
					}

					//Found matching edge, update adjacencies
					if (oe != null && oe->faceIndex != -1)
					{
						// Unlinks the chosen edge so no other face can pair with it again.
						if (ope != null)
						{
							ope->next = oe->next;
						}
						else
						{
							edgeHashMapBuckets[key] = oe->next;
						}

						adjacencies[(f * 3) + e] = oe->faceIndex;

						int keyB = bIndex % hashMapSize;

						//Remove the reverse edges here
						EdgeEntry* hp = null;
						// Also removes this face's own copy of the edge, so the neighbor cannot
						// match it back later.
						for (EdgeEntry* he = edgeHashMapBuckets[keyB]; he != null; he = he->next)
						{
							if (he->faceIndex == f && he->i1 == aIndex && he->i0 == bIndex)
							{
								if (hp != null)
								{
									hp->next = he->next;
								}
								else
								{
									edgeHashMapBuckets[keyB] = he->next;
								}

								break;
							}

							hp = he;
						}

						//Check to see if a previous set edge's face index matches and clear the adj data there
						bool isPrevious = false;
						// Two edges of this face meeting the same neighbor would double-link it;
						// the earlier one is cleared instead.
						for (int pi = 0; pi < e; ++pi)
						{
							if (oe->faceIndex == adjacencies[(f * 3) + pi])
							{
								isPrevious = true;
								adjacencies[(f * 3) + pi] = -1;
								break;
							}
						}

						if (!isPrevious)
						{
                            //Now find the reverse edge for the opposite face index and set up the adjacency info there
							int oe3i = 0;
							// Finds the vertex of the neighbor face at position A, which marks the
							// slot of the shared edge in that face.
							for (; oe3i < 3; ++oe3i)
							{
								int vertex = createInfo.indices[(oe->faceIndex * 3) + oe3i];
								if (vertex != -1 && vertex2PosIndex[vertex] == aIndex)
								{
									break;
								}
							}

							if (oe3i < 3)
							{
								adjacencies[(oe->faceIndex * 3) + oe3i] = f;
							}

						}
					}

				}
			}

			// Only the adjacency array outlives this call; all scratch buffers are released here.
			UnsafeUtility.Free(edgeHashMap, nativeArrayAllocator);
			UnsafeUtility.Free(edgeHashMapBuckets, nativeArrayAllocator);
			UnsafeUtility.Free(vertex2PosIndex, nativeArrayAllocator);

			pos2VertexIndex.Dispose();
		}

		//Keep track of edges and adjacent faces without duplicating 
		private struct EdgeEntry
		{
			public int i0;
			public int i1;
			public int i2;
			public int faceIndex;
			public unsafe EdgeEntry* next;
		}

		#region Utility Methods

		[BurstCompile]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static unsafe void MinimumBoundingSphere(float3* positions, int positionCount, out float4 sphere)
        {
            BoundingVolumeUtils.MinimumBoundingSphere(positions, positionCount, out sphere);
        }

		[BurstCompile]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static unsafe void MinimumBoundingSphereAndAABB(float3* positions, int positionCount, out float4 sphere, out float3 osCenter, out float3 osExtents)
        {
			// Both outputs get a value before any read, as out parameters require.
			osCenter = osExtents = 0;

            BoundingVolumeUtils.MinimumBoundingSphere(positions, positionCount, out sphere);

			//Bounds
			float3 minPosition, maxPosition;

			// Reads positions[0], so positionCount must be at least 1.
			minPosition = maxPosition = positions[0];
			for (int v = 0; v < positionCount; v++)
			{
				float3 pos = positions[v];

				minPosition = min(minPosition, pos);
				maxPosition = max(maxPosition, pos);
			}

			float3 fullExtents = maxPosition - minPosition;
			osExtents = fullExtents * 0.5f;

			// Example: min (0,0,0) and max (2,4,6) give extents (1,2,3) and center (1,2,3).
			osCenter = minPosition + osExtents;
		}
        #endregion
    }
}

/*
 * Builds a probe octree over a set of probe volumes and turns it into lookup data for baking and
 * sampling. ComputeOctreeNodes takes the world AABB enclosing every volume's transformed corners.
 * It then subdivides level by level while some intersecting volume asks for a deeper level, and
 * finally keeps only nodes whose level equals the density of a volume they touch.
 * ComputeNodeBakeDescriptions maps one surviving node to a uniform probe grid.
 * GenerateIndirectionTexture stores, per texel of a 2^maxTreeSubdivisions cube over the root box,
 * the index of the deepest node containing the texel centre. The intersection helpers share static
 * scratch arrays, so these functions keep state between calls.
 */
using Drasario.Common;
using System;
using System.Collections.Generic;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Graphics
{
    [Serializable]
    public struct ProbeOctreeDescription
    {
        /// <summary>
        /// Probes per node along each axis; the default 16 by 4 by 16 gives 1024 probes per node.
        /// </summary>
        public Vector3Int nodeResolution;
        /// <summary>
        /// Sets both the number of subdivision passes and the indirection texture edge,
        /// 2^maxTreeSubdivisions.
        /// </summary>
        public int maxTreeSubdivisions;
        public bool resolveBorders;
        /// <summary>
        /// A public static mutable field, so assigning through it changes the default seen by every
        /// later reader.
        /// </summary>
        public static ProbeOctreeDescription Default = new ProbeOctreeDescription()
        {
            nodeResolution = new Vector3Int(16, 4, 16),
            maxTreeSubdivisions = 5,
            resolveBorders = true
        };
    }

    public static class ProbeOctree
    {
        /// <summary>
        /// Returns the surviving nodes in breadth-first order (all of level 0, then level 1, and so
        /// on) and the enclosing world box in rootAABB. The volumes array must contain at least one
        /// element, because RetrieveVolumeAABB reads volumes[0].
        /// </summary>
        public static ProbeOctreeNode[] ComputeOctreeNodes(ProbeOctreeDescription description, ProbeVolumeData[] volumes, out Bounds rootAABB)
        {
            Bounds volumeAABB = RetrieveVolumeAABB(volumes);

            var nodesList = new List<ProbeOctreeNode>(30);
            // Two lists alternate each pass: one holds the current level's nodes and the other
            // collects their children, then the roles swap.
            List<ProbeOctreeNode> processingListA = new List<ProbeOctreeNode>(30);
            List<ProbeOctreeNode> processingListB = new List<ProbeOctreeNode>(30);

            processingListA.Add(new ProbeOctreeNode() { lodLevel = 0, bounds = volumeAABB});

            // Loops from 0 to maxSubdivision and check if we need more subdivision
            for (int i = 0; i < description.maxTreeSubdivisions; i++)
            {
                var pingPongCurrent = i % 2 == 0 ? processingListA : processingListB;
                var pingPongNext = i % 2 == 0 ? processingListB : processingListA;
                pingPongNext.Clear();

                for (int j = 0, n = pingPongCurrent.Count; j < n; j++)
                {
                    var currentNode = pingPongCurrent[j];
                    nodesList.Add(currentNode);

                    // A node splits when any volume it intersects has a density greater than its
                    // lodLevel; for example, with one volume of density 2, levels 0 and 1 split
                    // and level 2 does not.
                    if (ShouldSubdivideNode(ref currentNode, volumes))
                    {
                        var subNodes = SubdivideNode(ref currentNode);
                        pingPongNext.AddRange(subNodes);
                    }
                }
            }

            // Walking backwards keeps indices valid while RemoveAt shifts later elements. A node
            // survives only if some intersecting volume has density exactly equal to its level, so
            // coarser ancestors that only served as split points are dropped.
            for (int i = nodesList.Count - 1; i >= 0; i--)
            {
                var node = nodesList[i];
                if (!IsNodeNecessary(ref node, volumes))
                {
                    nodesList.RemoveAt(i);
                }
            }

            rootAABB = volumeAABB;
            return nodesList.ToArray();
        }

        /// <summary>
        /// Rounds the chunk count up to cover every probe. For example, 16 by 4 by 16 gives 1024
        /// probes, and 1024 / 2048 = 0 with remainder 1024, so 1 chunk. 5000 probes would give 2
        /// full chunks plus 1 partial, so 3. A probePerChunkCount of 0 throws on the division.
        /// </summary>
        public static ProbeUniformGridDescription ComputeNodeBakeDescriptions(ProbeOctreeDescription description, ProbeOctreeNode node, int probePerChunkCount = 2048)
        {
            int probeCount = description.nodeResolution.x * description.nodeResolution.y * description.nodeResolution.z;
            int chunkCount = probeCount / probePerChunkCount;
            int divided = probeCount % probePerChunkCount;
            chunkCount += divided == 0 ? 0 : 1;
            // The node box is axis-aligned, so the grid bounds use world axes and the node's
            // center and extents unchanged.
            var uniformGridBounds = ProbeUniformGridBounds.FromAABB(node.bounds);

            return new ProbeUniformGridDescription()
            {
                resolution = description.nodeResolution,
                bounds = uniformGridBounds,
                chunkCount = chunkCount,
                probePerChunkCount = probePerChunkCount,
                probeSpanInMeters = ProbeUniformGrid.ComputeProbeSpanInMeters(uniformGridBounds, description.nodeResolution),
                transformation = ProbeUniformGridBounds.ComputeTransformationFromBounds(uniformGridBounds)
            };
        }

        /// <summary>
        /// Each texel stores a node index as a 16-bit value. An index of -1 (no containing node) is
        /// cast to ushort, which in an unchecked context wraps to 65535. Indices above 65535 wrap
        /// as well.
        /// </summary>
        public static Texture3D GenerateIndirectionTexture(ProbeOctreeDescription description, Bounds rootAABB, ProbeOctreeNode[] nodes)
        {
            // With the default of 5 subdivisions this is 32, so the texture is 32 by 32 by 32 and
            // the job runs 32768 iterations.
            int w = (int)Mathf.Pow(2, description.maxTreeSubdivisions);
            Vector3Int textureSize = Vector3Int.one * w;
            Texture3D indirectionTexture = new Texture3D(textureSize.x, textureSize.y, textureSize.z, TextureFormat.R16, false);
            // Writes go straight into the texture's level-0 pixel memory, and Apply afterwards
            // uploads them to the GPU.
            var textureData = indirectionTexture.GetPixelData<ushort>(0);

            int probeCount = textureSize.x * textureSize.y * textureSize.z;

            unsafe
            {
                // Pinning the managed array gives the job a raw pointer that stays valid only
                // inside this block, which is why the job is completed before the block ends.
                fixed (ProbeOctreeNode* nativeNodesTemp = nodes)
                {
                    var job = new ComputePixelIndirectionJob()
                    {
                        textureSize = textureSize,
                        rootMin = rootAABB.center - rootAABB.extents,
                        gridSize = rootAABB.extents * 2.0f * math.rcp((float3)(Vector3)textureSize),
                        nodes = nativeNodesTemp,
                        nodesCount = nodes.Length,
                        textureData = textureData
                    };
                    // Iterations are independent, each writing only its own texel, so they can run
                    // in parallel batches of 32.
                    JobHandle handle = job.ScheduleParallel(probeCount, 32, new JobHandle());

                    handle.Complete();
                }
            }

            indirectionTexture.Apply();
            return indirectionTexture;
        }

        #region Common functions
        /// <summary>
        /// Pins the managed array and forwards to the pointer overload; the result indexes into the
        /// same array.
        /// </summary>
        public static unsafe int GetBestNodeForPosition(Vector3 position, ProbeOctreeNode[] nodes)
        {
            fixed (ProbeOctreeNode* nativeNodesTemp = nodes)
            {
                return GetBestNodeForPosition(position, nativeNodesTemp, nodes.Length);
            }
        }

        /// <summary>
        /// Picks the containing node with the highest lodLevel, so the most finely subdivided node
        /// wins. The comparison is strict, so among equal levels the earliest index is kept. The
        /// result is -1 when no node contains the position.
        /// </summary>
        public static unsafe int GetBestNodeForPosition(Vector3 position, ProbeOctreeNode* nodes, int nodeCount)
        {
            int bestNodeIndex = -1;
            int bestLodLevel = -1;

            for (int i = 0; i < nodeCount; i++)
            {
                var node = nodes[i];
                if (node.bounds.Contains(position) && node.lodLevel > bestLodLevel)
                {
                    bestLodLevel = node.lodLevel;
                    bestNodeIndex = i;
                }
            }

            return bestNodeIndex;
        }
        #endregion

        #region Internal functions
        /// <summary>
        /// Returns true only when the node overlaps a volume and its level equals that volume's
        /// density; an empty volumes array marks every node unnecessary.
        /// </summary>
        private static bool IsNodeNecessary(ref ProbeOctreeNode node, ProbeVolumeData[] volumes)
        {
            for (int i = 0, n = volumes.Length; i < n; ++i)
            {
                var volume = volumes[i];
                if (IsNodeIntersectingVolume(node.bounds, volume) && node.lodLevel == volume.density)
                {
                    return true;
                }
            }
            return false;
        }

        private static bool ShouldSubdivideNode(ref ProbeOctreeNode node, ProbeVolumeData[] volumes)
        {
            for (int i = 0, n = volumes.Length; i < n; ++i)
            {
                var volume = volumes[i];
                if (IsNodeIntersectingVolume(node.bounds, volume) && node.lodLevel < volume.density)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Each child has half the parent size and the next lodLevel. Its center moves from the
        /// parent center by half the parent extents, in the sign pattern of directions[i]. For
        /// example, a parent at the origin with extents (4,4,4) yields eight children of size 4
        /// centred at (±2,±2,±2).
        /// </summary>
        private static ProbeOctreeNode[] SubdivideNode(ref ProbeOctreeNode node)
        {
            var childNodes = new ProbeOctreeNode[8] {
            new ProbeOctreeNode() { lodLevel = node.lodLevel + 1, bounds = {size = node.bounds.size * 0.5f}},
            new ProbeOctreeNode() { lodLevel = node.lodLevel + 1, bounds = {size = node.bounds.size * 0.5f}},
            new ProbeOctreeNode() { lodLevel = node.lodLevel + 1, bounds = {size = node.bounds.size * 0.5f}},
            new ProbeOctreeNode() { lodLevel = node.lodLevel + 1, bounds = {size = node.bounds.size * 0.5f}},
            new ProbeOctreeNode() { lodLevel = node.lodLevel + 1, bounds = {size = node.bounds.size * 0.5f}},
            new ProbeOctreeNode() { lodLevel = node.lodLevel + 1, bounds = {size = node.bounds.size * 0.5f}},
            new ProbeOctreeNode() { lodLevel = node.lodLevel + 1, bounds = {size = node.bounds.size * 0.5f}},
            new ProbeOctreeNode() { lodLevel = node.lodLevel + 1, bounds = {size = node.bounds.size * 0.5f}}
        };

            // The eight sign combinations of ±1 per axis, one per octant.
            Vector3[] directions = new Vector3[] {
            new Vector3(-1f, -1, -1), new Vector3(-1f, -1, +1),
            new Vector3(-1f,  1, -1), new Vector3(-1f,  1, +1),
            new Vector3(1f,  -1, -1), new Vector3(+1,  -1, +1),
            new Vector3(1f,   1, -1), new Vector3(+1,   1, +1),
        };

            for (int i = 0; i < 8; i++)
            {
                childNodes[i].bounds.center = node.bounds.center + Vector3Extensions.Multiply((directions[i] * 0.5f), node.bounds.extents);
            }
            return childNodes;
        }

        /// <summary>
        /// The box starts as a zero-size point at the first volume's position and grows to enclose
        /// every corner of every volume, including the first.
        /// </summary>
        private static Bounds RetrieveVolumeAABB(ProbeVolumeData[] volumes)
        {
            Bounds aabb = new Bounds() { center = volumes[0].matrix.GetPosition(), size = Vector3.zero };
            for (int i = 0; i < volumes.Length; ++i)
            {
                EncapsulateLocalVolume(ref aabb, volumes[i]);
            }
            return aabb;
        }

        private static void EncapsulateLocalVolume(ref Bounds bounds, ProbeVolumeData volume)
        {
            var directions = new Vector3[] {
            new Vector3(-1f, -1, -1), new Vector3(-1f, -1, +1),
            new Vector3(-1f,  1, -1), new Vector3(-1f,  1, +1),
            new Vector3(1f,  -1, -1), new Vector3(+1,  -1, +1),
            new Vector3(1f,   1, -1), new Vector3(+1,   1, +1),
        };

            for (int i = 0; i < 8; i++)
            {
                // Corners of the volume's local box of the given size centred at its local origin,
                // then moved to world space by the volume matrix.
                var point = Vector3Extensions.Multiply(((directions[i] * 0.5f)), volume.size);
                point = volume.matrix.MultiplyPoint(point);
                bounds.Encapsulate(point);
            }
        }

        /// <summary>
        /// Scratch array shared by every intersection test and overwritten on each call.
        /// </summary>
        internal static Vector3[] m_Axes = new Vector3[6];

        /// <summary>
        /// A box with its own rotation: bounds supplies center and extents, and axis holds the
        /// three box axes as columns.
        /// </summary>
        struct OBB
        {
            public float3x3 axis;
            public Bounds bounds;

            /// <summary>
            /// Each corner is the center plus the rotated signed extents, covering all eight sign
            /// combinations.
            /// </summary>
            public void GetCorners(ref float3[] corners)
            {
                corners[0] = (float3)bounds.center + math.mul(axis, new float3(-bounds.extents.x, bounds.extents.y, -bounds.extents.z));
                corners[1] = (float3)bounds.center + math.mul(axis, new float3(-bounds.extents.x, bounds.extents.y, bounds.extents.z));
                corners[2] = (float3)bounds.center + math.mul(axis, new float3(-bounds.extents.x, -bounds.extents.y, -bounds.extents.z));
                corners[3] = (float3)bounds.center + math.mul(axis, new float3(-bounds.extents.x, -bounds.extents.y, bounds.extents.z));
                corners[4] = (float3)bounds.center + math.mul(axis, new float3(bounds.extents.x, bounds.extents.y, -bounds.extents.z));
                corners[5] = (float3)bounds.center + math.mul(axis, new float3(bounds.extents.x, bounds.extents.y, bounds.extents.z));
                corners[6] = (float3)bounds.center + math.mul(axis, new float3(bounds.extents.x, -bounds.extents.y, -bounds.extents.z));
                corners[7] = (float3)bounds.center + math.mul(axis, new float3(bounds.extents.x, -bounds.extents.y, bounds.extents.z));
            }
        }
        /// <summary>
        /// Scratch corner array filled by ProjectOBB on every call and shared across calls.
        /// </summary>
        internal static float3[] cornersCache = new float3[8];

        /// <summary>
        /// Tests whether the node box and the volume's oriented box overlap. A cheap
        /// bounding-sphere distance check runs first, followed by interval overlap along the six
        /// face axes of the two boxes.
        /// </summary>
        private static bool IsNodeIntersectingVolume(Bounds aabb, ProbeVolumeData volume)
        {
            // -- Early rejection test --
            Vector3 position = volume.matrix.GetPosition();
            Vector3 right = volume.matrix.GetRight();
            Vector3 up = volume.matrix.GetUp();
            Vector3 forward = volume.matrix.GetForward();

            // Compute the distance below which volumes may intersect
            float minDistance = aabb.extents.magnitude;
            float maxDistance = volume.size.magnitude * 0.5f;

            float distance = Vector3.Magnitude(position - aabb.center);

            if (distance > (minDistance + maxDistance))
            {
                return false;
            }

            // The node box uses world axes; the volume box takes its axes from the volume matrix
            // and its size from volume.size.
            OBB obb1 = new OBB
            {
                axis = new float3x3(math.right(), math.up(), math.forward()),
                bounds = aabb
            };
            
            OBB obb2 = new OBB
            {
                axis = new float3x3(right, up, forward),
                bounds = new Bounds(position, volume.size)
            };

            m_Axes[0] = obb1.axis.c0;
            m_Axes[1] = obb1.axis.c1;
            m_Axes[2] = obb1.axis.c2;
            m_Axes[3] = obb2.axis.c0;
            m_Axes[4] = obb2.axis.c1;
            m_Axes[5] = obb2.axis.c2;

            for (int i = 0; i < 6; i++)
            {
                Vector2 projection1 = ProjectOBB(obb1, m_Axes[i]);
                Vector2 projection2 = ProjectOBB(obb2, m_Axes[i]);

                // The intervals overlap when either box's maximum falls inside the other's range,
                // which also covers one interval fully containing the other. Touching endpoints
                // count as overlap.
                if (((projection1.y >= projection2.x) && (projection1.y <= projection2.y))
                    || ((projection2.y >= projection1.x) && (projection2.y <= projection1.y)))
                {
                    continue;
                }

                else
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the projection interval of the box onto axis, with the minimum in x and the
        /// maximum in y.
        /// </summary>
        private static Vector2 ProjectOBB(in OBB obb, Vector3 axis)
        {
            obb.GetCorners(ref cornersCache);

            float maximum = float.MinValue;
            float minimum = float.MaxValue;

            for (int i = 0; i < 8; i++)
            {
                float projection = math.dot(cornersCache[i], axis);
                maximum = math.max(maximum, projection);
                minimum = math.min(minimum, projection);
            }

            return new Vector2(minimum, maximum);   
        }
        #endregion

        #region Burst job definitions
        struct ComputePixelIndirectionJob : IJobFor
        {
            [ReadOnly] public Vector3Int textureSize;
            [ReadOnly] public float3 rootMin;
            [ReadOnly] public float3 gridSize;
            /// <summary>
            /// Raw pointer into the pinned node array; the restriction attribute lets the job hold
            /// it, and it is only valid while the caller keeps the array pinned.
            /// </summary>
            [ReadOnly][NativeDisableUnsafePtrRestriction] public unsafe ProbeOctreeNode* nodes;
            [ReadOnly] public int nodesCount;

            [WriteOnly] public NativeArray<ushort> textureData;

            public void Execute(int id)
            {
                // Each texel's linear id maps to exactly one element, so parallel writes never
                // collide.
                textureData[id] = (ushort)GetBestNode(id);
            }

            public unsafe int GetBestNode(int id)
            {
                var probeIndex = ProbeUniformGrid.GetProbe(id, textureSize);
                // Samples at the centre of the texel's cell, so index (0,0,0) tests rootMin plus
                // half a cell and never lands on a cell border.
                var probePosition = rootMin + ((float3)(Vector3)probeIndex * gridSize) + gridSize * 0.5f;
                return GetBestNodeForPosition(probePosition, nodes, nodesCount);
            }
        }
        #endregion
    }
}

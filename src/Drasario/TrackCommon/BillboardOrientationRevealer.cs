/*
 * Builds one combined mesh in which the billboards of the given areas are flattened onto a plane
 * set by a directional light. The public entry points check their inputs, make the manager show
 * all billboards, and take the light's negated right axis as the in-plane direction. Each area
 * that has both a mesh and a material becomes a trimmed vertex pool through ComputeAreaMergedMesh.
 * The pools are then concatenated into one mesh with one submesh per area. That mesh is placed on
 * a new GameObject whose materials line up with those submeshes.
 */
using Drasario.Common;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.TrackCommon
{
    public class BillboardOrientationRevealer
    {
        private static string BillboardMergedName = $"Billboard - Merged";

        public static GameObject Reveal(BillboardTrackManager billboardTrackManager, GameObject directionalLight)
        {
            if (billboardTrackManager == null)
                return null;
            return Reveal(billboardTrackManager.BillboardsArea, directionalLight);
        }

        /// <summary>
        /// Returns null when there are no areas, when the first area has no manager, or when the
        /// light is null. Only the first area's manager is used to show the billboards.
        /// </summary>
        public static GameObject Reveal(IList<BillboardArea> areas, GameObject directionalLight)
        {
            var mergedBillboard = default(GameObject);
            // no billboards in there! or no area
            if (areas == null || areas.Count == 0 || areas[0].Manager == null)
                return mergedBillboard;
            // no sun...
            if (directionalLight == null)
                return mergedBillboard;

            Vector3 orthoDirection = -directionalLight.transform.right;
            areas[0].Manager.ShowAllBillboards(Vector3.zero, false); // show all billboards to compute bounding boxes
            mergedBillboard = Reveal(areas, orthoDirection);
            return mergedBillboard;
        }

        /// <summary>
        /// A plain holder for one set of vertex streams plus an index list. It is used both for a
        /// copy of an area mesh and for the trimmed per-area pools.
        /// </summary>
        private class MeshData
        {
            public Vector3[] vertices;
            public Vector3[] normals;
            public Vector4[] tangents;
            public int[] triangles;
            public Vector2[] uv;
            public Vector2[] uv2;
        }

        private static GameObject Reveal(IList<BillboardArea> areas, Vector3 orthoDirection)
        {
            // The arrays are sized with the same null mesh or material filter that the loop below
            // applies, so each valid area gets exactly one slot. Changing one filter without the
            // other leaves null slots or overruns the arrays.
            int validArea = GetValidAreaCount(areas);

            MeshData[] meshes = new MeshData[validArea];  // Position per cmp, triangles pools inside
            Material[] materials = new Material[validArea];

            int areaIndex = 0;
            // Running total of vertices from earlier areas. It is passed into each area so that
            // area's indices point into the concatenated vertex buffer. For example, if the first
            // pool has 40 vertices, the second area's indices start at 40.
            int vertexCount = 0;

            foreach (BillboardArea area in areas)
            {
                if (area.Mesh == null || area.Material == null)
                {
                    continue;
                }

                ComputeAreaMergedMesh(area, orthoDirection, vertexCount, out MeshData meshData);
                meshes[areaIndex] = meshData;
                materials[areaIndex] = area.Material;

                vertexCount += meshData.vertices.Length;
                areaIndex++;
            }

            Mesh mergedMesh = CreateMeshFromMeshDataPools(meshes, vertexCount);
            return CreateMergedBillboardGameObject(mergedMesh, materials);
        }

        private static int GetValidAreaCount(IList<BillboardArea> areas)
        {
            int areaCount = 0;
            foreach (BillboardArea area in areas)
            {
                if (area.Mesh == null || area.Material == null)
                {
                    continue;
                }

                ++areaCount;
            }
            return areaCount;
        }

        private static Mesh CreateMeshFromMeshDataPools(MeshData[] pools, int vertexCount)
        {
            Mesh mergedMesh = new Mesh();
            // Meshes default to 16-bit indices, which cannot address more than 65535 vertices, so
            // larger merges switch to 32-bit indices.
            if (vertexCount > ushort.MaxValue)
                mergedMesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;

            MeshData all = CreateMeshPool(vertexCount, 0);

            int vertexOffset = 0;
            // Copies each pool's streams back to back in area order. This is the same order used
            // for the offsets baked into the triangle indices.
            for (int i = 0; i < pools.Length; i++)
            {
                MeshData pool = pools[i];

                int poolVertexCount = pool.vertices.Length;
                Array.Copy(pool.vertices, 0, all.vertices, vertexOffset, poolVertexCount);
                Array.Copy(pool.normals, 0, all.normals, vertexOffset, poolVertexCount);
                Array.Copy(pool.uv, 0, all.uv, vertexOffset, poolVertexCount);
                Array.Copy(pool.uv2, 0, all.uv2, vertexOffset, poolVertexCount);
                vertexOffset += poolVertexCount;
            }

            mergedMesh.vertices = all.vertices;
            mergedMesh.normals = all.normals;
            mergedMesh.uv = all.uv;
            mergedMesh.uv2 = all.uv2;

            // Submesh i holds area i's triangles, so it renders with materials[i]. Bounds are not
            // recalculated per submesh. UploadMeshData(true) marks the mesh as no longer readable
            // from script.
            mergedMesh.subMeshCount = pools.Length;
            for (int i = 0; i < pools.Length; i++)
            {
                MeshData pool = pools[i];
                mergedMesh.SetTriangles(pool.triangles, i, false);
            }
            mergedMesh.UploadMeshData(true);

            return mergedMesh;
        }

        private static GameObject CreateMergedBillboardGameObject(Mesh mergedMesh, Material[] materials)
        {
            GameObject obj = new GameObject(BillboardMergedName);
            MeshFilter mf = obj.AddComponent<MeshFilter>();
            mf.mesh = mergedMesh;
            MeshRenderer mr = obj.AddComponent<MeshRenderer>();
            mr.materials = materials;

            return obj;
        }

        /// <summary>
        /// Writes each billboard's vertices into a pool indexed like the area mesh. It then appends
        /// that billboard's offset indices after those already written. Finally, the vertex streams
        /// are cut to trianglesCount entries and the index array to indicesCount.
        /// </summary>
        private static void ComputeAreaMergedMesh(BillboardArea area, Vector3 orthoDirection, int vertexIndexOffset, out MeshData mergedMeshPool)
        {
            var areaMeshData = DumpMesh(area.Mesh);
            MeshData pool = CreateMeshPool(areaMeshData.vertices.Length, areaMeshData.triangles.Length);
            int trianglesCount = 0;
            int indicesCount = 0;

            foreach (BillboardBlock blk in area.Blocks)
            {
                if (blk == null)
                {
                    continue;
                }

                foreach (Billboard bb in blk.Billboards)
                {
                    // A null billboard, or one without indices, ends the scan of the current
                    // block; the billboards after it in that block are not merged.
                    if (bb == null || bb.Indices == null)
                    {
                        break;
                    }

                    // For a billboard with 6 indices this gives 4. The running total of these
                    // values sets the trimmed vertex length below.
                    int bbTrisCount = (bb.IndicesCount * 2) / 3;
                    int bbIndicesCount = bb.IndicesCount;

                    ExtractBillboardMeshToMeshData(orthoDirection, areaMeshData, bb, vertexIndexOffset, indicesCount, bbIndicesCount, ref pool);

                    trianglesCount += bbTrisCount;
                    indicesCount += bbIndicesCount;
                }
            }

            mergedMeshPool = CreateMeshPool(trianglesCount, indicesCount);

            // trims triangles array
            Array.Copy(pool.vertices, 0, mergedMeshPool.vertices, 0, trianglesCount);
            Array.Copy(pool.normals, 0, mergedMeshPool.normals, 0, trianglesCount);
            Array.Copy(pool.tangents, 0, mergedMeshPool.tangents, 0, trianglesCount);
            Array.Copy(pool.uv, 0, mergedMeshPool.uv, 0, trianglesCount);
            Array.Copy(pool.uv2, 0, mergedMeshPool.uv2, 0, trianglesCount);
            Array.Copy(pool.triangles, 0, mergedMeshPool.triangles, 0, indicesCount);
        }

        private static MeshData DumpMesh(Mesh mesh)
        {
            return new MeshData
            {
                vertices = mesh.vertices,
                normals = mesh.normals,
                tangents = mesh.tangents,
                uv = mesh.uv,
                uv2 = mesh.uv2,
                triangles = mesh.triangles
            };
        }

        private static MeshData CreateMeshPool(int vertexCount, int triangleCount)
        {
            return new MeshData
            {
                vertices = new Vector3[vertexCount],
                normals = new Vector3[vertexCount],
                tangents = new Vector4[vertexCount],
                triangles = new int[triangleCount],
                uv = new Vector2[vertexCount],
                uv2 = new Vector2[vertexCount],
            };
        }

        private static void ExtractBillboardMeshToMeshData(Vector3 orthoDirection, MeshData areaMeshData, Billboard billboard, int vertexIndexOffset, int triangleIndexOffset, int billboardTriangleCount, ref MeshData pool)
        {
            // écraser position sur le plan
            int[] bbTriangles = billboard.Indices;

            // A tangent w of 1 on the billboard's first indexed vertex marks its tangent xyz as
            // the billboard's world position. Vertices of such billboards are flattened onto the
            // plane; all other vertices are copied unchanged.
            if (areaMeshData.tangents[bbTriangles[0]].w == 1f)
            {
                Vector3 worldPosition = areaMeshData.tangents[bbTriangles[0]];

                // Keeps each vertex's height offset, projects its x offset onto orthoDirection and
                // drops z. Center (10,0,0), vertex (11,2,5) and direction (0,0,1) give (10,2,1).
                for (int i = 0; i < billboardTriangleCount; i++)
                {
                    // vecteur du centre du billboard au vertex
                    Vector3 centerToVertex = areaMeshData.vertices[bbTriangles[i]] - worldPosition;
                    // vecteur transformé sur le plan du soleil
                    pool.vertices[bbTriangles[i]] = worldPosition + (centerToVertex.x) * orthoDirection + new Vector3(0, centerToVertex.y, 0);
                }
            }
            else
            {
                for (int i = 0; i < billboardTriangleCount; i++)
                {
                    pool.vertices[bbTriangles[i]] = areaMeshData.vertices[bbTriangles[i]];
                }
            }

            // Normals, tangents and UVs are copied unchanged, including the tangent that carries
            // the world position.
            for (int i = 0; i < billboardTriangleCount; i++)
            {
                int bbTriangle = bbTriangles[i];

                pool.normals[bbTriangle] = areaMeshData.normals[bbTriangles[i]];
                pool.tangents[bbTriangle] = areaMeshData.tangents[bbTriangles[i]];
                pool.uv[bbTriangle] = areaMeshData.uv[bbTriangles[i]];
                pool.uv2[bbTriangle] = areaMeshData.uv2[bbTriangles[i]];
            }

            // Indices are shifted by the vertex count of earlier areas and stored after the
            // indices already written for this area.
            for (int i = 0; i < billboardTriangleCount; i++)
            {
                int vertexIndex = vertexIndexOffset + bbTriangles[i];

                pool.triangles[triangleIndexOffset + i] = vertexIndex;
            }
        }
    }
}

/*
 * Loads spline decal data from the big file as an array of 4x4 float matrices, 64 bytes each, and
 * exposes it for drawing. LoadCookedData fills _splines once on a task and counts the opaque
 * splines from a flag in each matrix. SplinesGPUBuffer uploads that array to a structured
 * GraphicsBuffer the first time it is read. UnLoadCookedData drops both, so the next load and
 * buffer access start fresh. One grid mesh, 1 quad wide and 64 quads long, is built once and
 * shared by all instances through the static GridMesh.
 */
using Drasario.Streaming.BigFile;
using System;
using System.Threading;
using System.Threading.Tasks;
using Unity.Collections;
using UnityEngine;

namespace Drasario.Terrain
{
    public class TerrainSplineDecalsBigFileData : IBigFileData
    {
        public static readonly string Identifier = "Terrain/TerrainSplineDecalsBigFileData";

        /// <summary>
        /// Serves two purposes: the byte size of one Matrix4x4 (16 floats of 4 bytes), used as the
        /// record size and buffer stride, and the row count of the shared grid mesh.
        /// </summary>
        private const int GRID_SIZE = 64;
        private Matrix4x4[] _splines;
        private GraphicsBuffer _splinesGPUBuffer;
        private int _opaqueSplinesCount = 0;
        private static Mesh _gridMesh = null;
        /// <summary>
        /// The mesh is static, so the first instance to read this property builds it for all
        /// instances.
        /// </summary>
        public Mesh GridMesh
        {
            get
            {
                if (_gridMesh == null)
                {
                    InitCommonData();
                }
                return _gridMesh;
            }
        }
        /// <summary>
        /// Built lazily from _splines, one 64-byte element per spline. LoadCookedData must already
        /// have filled _splines, or reading _splines.Length throws.
        /// </summary>
        public GraphicsBuffer SplinesGPUBuffer
        {
            get
            {
                if (_splinesGPUBuffer == null)
                {
                    _splinesGPUBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, _splines.Length, GRID_SIZE);
                    _splinesGPUBuffer.name = "_splinesGPUBuffer";
                    _splinesGPUBuffer.SetData(_splines);
                }
                return _splinesGPUBuffer;
            }
        }

        /// <summary>
        /// Shader property IDs are resolved once when the class is first used, so lookups by name
        /// are avoided each frame.
        /// </summary>
        private static class Uniforms
        {
            internal static readonly int TileLODSizeProperty = Shader.PropertyToID("_TileLODSize");
            internal static readonly int TileBottomLeftCornerProperty = Shader.PropertyToID("_TileBottomLeftCorner");
            internal static readonly int TileAlbedoMapProperty = Shader.PropertyToID("_TileAlbedoMap");
            internal static readonly int TileNormalMapProperty = Shader.PropertyToID("_TileNormalMap");
            internal static readonly int DecalAlbedoMapsProperty = Shader.PropertyToID("_DecalAlbedoMaps");
            internal static readonly int DecalNormalMapsProperty = Shader.PropertyToID("_DecalNormalMaps");
            internal static readonly int DecalMRAOHMapsProperty = Shader.PropertyToID("_DecalMRAOHMaps");
            internal static readonly int SplinesDataProperty = Shader.PropertyToID("_SplinesData");
            internal static readonly int InstanceOffsetProperty = Shader.PropertyToID("_InstanceOffset");
            internal static readonly int TerrainAlbedoRTProperty = Shader.PropertyToID("_TerrainAlbedoRT");
            internal static readonly int TerrainNormalRTProperty = Shader.PropertyToID("_TerrainNormalRT");
            internal static readonly int TerrainMRAORTProperty = Shader.PropertyToID("_TerrainMRAORT");
            internal static readonly int TerrainDepthRTProperty = Shader.PropertyToID("_TerrainDepthRT");
            internal static readonly int MaterialsParametersProperty = Shader.PropertyToID("_MaterialsParameters");
        }

        public int SplinesCount => _splines.Length;
        public int OpaqueSplinesCount => _opaqueSplinesCount;
        /// <summary>
        /// Transparent splines are whatever remains after the opaque count.
        /// </summary>
        public int TransparentSplinesCount => SplinesCount - OpaqueSplinesCount;

        public TerrainSplineDecalsBigFileData(IBigFileTreeNode owner) : base(owner)
        {
        }

        public override void Unload()
        {
            UnLoadCookedData();
            base.Unload();
        }

        public bool HasSplines()
        {
            return _splines != null && _splines.Length > 0;
        }

        public async Task LoadCookedData(CancellationToken loadCancellationToken)
        {
            // Already loaded data is kept as it is; only UnLoadCookedData clears it for reloading.
            if (_splines != null)
            {
                return;
            }
            await TerrainHelpers.RunTask(() =>
            {
                var reader = BigFileStartReadAccess();


                if (reader != null)
                {
                    // On cancellation _splines stays null, so a later call reads again.
                    if (loadCancellationToken.IsCancellationRequested)
                    {
                        BigFileStopReadAccess();
                        return;
                    }

                    // One spline per 64 bytes; for example 640 bytes of data gives 10 splines.
                    int splinesCount = (int)BigFileGetDataSize() / GRID_SIZE;
                    _splines = new Matrix4x4[splinesCount];
                    for (int i = 0; i < _splines.Length; i++)
                    {
                        for (int j = 0; j < 16; j++)
                        {
                            // The single-index Matrix4x4 indexer is column-major, so m30 is the
                            // fourth float read for each spline.
                            _splines[i][j] = reader.ReadSingle();
                        }

                        // Bits 4 to 7 of m30's integer value mark a spline as transparent when
                        // non-zero; for example 16 gives (16 & 0xF0) >> 4 = 1. The count is set to
                        // one past the last opaque index, so it equals the opaque count when
                        // opaque splines come first.
                        if (((uint)_splines[i].m30 & 0x000000F0u) >> 4 == 0)
                        {
                            _opaqueSplinesCount = i + 1;
                        }
                    }
                    BigFileStopReadAccess();
                }
            }, true);
        }

        public void UnLoadCookedData()
        {
            _splines = null;
            if(_splinesGPUBuffer != null)
            {
                _splinesGPUBuffer.Release();
                _splinesGPUBuffer = null;
            }
        }


        private void InitCommonData()
        {
            // One quad across and 64 down, scaled to a unit square: x spans -0.5..0.5 and each row
            // steps 1/64 in z.
            _gridMesh = CreateGrid(1, GRID_SIZE, new Vector2(1, 1.0f / GRID_SIZE));
        }

        private Mesh CreateGrid(int xSize, int ySize, Vector2 scale)
        {
            // Both position and TexCoord0 sit in stream 0 as three floats each, so each vertex is
            // two consecutive Vector3 values in the vertex data.
            var layout = new NativeArray<UnityEngine.Rendering.VertexAttributeDescriptor>(2, Allocator.Temp, NativeArrayOptions.UninitializedMemory)
            {
                [0] = new UnityEngine.Rendering.VertexAttributeDescriptor(UnityEngine.Rendering.VertexAttribute.Position, UnityEngine.Rendering.VertexAttributeFormat.Float32, 3, 0),
                [1] = new UnityEngine.Rendering.VertexAttributeDescriptor(UnityEngine.Rendering.VertexAttribute.TexCoord0, UnityEngine.Rendering.VertexAttributeFormat.Float32, 3, 0)
            };

            Mesh.MeshDataArray meshDataArray = Mesh.AllocateWritableMeshData(1);
            var meshData = meshDataArray[0];

            meshData.SetVertexBufferParams((xSize + 1) * (ySize + 1), layout);
            var positions = meshData.GetVertexData<Vector3>(0);

            float halfWidth = -xSize * scale.x * 0.5f;
            float halfLength = -ySize * scale.y * 0.5f;
            // v advances by 2 because each vertex is written as a position at v and its texcoord
            // at v + 1.
            for (int v = 0, y = 0; y <= ySize; y++)
            {
                for (int x = 0; x <= xSize; ++x, v += 2)
                {
                    // The offsets centre the grid on the origin. The height alternates between
                    // -0.5 and 0.5 by column, so with xSize 1 the left edge sits at y -0.5 and the
                    // right edge at 0.5.
                    positions[v] = new Vector3(x * scale.x + halfWidth, ((x & 1) == 0) ? -0.5f : 0.5f, y * scale.y + halfLength);
                    // A one-hot vector picked by (x + y) mod 3; for example x 0, y 0 gives (1,0,0)
                    // and x 1, y 0 gives (0,0,1).
                    positions[v + 1] = new Vector3(((x + y) % 3 == 0) ? 1.0f : 0.0f, ((x + y + 1) % 3 == 0) ? 1.0f : 0.0f, ((x + y + 2) % 3 == 0) ? 1.0f : 0.0f);
                }
            }

            meshData.SetIndexBufferParams(xSize * ySize * 6, UnityEngine.Rendering.IndexFormat.UInt32);
            var indices = meshData.GetIndexData<UInt32>();
            // k is the bottom-left vertex of the current quad. The extra k++ per row skips the
            // last vertex of that row, since rows hold xSize + 1 vertices.
            for (int i = 0, k = 0, y = 0; y < ySize; y++, k++)
            {
                for (UInt32 x = 0; x < xSize; x++, k++)
                {

                    UInt32 offset1 = (UInt32)k;
                    UInt32 offset2 = (UInt32)k + 1;

                    // offset3 and offset4 are the same two corners one row up; with xSize 1 and k
                    // = 2y they are 2y + 2 and 2y + 3.
                    UInt32 offset3 = (UInt32)k + (UInt32)xSize + 1;
                    UInt32 offset4 = (UInt32)k + (UInt32)xSize + 2;

                    indices[i++] = offset4;
                    indices[i++] = offset2;
                    indices[i++] = offset1;

                    indices[i++] = offset1;
                    indices[i++] = offset3;
                    indices[i++] = offset4;
                }
            }

            meshData.subMeshCount = 1;
            // A single submesh covers all xSize * ySize * 6 indices, 384 for the 1 by 64 grid.
            meshData.SetSubMesh(0, new UnityEngine.Rendering.SubMeshDescriptor(0, indices.Length), UnityEngine.Rendering.MeshUpdateFlags.DontValidateIndices);

            var mesh = new Mesh();
            Mesh.ApplyAndDisposeWritableMeshData(meshDataArray, mesh, UnityEngine.Rendering.MeshUpdateFlags.DontValidateIndices);


            // Normals and bounds are computed after the data is applied, from the final vertices
            // and indices.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}

/*
 * Static Unity graphics helpers: procedural mesh builders, disposal of textures, materials and
 * buffers, edits to renderer layers and materials, bounds, frustum and projector math,
 * colour-space conversion and packing, and hardware capability queries. Every mesh builder follows
 * the same sequence: allocate writable mesh data, declare vertex attributes, write vertices and
 * indices, then hand the data to ApplyAndDisposeWritableMeshData, which consumes it, and only then
 * dispose the temporary descriptor arrays. Where vertices are written through raw pointers,
 * RetrieveVertexAttributeInfo turns descriptors into byte offsets and a vertex size, and both the
 * writers and CopyVertexAttribute use them. State shared between calls is limited to the lazily
 * built blit and tile meshes, the cached wave size and the public SRPDebuggingModeRequested flag.
 * The remaining methods work only on the objects passed to them.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Unity.Collections;
using Unity.Mathematics;
using Debug = UnityEngine.Debug;
using Plane = UnityEngine.Plane;
using Transform = UnityEngine.Transform;
using Unity.Collections.LowLevel.Unsafe;
using UBounds = UnityEngine.Bounds;
using UnityEngine;
using Object = UnityEngine.Object;
using UnityEngine.Rendering;
using CameraType = UnityEngine.CameraType;

namespace Drasario.Graphics
{
    public static class GraphicsHelper
    {
        /// <summary>
        /// Interleaved vertex of the blit triangle: 12 bytes of position then 8 of uv, 20 bytes in
        /// all. This matches the two Float32 descriptors in GetBlitMesh, so
        /// GetVertexData&lt;Vertex_PUv1&gt; can write whole vertices.
        /// </summary>
        public struct Vertex_PUv1
        {
            public Vector3 position;
            public Vector2 uv;

            public Vertex_PUv1(Vector3 position, Vector2 uv)
            {
                this.position = position;
                this.uv = uv;
            }
        }

        /// <summary>
        /// Stream-0 vertex of the trail mesh: 3+4+4+2+2 floats, 60 bytes, in the same order and
        /// sizes as the position, tangent, color, TexCoord0 and TexCoord1 descriptors in
        /// GenerateTrailMesh. The normal lives on stream 1, so this struct has no field for it.
        /// </summary>
        public struct Vertex_PTCUv2
        {
            public Vector3 position;
            public Vector4 tangent;
            public Vector4 color;
            public Vector2 uv;
            public Vector2 uv2;

            public Vertex_PTCUv2(Vector3 position, Vector4 tangent, Vector4 color, Vector2 uv, Vector2 uv2)
            {
                this.position = position;
                this.tangent = tangent;
                this.color = color;
                this.uv = uv;
                this.uv2 = uv2;
            }
        }

        /// <summary>
        /// VertexAttribute flags used to duplicate attributes from a mesh to another
        /// </summary>
        [Flags]
        public enum MeshFieldsData
        {
            /// <summary>
            /// Each flag is a single bit, so All equals 127. CreateLightMesh tests each bit with
            /// &amp; and copies the attribute only when the source mesh also has it.
            /// </summary>
            Normals     = 1 << 0,
            Tangents    = 1 << 1,
            Colors      = 1 << 2,
            UV0         = 1 << 3,
            UV1         = 1 << 4,
            UV2         = 1 << 5,
            UV3         = 1 << 6,
            All         = Normals | Tangents | Colors | UV0 | UV1 | UV2 | UV3,
        }

        /// <summary>
        /// Byte layout of one attribute inside an interleaved vertex, filled by
        /// RetrieveVertexAttributeInfo: offset counts from the start of the vertex, and size is the
        /// component size times the dimension.
        /// </summary>
        public struct VertexAttributeInfo
        {
            public VertexAttribute attribute;
            public int offset;
            public int size;

        }

        public struct Constants
        {
            /// <summary>
            /// These are multipliers rather than divisors. 1073741824 is 1024³, so 2147483648 bytes
            /// times BytesToGigabyte gives 2.
            /// </summary>
            public const float BytesToGigabyte = 1f / 1073741824;
            public const float BytesToMegabyte = 1f / (1024 * 1024);
            public const float BytesToKilobyte = 1f / 1024;
        }

        #region Properties

        public static readonly string IgnoreReflectionLayer = "IgnoreReflection";
        public static readonly string OnlyReflectionLayer = "OnlyReflection";

        /// <summary>
        /// Bit mask of the layer named Default. LayerMask.GetMask skips names it cannot resolve, so
        /// without such a layer the mask is 0 and Is3DCamera returns false for every camera.
        /// </summary>
        private static readonly int _3DCameraMask = LayerMask.GetMask("Default");
        /// <summary>
        /// A layer index, not a mask. NameToLayer gives -1 when no layer is named UI, and no
        /// GameObject layer equals -1.
        /// </summary>
        private static readonly int _UICameraLayer = LayerMask.NameToLayer("UI");

        /// <summary>
        /// Number of declared VertexAttribute values. It sizes CreateLightMesh's scratch descriptor
        /// array, which can never need more entries than there are attributes.
        /// </summary>
        private static readonly int MaxVertexAttributeCount = Enum.GetValues(typeof(VertexAttribute)).Length;
        private const int MaxIndicesFor16BitsIndexBuffer = 64000;

        #endregion



        #region Static helpers

        /// <summary>
        /// Built by GetBlitMesh and GetTileMesh on first use and returned on every later call.
        /// Unity's null test also reports a destroyed mesh as null, which triggers a rebuild.
        /// </summary>
        private static Mesh _blitMesh = null;
        private static Mesh _tileMesh = null;

        /// <summary>
        /// Set while an SRP debugging session (frame capture outside play mode) asks modules to
        /// render at full resolution.
        /// </summary>
        public static bool SRPDebuggingModeRequested = false;

        #endregion



        #region Check Helpers
        /// <summary>
        /// Game and VR cameras count as game cameras; scene-view, preview and reflection cameras do
        /// not.
        /// </summary>
        public static bool IsGameCamera(Camera camera)
        {
            return camera.cameraType == CameraType.Game || camera.cameraType == CameraType.VR;
        }

        /// <summary>
        /// Is it a 3d camera ? 3d camera uses Default layer.
        /// 2d or UI camera doesn't see the 3d layer.
        /// </summary>
        /// <param name="camera"></param>
        /// <returns></returns>
        public static bool Is3DCamera(this Camera camera)
        {
            // The culling mask must share a bit with the Default mask. For example, a mask of
            // 0b1011 shares bit 0 with Default's 0b1, so the camera passes unless it also
            // qualifies as the UI camera.
            return (camera.cullingMask & _3DCameraMask) > 0 && !IsUICamera(camera);
        }

        /// <summary>
        /// Is it the UI camera rendering UI ?
        /// </summary>
        /// <param name="camera"></param>
        /// <returns></returns>
        public static bool IsUICamera(Camera camera)
        {
            // Both tests must hold, so a scene-view camera placed on the UI layer is not treated
            // as the UI camera.
            return IsGameCamera(camera) && camera.gameObject.layer == _UICameraLayer;
        }

        public static bool IsUnityLightmapIndexValid(int lightmapIndex)
        {
            // Accepts 0 through 0xFFFD (65533). Negative values and the two highest 16-bit values,
            // 65534 and 65535, are rejected.
            const int kLightmapIndexMask =          0xFFFF;
            const int kLightmapIndexMaxPermanent =  kLightmapIndexMask - 2;

            return lightmapIndex >= 0 && lightmapIndex <= kLightmapIndexMaxPermanent;
        }
        #endregion

        #region Disposal helpers

        /// <summary>
        /// Dispose a native array if it has been created
        /// </summary>
        /// <param name="array"></param>
        /// <typeparam name="T"></typeparam>
        public static void DisposeNativeArray<T>(ref NativeArray<T> array) where T : struct
        {
            // IsCreated is false for a default-constructed array, so calling this twice, or on an
            // array that was never allocated, does nothing.
            if (array.IsCreated)
            {
                array.Dispose();
                // Resetting through the ref makes the caller's copy report IsCreated false, which
                // is what guards the next call.
                array = default;
            }
        }

        public static void DisposeRenderTexture(ref RenderTexture texture)
        {
            // Unity's overloaded null test also catches a texture that was already destroyed
            // elsewhere, so Release is not called on it.
            if (texture != null)
            {
                // Release frees the GPU surface right away; the managed object is destroyed next.
                texture.Release();
                // Destroy is only allowed in play mode and takes effect at the end of the frame;
                // in edit mode DestroyImmediate is required instead.
                if (Application.isPlaying)
                    Object.Destroy(texture);
                else
                    Object.DestroyImmediate(texture);
                // Clearing the caller's field makes repeated calls harmless.
                texture = null;
            }
        }

        public static void DisposeTexture(ref Texture texture)
        {
            if (texture != null)
            {
                // Same play-mode split as DisposeRenderTexture, but without a Release call.
                if (Application.isPlaying)
                    Object.Destroy(texture);
                else
                    Object.DestroyImmediate(texture);
                texture = null;
            }
        }

        /// <summary>
        /// Same null check, destroy split and field reset as DisposeTexture, typed for a Cubemap so
        /// the caller's field can be passed by ref.
        /// </summary>
        public static void DisposeCubemap(ref Cubemap texture)
        {
            if (texture != null)
            {
                if (Application.isPlaying)
                    Object.Destroy(texture);
                else
                    Object.DestroyImmediate(texture);
                texture = null;
            }
        }

        /// <summary>
        /// Same pattern as DisposeTexture, typed for Texture2D fields.
        /// </summary>
        public static void DisposeTexture2D(ref Texture2D texture)
        {
            if (texture != null)
            {
                if (Application.isPlaying)
                    Object.Destroy(texture);
                else
                    Object.DestroyImmediate(texture);
                texture = null;
            }
        }

        /// <summary>
        /// Same pattern as DisposeTexture, typed for Texture3D fields.
        /// </summary>
        public static void DisposeTexture3D(ref Texture3D texture)
        {
            if (texture != null)
            {
                if (Application.isPlaying)
                    Object.Destroy(texture);
                else
                    Object.DestroyImmediate(texture);
                texture = null;
            }
        }

        /// <summary>
        /// Same null check, play-mode destroy split and reset as the texture helpers, applied to a
        /// material.
        /// </summary>
        public static void DisposeMaterial(ref Material material)
        {
            if (material != null)
            {
                if (Application.isPlaying)
                    Object.Destroy(material);
                else
                    Object.DestroyImmediate(material);
                material = null;
            }
        }
        #endregion



        #region Mesh Generation
        /// <summary>
        /// Builds a flat grid of resolution × resolution cells spanning sideSizeX by sideSizeY,
        /// writing interleaved vertices through a raw byte pointer. For example, resolution 2 gives
        /// 3 × 3 = 9 vertices and 2 × 2 × 6 = 24 indices. resolution is expected to be at least 1,
        /// because grid coordinates are divided by it.
        /// </summary>
        public static unsafe Mesh BuildQuadMesh(int resolution, bool horizontal = false, bool createUV2 = false, float sideSizeX = 1, float sideSizeY = 1, bool centered = true, bool barycentric = false)
        {
            const int subMeshCount = 1;

            // Position, normal and uv are always present; uv2 and the barycentric channel each add
            // one descriptor. The descriptor order below must match the indices used later to read
            // vertexAttributesData.
            var attributeCount = createUV2 ? 4 : 3;
            if (barycentric)
                ++attributeCount;

            var vertexCount = (resolution + 1) * (resolution + 1);
            var indexCount = resolution * resolution * 6;

            // Allocate mesh data
            var meshDataArray = Mesh.AllocateWritableMeshData(1);
            var data = meshDataArray[0];

            // Create vertex attribute descriptors
            var vertexAttributes = new NativeArray<VertexAttributeDescriptor>(attributeCount, Allocator.Temp, NativeArrayOptions.UninitializedMemory);
            var index = 0;
            vertexAttributes[index++] = new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3);
            vertexAttributes[index++] = new VertexAttributeDescriptor(VertexAttribute.Normal, VertexAttributeFormat.Float32, 3);
            vertexAttributes[index++] = new VertexAttributeDescriptor(VertexAttribute.TexCoord0, VertexAttributeFormat.Float32, 2);
            if (createUV2)
                vertexAttributes[index++] = new VertexAttributeDescriptor(VertexAttribute.TexCoord1, VertexAttributeFormat.Float32, 2);
            if (barycentric)
                vertexAttributes[index++] = new VertexAttributeDescriptor(VertexAttribute.TexCoord2, VertexAttributeFormat.Float32, 3);

            // ClearMemory matters: RetrieveVertexAttributeInfo writes only the entries on the
            // requested stream and leaves the others zeroed.
            var vertexAttributesData = new NativeArray<VertexAttributeInfo>(attributeCount, Allocator.Temp, NativeArrayOptions.ClearMemory);
            var vertexSize = 0;
            // Offsets are packed with no padding: position at 0, normal at 12, uv at 24, then uv2
            // at 32 and barycentric at 32 or 40. vertexSize comes out as 32, 40, 44 or 52 bytes.
            RetrieveVertexAttributeInfo(vertexAttributes, ref vertexAttributesData, ref vertexSize, 0);

            // Entries 0 to 2 follow the fixed descriptor order above.
            var positionData = vertexAttributesData[0];
            var normalData = vertexAttributesData[1];
            var uvData = vertexAttributesData[2];

            // Set vertex params
            data.SetVertexBufferParams(vertexCount, vertexAttributes);
            // Stream 0 is written as raw bytes because its layout varies with the flags; each
            // vertex starts at verticesData + v * vertexSize.
            var verticesData = (byte*)data.GetVertexData<byte>(0).GetUnsafePtr();

            var v = 0;
            // When centered, subtracting half the size moves the grid from [0, size] to [-size/2,
            // size/2]; otherwise the grid's corner sits at the origin.
            var halfScreen = centered ? new float3(0.5f * sideSizeX, 0.5f * sideSizeY, 0) : (float3)Vector3.zero;
            for (var y = 0; y <= resolution; y++)
            {
                for (var x = 0; x <= resolution; x++)
                {
                    // The outer row index y drives the X coordinate and UV.x, and the inner x
                    // drives Y and UV.y. With resolution 4, the vertex at x = 1, y = 2 gets UV
                    // (0.5, 0.25).
                    var valueX = y / (float)resolution;
                    var valueY = x / (float)resolution;

                    var vertexData = verticesData + v * vertexSize;
                    var vertexPosition = new float3(valueX * sideSizeX, valueY * sideSizeY, 0) - halfScreen;

                    // Vertex position
                    ((float3*)(vertexData + positionData.offset))[0] = horizontal ? vertexPosition.xzy : vertexPosition;
                    // Normal
                    ((float3*)(vertexData + normalData.offset))[0] = horizontal ? Vector3.up : Vector3.back;
                    // UV
                    ((float2*)(vertexData + uvData.offset))[0] = new float2(valueX, valueY);
                    // Barycentric
                    if (barycentric)
                    {
                        // The barycentric channel comes right after uv, or after uv2 when that
                        // exists, matching the descriptor order.
                        VertexAttributeInfo barycentricData = vertexAttributesData[createUV2 ? 4 : 3];
                        Vector3* vertexBarycentricData = (Vector3*)(vertexData + barycentricData.offset);
                        // default
                        vertexBarycentricData->x = x % 2 == 0 ? (y + 1) % 2 : 0;
                        // Vertices whose x and y are both even get (1,0,0), odd-odd vertices get
                        // (0,0,1), and mixed-parity vertices get (0,1,0). For example, (0,0),
                        // (0,1) and (1,1) give (1,0,0), (0,1,0) and (0,0,1).
                        var isCenter = y % 2 == 1 && x % 2 == 1;
                        vertexBarycentricData->y = isCenter ? 0 : (x + y) % 2;
                        vertexBarycentricData->z = isCenter ? 1 : 0;
                    }

                    // Second UV
                    if (createUV2)
                    {
                        // uv2 copies uv byte for byte. It sits at descriptor index 3 because it is
                        // declared right after uv.
                        VertexAttributeInfo secondUVData = vertexAttributesData[3];
                        var uv2 = (float2*)(vertexData + secondUVData.offset);
                        *uv2 = *(float2*)(vertexData + uvData.offset);
                    }

                    // v advances row by row, so the vertex at column x of row y has index y *
                    // (resolution + 1) + x, which is the formula the index loop relies on.
                    ++v;
                }
            }


            // Set index buffer params
            data.SetIndexBufferParams(indexCount, IndexFormat.UInt32);
            // 32-bit indices allow grids whose (resolution + 1)² exceeds 65535 vertices.
            var tris = data.GetIndexData<uint>();

            var t = 0;
            for (var y = 0; y < resolution; y++)
            for (var x = 0; x < resolution; x++)
            {
                // Corners of cell (x, y): start and end lie on row y, bottom and bottomEnd on row
                // y + 1.
                var start = y * (resolution + 1) + x;
                var end = y * (resolution + 1) + x + 1;
                var bottom = (y + 1) * (resolution + 1) + x;
                var bottomEnd = (y + 1) * (resolution + 1) + x + 1;

                // In barycentric mode, cells whose x and y have equal parity are split along
                // start–bottomEnd and the others along end–bottom, so every triangle gets one
                // vertex of each barycentric code. For example, cell (0,0) yields vertices (0,0),
                // (1,0), (1,1), coded (1,0,0), (0,1,0), (0,0,1).
                if (barycentric && y % 2 == x % 2)
                {
                    tris[t++] = (uint)start;
                    tris[t++] = (uint)end;
                    tris[t++] = (uint)bottomEnd;
                    tris[t++] = (uint)bottomEnd;
                    tris[t++] = (uint)bottom;
                    tris[t++] = (uint)start;
                }
                else
                {
                    // Without barycentric mode, every cell uses the same end–bottom diagonal.
                    tris[t++] = (uint)start;
                    tris[t++] = (uint)end;
                    tris[t++] = (uint)bottom;
                    tris[t++] = (uint)bottom;
                    tris[t++] = (uint)end;
                    tris[t++] = (uint)bottomEnd;
                }
            }

            data.subMeshCount = subMeshCount;
            // DontValidateIndices skips the range check, so the index arithmetic above must stay
            // below vertexCount.
            data.SetSubMesh(0, new SubMeshDescriptor(0, indexCount, MeshTopology.Triangles), MeshUpdateFlags.DontValidateIndices);

            // Generate mesh
            var mesh = new Mesh();
            // ApplyAndDisposeWritableMeshData consumes meshDataArray; neither data nor
            // verticesData may be used after this call.
            Mesh.ApplyAndDisposeWritableMeshData(meshDataArray, mesh, MeshUpdateFlags.DontValidateIndices);
            // Bounds are recomputed from the positions as written, so they account for the
            // horizontal swizzle and the centering.
            mesh.RecalculateBounds();

            // Clean up
            vertexAttributesData.Dispose();
            vertexAttributes.Dispose();

            return mesh;
        }


        /// <summary>
        /// Build a cube mesh
        /// </summary>
        public static Mesh BuildCubeMesh(Vector3 min, Vector3 max, bool markNoLongerReadable = true, bool computeBounds = false)
        {
            const int subMeshCount = 1;

            const int planeCount = 6;
            const int trianglesPerPlane = 2;
            const int verticesCount = 8;
            // 36 indices: 6 faces × 2 triangles × 3. The eight corners are shared between faces,
            // so the mesh carries positions only, with no per-face normals or uvs.
            var indexCount = 3 * planeCount * trianglesPerPlane;

            // Allocate mesh data
            var meshDataArray = Mesh.AllocateWritableMeshData(1);
            var data = meshDataArray[0];

            // Create vertex attribute descriptors
            var vertexAttributes = new NativeArray<VertexAttributeDescriptor>(subMeshCount, Allocator.Temp, NativeArrayOptions.UninitializedMemory);
            // The descriptor array takes its length from subMeshCount (1), which is enough for
            // this single position descriptor.
            vertexAttributes[0] = new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3);

            // Set vertex params
            data.SetVertexBufferParams(verticesCount, vertexAttributes);

            // Set index buffer params
            data.SetIndexBufferParams(indexCount, IndexFormat.UInt16);

            // With a single Float32×3 attribute, the vertex stream is a tightly packed Vector3
            // array and can be written directly.
            var vertices = data.GetVertexData<Vector3>();

            // Corners 0 to 3 lie on the min.z face and 4 to 7 on the max.z face in the same x/y
            // order, so corner k + 4 sits opposite corner k.
            vertices[0] = new Vector3(max.x, min.y, min.z);
            vertices[1] = new Vector3(min.x, min.y, min.z);
            vertices[2] = new Vector3(min.x, max.y, min.z);
            vertices[3] = new Vector3(max.x, max.y, min.z);

            vertices[4] = new Vector3(max.x, min.y, max.z);
            vertices[5] = new Vector3(min.x, min.y, max.z);
            vertices[6] = new Vector3(min.x, max.y, max.z);
            vertices[7] = max;


            var tris = data.GetIndexData<ushort>();

            // Two triangles per face, in this order: min.z, max.x, min.x, max.z, max.y, min.y.
            tris[0] = 0 /*c0*/; tris[1] = 1 /*c1*/; tris[2] = 2 /*c2*/;
            tris[3] = 2 /*c2*/; tris[4] = 3 /*c3*/; tris[5] = 0 /*c0*/;

            tris[6] = 4 /*c4*/; tris[7] = 0 /*c0*/; tris[8] = 3 /*c3*/;
            tris[9] = 3 /*c3*/; tris[10] = 7 /*c7*/; tris[11] = 4 /*c4*/;

            tris[12] = 1 /*c1*/; tris[13] = 5 /*c5*/; tris[14] = 6 /*c6*/;
            tris[15] = 6 /*c6*/; tris[16] = 2 /*c2*/; tris[17] = 1 /*c1*/;

            tris[18] = 5 /*c5*/; tris[19] = 4 /*c4*/; tris[20] = 7 /*c7*/;
            tris[21] = 7 /*c7*/; tris[22] = 6 /*c6*/; tris[23] = 5 /*c5*/;

            tris[24] = 3 /*c3*/; tris[25] = 2 /*c2*/; tris[26] = 6 /*c6*/;
            tris[27] = 6 /*c6*/; tris[28] = 7 /*c7*/; tris[29] = 3 /*c3*/;

            tris[30] = 4 /*c4*/; tris[31] = 5 /*c5*/; tris[32] = 1 /*c1*/;
            tris[33] = 1 /*c1*/; tris[34] = 0 /*c0*/; tris[35] = 4 /*c4*/;

            data.subMeshCount = subMeshCount;
            data.SetSubMesh(0, new SubMeshDescriptor(0, indexCount, MeshTopology.Triangles), MeshUpdateFlags.DontValidateIndices);

            // Generate mesh
            var mesh = new Mesh();
            Mesh.ApplyAndDisposeWritableMeshData(meshDataArray, mesh, MeshUpdateFlags.DontValidateIndices);
            // False by default; pass true to force RecalculateBounds from the eight corners before
            // the upload.
            if (computeBounds)
                mesh.RecalculateBounds();

            // Mark no longer readable to save memory
            mesh.UploadMeshData(markNoLongerReadable);

            // Clean up
            vertexAttributes.Dispose();

            return mesh;
        }
        #endregion

        #region Cubemap rendering

        public static Mesh BuildCubemapMesh(bool markNoLongerReadable = true)
        {
            // Spans -1 to 1 on every axis, giving a cube of side 2 centred on the origin;
            // computeBounds is left false.
            return BuildCubeMesh(Vector3.one * -1, Vector3.one, markNoLongerReadable);
        }
        #endregion


        #region Dynamic Trails

        /// <summary>
        /// Lays out stepCount + 1 cross-sections along the Bezier, three vertices each, joined by
        /// four triangles per segment. For example, stepCount 4 gives 15 vertices and 48 indices.
        /// </summary>
        public static Mesh GenerateTrailMesh(Bezier bezier, int stepCount)
        {
            const int subMeshCount = 1;

            var vertexSize = 3; // Nb of vertices per cubic curve step
            var triangleSize = 2 * 3; // Nb of vertices per triangle strip of 2 triangles

            var verticesCount = (stepCount + 1) * vertexSize;
            var indexCount = stepCount * 2 * triangleSize;

            // Allocate mesh data
            var meshDataArray = Mesh.AllocateWritableMeshData(1);
            var data = meshDataArray[0];

            // Create vertex attribute descriptors
            var vertexAttributes = new NativeArray<VertexAttributeDescriptor>(subMeshCount * 6, Allocator.Temp, NativeArrayOptions.UninitializedMemory);
            vertexAttributes[0] = new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3);
            vertexAttributes[1] = new VertexAttributeDescriptor(VertexAttribute.Normal, VertexAttributeFormat.Float32, 3, 1);
            vertexAttributes[2] = new VertexAttributeDescriptor(VertexAttribute.Tangent, VertexAttributeFormat.Float32, 4);
            vertexAttributes[3] = new VertexAttributeDescriptor(VertexAttribute.Color, VertexAttributeFormat.Float32, 4);
            vertexAttributes[4] = new VertexAttributeDescriptor(VertexAttribute.TexCoord0, VertexAttributeFormat.Float32, 2);
            vertexAttributes[5] = new VertexAttributeDescriptor(VertexAttribute.TexCoord1, VertexAttributeFormat.Float32, 2);

            // Set vertex params
            data.SetVertexBufferParams(verticesCount, vertexAttributes);

            // Set index buffer params
            data.SetIndexBufferParams(indexCount, IndexFormat.UInt32);


            // Normal is declared as an attribute but the struct has no normal field, so it sits
            // on its own stream and stream 0 matches the struct's layout. RecalculateNormals
            // is run afterwards.
            var vertices = data.GetVertexData<Vertex_PTCUv2>();
            // Index entries are addressed in blocks of 12 per segment, starting at (i - 1) * 12.
            var indices = data.GetIndexData<uint>();

            // With stepCount 0 or 1 the loop is skipped, so the vertex and index buffers are never
            // written. A built trail needs at least 2 steps.
            if (stepCount > 1)
            {
                // Sample spacing along the curve: stepCount 4 samples t = 0, 0.25, 0.5, 0.75 and
                // 1.
                var step = 1f / stepCount;

                for (var i = 0; i < stepCount + 1; i++)
                {
                    var stepRatio = i * step;
                    var vertexIndex = i * vertexSize;

                    // All three vertices of a cross-section share this position and tangent and
                    // differ only in uv (0, 0.5, 1) and uv2 (1, 0, -1), so the mesh as built has
                    // no width across the trail.
                    var position = bezier.GetPosition(stepRatio);
                    var tangent = (Vector4)bezier.GetTangent(stepRatio);


                    // Create vertices
                    var vertex0 = new Vertex_PTCUv2
                    {
                        position = position,
                        tangent = tangent,
                    };

                    var vertex1 = new Vertex_PTCUv2
                    {
                        position = position,
                        tangent = tangent,
                    };

                    var vertex2 = new Vertex_PTCUv2
                    {
                        position =  position,
                        tangent = tangent
                    };

                    // Assign uvs
                    vertex0.uv = new Vector2(0, 0);
                    vertex1.uv = new Vector2(0.5f, 0);
                    vertex2.uv = new Vector2(1, 0);

                    // uv2.x runs opposite to uv.x and is zero at the middle vertex: 1, 0 and -1.
                    vertex0.uv2 = new Vector2(1, 0);
                    vertex1.uv2 = new Vector2(0, 0);
                    vertex2.uv2 = new Vector2(-1, 0);

                    // The grey level equals the curve parameter, so vertex colour runs from black
                    // at t = 0 to white at t = 1.
                    var color = new Color(stepRatio, stepRatio, stepRatio);

                    vertex0.color = color;
                    vertex1.color = color;
                    vertex2.color = color;
                    // Add created vertices
                    vertices[vertexIndex] = vertex0;
                    vertices[vertexIndex + 1] = vertex1;
                    vertices[vertexIndex + 2] = vertex2;

                    // The first cross-section has no predecessor; each later one closes a segment
                    // back to the previous three vertices.
                    if (i != 0)
                    {
                        // Create triangles
                        var indexStart = (i - 1) * triangleSize * 2;

                        // Cache as uints
                        uint vertexStart = (uint)vertexIndex - 3;
                        // The previous cross-section occupies vertexIndex - 3 to - 1 and the
                        // current one vertexIndex to + 2. For i = 1 the four triangles are 0,3,4 /
                        // 0,4,1 / 1,4,5 / 1,5,2, covering the quad between slots 0–1 and then the
                        // quad between slots 1–2.
                        uint vertex01Index = (uint)vertexIndex - 2;
                        uint vertex02Index = (uint)vertexIndex - 1;
                        uint vertex1Index = (uint)vertexIndex;
                        uint vertex11Index = (uint)vertexIndex + 1;
                        uint vertex12Index = (uint)vertexIndex + 2;

                        // Declare triangles of the strip
                        indices[indexStart] = vertexStart;
                        indices[indexStart + 1] = vertex1Index;
                        indices[indexStart + 2] = vertex11Index;

                        indices[indexStart + 3] = vertexStart;
                        indices[indexStart + 4] = vertex11Index;
                        indices[indexStart + 5] = vertex01Index;

                        indices[indexStart + 6] = vertex01Index;
                        indices[indexStart + 7] = vertex11Index;
                        indices[indexStart + 8] = vertex12Index;

                        indices[indexStart + 9] = vertex01Index;
                        indices[indexStart + 10] = vertex12Index;
                        indices[indexStart + 11] = vertex02Index;
                    }
                }
            }

            data.subMeshCount = subMeshCount;
            data.SetSubMesh(0, new SubMeshDescriptor(0, indexCount, MeshTopology.Triangles), MeshUpdateFlags.DontValidateIndices);

            // Generate mesh
            var mesh = new Mesh();
            Mesh.ApplyAndDisposeWritableMeshData(meshDataArray, mesh, MeshUpdateFlags.DontValidateIndices);

            // Normals are computed from the triangles and written into the separate stream-1
            // buffer.
            mesh.RecalculateNormals();

            // Clean previous data
            vertexAttributes.Dispose();

            return mesh;
        }
        #endregion


        #region Utilities
        /// <summary>
        /// Builds one oversized triangle on the first call and returns the same instance
        /// afterwards, so markNoLongerReadable only matters on the call that builds it.
        /// </summary>
        public static Mesh GetBlitMesh(bool markNoLongerReadable = true)
        {
            if (_blitMesh == null)
            {
                const int attributeCount = 2;
                const int verticesCount = 3;
                // This is an index count: three indices for the single triangle.
                const int trianglesCount = 3;
                const int subMeshCount = 1;

                // Allocate mesh data
                Mesh.MeshDataArray meshDataArray = Mesh.AllocateWritableMeshData(1);
                Mesh.MeshData data = meshDataArray[0];

                // Create vertex attribute descriptors
                var vertexAttributes = new NativeArray<VertexAttributeDescriptor>(attributeCount, Allocator.Temp, NativeArrayOptions.UninitializedMemory);
                vertexAttributes[0] = new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3);
                vertexAttributes[1] = new VertexAttributeDescriptor(VertexAttribute.TexCoord0, VertexAttributeFormat.Float32, 2);

                // Set vertex params
                data.SetVertexBufferParams(verticesCount, vertexAttributes);

                // Set index buffer params
                data.SetIndexBufferParams(trianglesCount, IndexFormat.UInt16);

                // Vertices (-1,-1), (3,-1) and (-1,3) cover the whole [-1, 1] square. uv doubles
                // along with position, so it runs from 0 to 1 across that square; for example, x =
                // 1 is halfway from -1 to 3 and gets u = 1.
                var vertices = data.GetVertexData<Vertex_PUv1>();

                // p0
                vertices[0] = new Vertex_PUv1(
                    new Vector3(-1, -1, 0),
                    new Vector2(0, 0)
                );

                // p1
                vertices[1] = new Vertex_PUv1(
                    new Vector3(3, -1, 0),
                    new Vector2(2, 0)
                );

                // p2
                vertices[2] = new Vertex_PUv1(
                    new Vector3(-1, 3, 0),
                    new Vector2(0, 2)
                );

                var tris = data.GetIndexData<ushort>();
                tris[0] = 0;
                tris[1] = 1;
                tris[2] = 2;

                data.subMeshCount = subMeshCount;
                data.SetSubMesh(0, new SubMeshDescriptor(0, trianglesCount, MeshTopology.Triangles), MeshUpdateFlags.DontValidateIndices);

                // Generate mesh
                _blitMesh = new Mesh();
                Mesh.ApplyAndDisposeWritableMeshData(meshDataArray, _blitMesh, MeshUpdateFlags.DontValidateIndices);

                // Mark no longer readable to save memory
                _blitMesh.UploadMeshData(markNoLongerReadable);

                // Clean up
                vertexAttributes.Dispose();
            }

            return _blitMesh;
        }

        /// <summary>
        /// Unit square from (0,0) to (1,1) with two-component positions, built on the first call
        /// and cached.
        /// </summary>
        public static Mesh GetTileMesh(bool markNoLongerReadable = true)
        {
            if (_tileMesh == null)
            {
                const int subMeshCount = 1;
                const int verticesCount = 4;
                const int indicesCount = 6;

                // Allocate mesh data
                Mesh.MeshDataArray meshDataArray = Mesh.AllocateWritableMeshData(1);
                Mesh.MeshData data = meshDataArray[0];

                NativeArray<VertexAttributeDescriptor> vertexAttribute = new NativeArray<VertexAttributeDescriptor>(1, Allocator.Temp, NativeArrayOptions.UninitializedMemory);
                vertexAttribute[0] = new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 2);


                // Set vertex params
                data.SetVertexBufferParams(verticesCount, vertexAttribute);

                // Set index buffer params
                data.SetIndexBufferParams(indicesCount, IndexFormat.UInt32);

                // Vertices go counter-clockwise from the origin; triangles 0-1-2 and 0-2-3 share
                // the diagonal from (0,0) to (1,1).
                var vertices = data.GetVertexData<Vector2>();
                vertices[0] = new Vector2(0, 0);
                vertices[1] = new Vector2(1, 0);
                vertices[2] = new Vector2(1, 1);
                vertices[3] = new Vector2(0, 1);

                var indices = data.GetIndexData<uint>();
                indices[0] = 0;
                indices[1] = 1;
                indices[2] = 2;

                indices[3] = 0;
                indices[4] = 2;
                indices[5] = 3;

                // These flags skip index validation, bone-bounds reset, mesh-user notification and
                // bounds recalculation, both when setting the submesh and when applying the data.
                var flags = MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontResetBoneBounds | MeshUpdateFlags.DontNotifyMeshUsers | MeshUpdateFlags.DontRecalculateBounds;

                data.subMeshCount = subMeshCount;
                data.SetSubMesh(0, new SubMeshDescriptor(0, indicesCount, MeshTopology.Triangles), flags);

                _tileMesh = new Mesh();
                Mesh.ApplyAndDisposeWritableMeshData(meshDataArray, _tileMesh, flags);

                vertexAttribute.Dispose();
            }

            return _tileMesh;
        }
        #endregion

        #region Mesh Helpers

        // Build geosphere: https://catlikecoding.com/unity/tutorials/procedural-meshes/geosphere/
        public static Mesh BuildGeoSphere(int subdivisions)
        {
            const int subMeshCount = 1;

            // Segments along each octahedron edge: 1, 2, 4 and so on for subdivisions 0, 1, 2.
            var edgeLength = 1 << subdivisions;
            // Counts four copies of each pole plus rows whose first and last vertices coincide.
            // For example, subdivisions 1 gives 3² × 4 − 3 × 3 = 27 vertices.
            var verticesCount = (edgeLength + 1) * (edgeLength + 1) * 4 - (edgeLength * 2 - 1) * 3;
            // There are 8 × 4^subdivisions triangles, each half contributing 4 × edgeLength²;
            // subdivisions 1 gives 32 triangles and 96 indices.
            var indicesCount = (1 << (subdivisions * 2 + 3)) * 3;

            // Allocate mesh data
            Mesh.MeshDataArray meshDataArray = Mesh.AllocateWritableMeshData(1);
            Mesh.MeshData data = meshDataArray[0];

            NativeArray<VertexAttributeDescriptor> vertexAttribute = new NativeArray<VertexAttributeDescriptor>(1, Allocator.Temp, NativeArrayOptions.UninitializedMemory);
            vertexAttribute[0] = new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3);


            // Set vertex params
            data.SetVertexBufferParams(verticesCount, vertexAttribute);

            // Set index buffer params
            data.SetIndexBufferParams(indicesCount, IndexFormat.UInt32);


            // Each row walks from the forward side to left, back, right and forward again, one
            // line per octant. It starts with its own forward-side vertex, so the row's first and
            // last vertices share a position but not an index.
            Vector3[] corners = {Vector3.left, Vector3.back, Vector3.right, Vector3.forward};
            
            var vertices = data.GetVertexData<Vector3>();
            var triangles = data.GetIndexData<uint>();

            int v = 0, t = 0, ring = 0;

            // Four separate copies of the bottom pole, each used by the bottom triangle of one
            // octant.
            for (var topIndex = 0; topIndex < 4; topIndex++)
                vertices[v++] = Vector3.down;
            
            // Lower half start
            for (var i = 1; i <= edgeLength; i++)
            {
                // How far this row sits from the pole toward the equator; for example, 0.5 for i =
                // 1 when edgeLength is 2.
                float amount = (float)i / edgeLength;
                Vector3 lineEnd;
                vertices[v++] = lineEnd = Vector3.Lerp(Vector3.down, Vector3.forward, amount);

                for (var j = 0; j < 4; j++)
                {
                    // Capture line end as the basis of the next strip
                    Vector3 nextLineStart = lineEnd;
                    // lineEnd moves to the next corner while nextLineStart keeps the previous one,
                    // so each octant line runs between consecutive corners at this height.
                    lineEnd = Vector3.Lerp(Vector3.down, corners[j], amount);

                    // Triangle strip creation
                    t = CreateLowerStrip(i, v, ring, t, ref triangles);
                    
                    // Vertex line creation
                    v = CreateVertexLine(nextLineStart, lineEnd, i, v, ref vertices);   

                    // Advances ring along the previous row, which has i − 1 vertices per octant.
                    // On the first row the previous row is the pole copies, one per octant.
                    ring += i > 1 ? (i - 1) : 1;
                }

                // Points ring back at the first vertex of the row just written, which has 4i + 1
                // vertices, so the next row's strips attach to it.
                ring = v - 1 - i * 4;
            }

            // Upper half
            for (var i = edgeLength - 1; i >= 1; i--)
            {
                float amount = (float)i / edgeLength;
                Vector3 lineEnd;
                // Rows above the equator shrink toward the top pole, mirroring the lower half with
                // Vector3.up.
                vertices[v++] = lineEnd = Vector3.Lerp(Vector3.up, Vector3.forward, amount);

                for (var j = 0; j < 4; j++)
                {
                    // Capture line end as the basis of the next strip
                    Vector3 nextLineStart = lineEnd;
                    lineEnd = Vector3.Lerp(Vector3.up, corners[j], amount);

                    // Triangle strip creation
                    t = CreateUpperStrip(i, v, ring, t, ref triangles);

                    // Vertex line creation
                    v = CreateVertexLine(nextLineStart, lineEnd, i, v, ref vertices);

                    // In the upper half the previous row is longer, with i + 1 vertices per
                    // octant.
                    ring += i + 1;
                }

                ring = v - 1 - i * 4;
            }

            // Top triangles
            for (var topIndex = 0; topIndex < 4; topIndex++)
            {
                // Each top triangle joins two consecutive vertices of the last row with its own
                // copy of the top pole, which is written to vertices[v] in the same step.
                triangles[t++] = (uint)ring;
                triangles[t++] = (uint)v;
                triangles[t++] = (uint)++ring;
                vertices[v++] = Vector3.up;
            }

            data.subMeshCount = subMeshCount;
            data.SetSubMesh(0, new SubMeshDescriptor(0, indicesCount, MeshTopology.Triangles), MeshUpdateFlags.DontValidateIndices);

            // Generate mesh
            var mesh = new Mesh();
            Mesh.ApplyAndDisposeWritableMeshData(meshDataArray, mesh, MeshUpdateFlags.DontValidateIndices);

            return mesh;
        }

        /// <summary>
        /// Duplicate an existing mesh.
        /// </summary>
        /// <param name="mesh">Original mesh.</param>
        /// <param name="fieldsData">Flags indicating attributes to duplicate.</param>
        /// <returns>The duplication of original mesh.</returns>
        public static unsafe Mesh CreateLightMesh(Mesh mesh, MeshFieldsData fieldsData = MeshFieldsData.All)
        {
            // Starts at 1 for the position attribute, which is always copied.
            var totalAttributeCount = 1;

            // Create mesh data array
            Mesh.MeshDataArray meshDataArray = Mesh.AcquireReadOnlyMeshData(mesh);
            // Read-only view of the source mesh; it is disposed after the copy at the end of the
            // method.
            Mesh.MeshData original = meshDataArray[0];

            // Aquire new mesh data
            Mesh.MeshDataArray writableMeshDataArray = Mesh.AllocateWritableMeshData(1);
            Mesh.MeshData data = writableMeshDataArray[0];

            // Iterate on the maximum number of attribute plausible
            var meshVertexAttributes = new NativeArray<VertexAttributeDescriptor>(MaxVertexAttributeCount, Allocator.Temp, NativeArrayOptions.UninitializedMemory);

            // Always add the position data
            meshVertexAttributes[0] = new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3);

            // Copy other attributes with the flags values
            if ((fieldsData & MeshFieldsData.Normals) > 0 && original.HasVertexAttribute(VertexAttribute.Normal))
                meshVertexAttributes[totalAttributeCount++] = new VertexAttributeDescriptor(VertexAttribute.Normal, VertexAttributeFormat.Float32, 3);
            // Every attribute is re-declared as Float32 whatever its source format, because the
            // getters used below return float vectors. The same flag-and-presence tests are
            // repeated at the copy step and must stay consistent with these.
            if ((fieldsData & MeshFieldsData.Tangents) > 0 && original.HasVertexAttribute(VertexAttribute.Tangent))
                meshVertexAttributes[totalAttributeCount++] = new VertexAttributeDescriptor(VertexAttribute.Tangent, VertexAttributeFormat.Float32, 4);
            if ((fieldsData & MeshFieldsData.Colors) > 0 && original.HasVertexAttribute(VertexAttribute.Color))
                meshVertexAttributes[totalAttributeCount++] = new VertexAttributeDescriptor(VertexAttribute.Color, VertexAttributeFormat.Float32, 4);
            if ((fieldsData & MeshFieldsData.UV0) > 0 && original.HasVertexAttribute(VertexAttribute.TexCoord0))
                meshVertexAttributes[totalAttributeCount++] = new VertexAttributeDescriptor(VertexAttribute.TexCoord0, VertexAttributeFormat.Float32, 2);
            if ((fieldsData & MeshFieldsData.UV1) > 0 && original.HasVertexAttribute(VertexAttribute.TexCoord1))
                meshVertexAttributes[totalAttributeCount++] = new VertexAttributeDescriptor(VertexAttribute.TexCoord1, VertexAttributeFormat.Float32, 2);
            if ((fieldsData & MeshFieldsData.UV2) > 0 && original.HasVertexAttribute(VertexAttribute.TexCoord2))
                meshVertexAttributes[totalAttributeCount++] = new VertexAttributeDescriptor(VertexAttribute.TexCoord2, VertexAttributeFormat.Float32, 2);
            if ((fieldsData & MeshFieldsData.UV3) > 0 && original.HasVertexAttribute(VertexAttribute.TexCoord3))
                meshVertexAttributes[totalAttributeCount++] = new VertexAttributeDescriptor(VertexAttribute.TexCoord3, VertexAttributeFormat.Float32, 2);

            // Create the new vertexAttribute array for the new mesh
            var vertexAttributes = new NativeArray<VertexAttributeDescriptor>(totalAttributeCount, Allocator.Temp, NativeArrayOptions.UninitializedMemory);
            // Trims the scratch array down to the attributes actually declared.
            NativeArray<VertexAttributeDescriptor>.Copy(meshVertexAttributes, vertexAttributes, totalAttributeCount);
            meshVertexAttributes.Dispose();

            // Vertex count and submesh layout come straight from the source mesh.
            var subMeshCount = original.subMeshCount;
            var verticesCount = original.vertexCount;

            var vertexAttributesData = new NativeArray<VertexAttributeInfo>(totalAttributeCount, Allocator.Temp, NativeArrayOptions.ClearMemory);
            var vertexSize = 0;

            // Everything is on stream 0, so offsets are packed. For example, with normals and uv0
            // only: position at 0, normal at 12, uv0 at 24, and 32 bytes per vertex.
            RetrieveVertexAttributeInfo(vertexAttributes, ref vertexAttributesData, ref vertexSize, 0);

            // Get total of indices
            var indicesCount = 0;
            // The largest submesh sets the size of the scratch buffer that each submesh's indices
            // pass through.
            var maxIndexCountPerMesh = 0;
            for (var i = 0; i < subMeshCount; ++i)
            {
                var subMeshDescriptor = original.GetSubMesh(i);
                indicesCount += subMeshDescriptor.indexCount;
                maxIndexCountPerMesh = Mathf.Max(maxIndexCountPerMesh, subMeshDescriptor.indexCount);
            }

            // Set mesh buffer params
            data.SetVertexBufferParams(verticesCount, vertexAttributes);
            // The index format is always UInt32 here, whatever format the source used.
            data.SetIndexBufferParams(indicesCount, IndexFormat.UInt32);

            var verticesData = (byte*)data.GetVertexData<byte>().GetUnsafePtr();

            // Always copy the position attribute
            var vertices = new NativeArray<Vector3>(verticesCount, Allocator.Temp, NativeArrayOptions.UninitializedMemory);
            original.GetVertices(vertices);

            // Position is descriptor 0, so its info is read by index; the other attributes are
            // looked up by attribute.
            var positionInfos = vertexAttributesData[0];
            CopyVertexAttribute(vertices, verticesData, positionInfos, verticesCount, vertexSize);

            // Copy following attributes
            if ((fieldsData & MeshFieldsData.Normals) > 0 && original.HasVertexAttribute(VertexAttribute.Normal))
            {
                // Method-group getters on the read-only mesh data fill a temporary array, which is
                // then interleaved into the destination.
                CopyVertexAttribute<Vector3>(vertexAttributesData, VertexAttribute.Normal, original.GetNormals, verticesData, verticesCount, vertexSize);
            }
            if ((fieldsData & MeshFieldsData.Tangents) > 0 && original.HasVertexAttribute(VertexAttribute.Tangent))
            {
                CopyVertexAttribute<Vector4>(vertexAttributesData, VertexAttribute.Tangent, original.GetTangents, verticesData, verticesCount, vertexSize);
            }
            if ((fieldsData & MeshFieldsData.Colors) > 0 && original.HasVertexAttribute(VertexAttribute.Color))
            {
                CopyVertexAttribute<Color>(vertexAttributesData, VertexAttribute.Color, original.GetColors, verticesData, verticesCount, vertexSize);
            }
            if ((fieldsData & MeshFieldsData.UV0) > 0 && original.HasVertexAttribute(VertexAttribute.TexCoord0))
            {
                // The channel argument selects the uv set: 0 to 3 for TexCoord0 to TexCoord3.
                CopyVertexAttribute<Vector2>(vertexAttributesData, VertexAttribute.TexCoord0, original.GetUVs, 0, verticesData, verticesCount, vertexSize);
            }
            if ((fieldsData & MeshFieldsData.UV1) > 0 && original.HasVertexAttribute(VertexAttribute.TexCoord1))
            {
                CopyVertexAttribute<Vector2>(vertexAttributesData, VertexAttribute.TexCoord1, original.GetUVs, 1, verticesData, verticesCount, vertexSize);
            }
            if ((fieldsData & MeshFieldsData.UV2) > 0 && original.HasVertexAttribute(VertexAttribute.TexCoord2))
            {
                CopyVertexAttribute<Vector2>(vertexAttributesData, VertexAttribute.TexCoord2, original.GetUVs, 2, verticesData, verticesCount, vertexSize);
            }
            if ((fieldsData & MeshFieldsData.UV3) > 0 && original.HasVertexAttribute(VertexAttribute.TexCoord3))
            {
                CopyVertexAttribute<Vector2>(vertexAttributesData, VertexAttribute.TexCoord3, original.GetUVs, 3, verticesData, verticesCount, vertexSize);
            }

            // Indices are copied as int, matching the 4-byte UInt32 format.
            var destIndices = data.GetIndexData<int>();
            var tmpIndices = new NativeArray<int>(maxIndexCountPerMesh, Allocator.Temp, NativeArrayOptions.UninitializedMemory);

            data.subMeshCount = subMeshCount;
            for (var i = 0; i < subMeshCount; ++i)
            {
                var subMeshDescriptor = original.GetSubMesh(i);

                // With applyBaseVertex set to true, each submesh's base vertex is added to its
                // indices.
                original.GetIndices(tmpIndices, i, true);

                // Only indexCount entries are copied, placed at the submesh's original indexStart
                // so the copied descriptors still point at the right range.
                NativeArray<int>.Copy(tmpIndices, 0, destIndices, subMeshDescriptor.indexStart, subMeshDescriptor.indexCount);

                // Uses the Default update flags, unlike the generated meshes above, which pass
                // DontValidateIndices.
                data.SetSubMesh(i, subMeshDescriptor, MeshUpdateFlags.Default);
            }

            // Generate mesh
            var lightMesh = new Mesh();
            Mesh.ApplyAndDisposeWritableMeshData(writableMeshDataArray, lightMesh, MeshUpdateFlags.Default);

            // Clean everything
            meshDataArray.Dispose();
            vertexAttributes.Dispose();
            vertexAttributesData.Dispose();

            return lightMesh;
        }

        /// <summary>
        /// Maps a (gridSize + 1)² lattice of uv points through ImpostorHelper onto a mesh; the
        /// default gridSize 3 gives 16 vertices and 54 indices. It uses the managed Mesh API, whose
        /// default 16-bit index format keeps gridSize at 254 or below (255² = 65025 vertices).
        /// </summary>
        public static Mesh CreateOctahedronMesh(int gridSize = 3, bool hemi = false)
        {
            Mesh mesh = new Mesh();

            int vertexCount = (gridSize + 1) * (gridSize + 1);
            int indexCount = gridSize * gridSize * 6;
            var vertices = new NativeArray<Vector3>(vertexCount, Allocator.Temp, NativeArrayOptions.ClearMemory);
            var indices = new NativeArray<int>(indexCount, Allocator.Temp, NativeArrayOptions.ClearMemory);

            // Vertices
            int v = 0;
            for (int y = 0; y <= gridSize; y++)
            {
                for (int x = 0; x <= gridSize; x++)
                {
                    // uv runs from (0,0) to (1,1) in steps of 1/gridSize; with gridSize 3, x = 1,
                    // y = 2 gives (0.333, 0.667).
                    Vector2 uv = new Vector2(x, y) / gridSize;
                    if (hemi)
                        vertices[v++] = ImpostorHelper.UVToHemiOctahedron(uv);
                    else
                        vertices[v++] = ImpostorHelper.UVToOctahedron(uv);
                }
            }

            // Indices
            for (int y = 0; y < gridSize; y++)
            {
                for (int x = 0; x < gridSize; x++)
                {
                    // Each cell owns six consecutive indices and is split along the v_00 to v_11
                    // diagonal.
                    int index = 6 * (y * gridSize + x);
                    int v_00 = y * (gridSize + 1) + x;
                    int v_10 = y * (gridSize + 1) + (x + 1);
                    int v_11 = (y + 1) * (gridSize + 1) + (x + 1);
                    int v_01 = (y + 1) * (gridSize + 1) + x;
                    indices[index + 0] = v_00;
                    indices[index + 1] = v_10;
                    indices[index + 2] = v_11;
                    indices[index + 3] = v_00;
                    indices[index + 4] = v_11;
                    indices[index + 5] = v_01;
                }
            }

            mesh.vertices = vertices.ToArray();
            mesh.triangles = indices.ToArray();
            mesh.RecalculateBounds();

            vertices.Dispose();
            indices.Dispose();
            return mesh;
        }


        /// <summary>
        /// Overload for getters that take a channel, as uv sets do. A zero size from the lookup
        /// means the attribute was not declared, and the copy is skipped.
        /// </summary>
        private static unsafe void CopyVertexAttribute<T>(NativeArray<VertexAttributeInfo> infos, VertexAttribute attribute, Action<int, NativeArray<T>> getAttribute, int channel, byte* destVerticesData, int vertexCount, int vertexSize) where T : struct
        {
            VertexAttributeInfo attributeInfos = GetVertexAttributeInfo(infos, attribute);
            if (attributeInfos.size > 0)
            {
                var data = new NativeArray<T>(vertexCount, Allocator.Temp, NativeArrayOptions.UninitializedMemory);
                getAttribute(channel, data);
                CopyVertexAttribute(data, destVerticesData, attributeInfos, vertexCount, vertexSize);
                data.Dispose();
            }
        }

        /// <summary>
        /// Same as above, for single-channel getters such as normals, tangents and colours.
        /// </summary>
        private static unsafe void CopyVertexAttribute<T>(NativeArray<VertexAttributeInfo> infos, VertexAttribute attribute, Action<NativeArray<T>> getAttribute, byte* destVerticesData, int vertexCount, int vertexSize) where T : struct
        {
            VertexAttributeInfo attributeInfos = GetVertexAttributeInfo(infos, attribute);
            if (attributeInfos.size > 0)
            {
                var data = new NativeArray<T>(vertexCount, Allocator.Temp, NativeArrayOptions.UninitializedMemory);
                getAttribute(data);
                CopyVertexAttribute(data, destVerticesData, attributeInfos, vertexCount, vertexSize);
                data.Dispose();
            }
        }

        /// <summary>
        /// Writes element i at byte i * vertexSize + info.offset. sizeof(T) is expected to equal
        /// info.size; for example, Vector3 for a 12-byte Float32×3 normal.
        /// </summary>
        private static unsafe void CopyVertexAttribute<T>(NativeArray<T> source, byte* verticesData, VertexAttributeInfo info, int vertexCount, int vertexSize) where T : struct
        {
            for (var i = 0; i < vertexCount; i++)
            {
                var vertexData = verticesData + i * vertexSize + info.offset;
                T sourceVertex = source[i];
                UnsafeUtility.CopyStructureToPtr(ref sourceVertex, vertexData);
            }
        }

        /// <summary>
        /// Assigns offsets in descriptor order for the requested stream only, summing sizes with no
        /// alignment padding. infos[i] stays index-aligned with descriptors[i], and entries for
        /// other streams are left untouched.
        /// </summary>
        private static void RetrieveVertexAttributeInfo(NativeArray<VertexAttributeDescriptor> descriptors, ref NativeArray<VertexAttributeInfo> infos, ref int vertexSize, int stream = 0)
        {
            // vertexSize is reset here, so whatever value the caller passes in is ignored.
            vertexSize = 0;
            for (var i = 0; i < descriptors.Length; ++i)
            {
                VertexAttributeDescriptor desc = descriptors[i];
                if (desc.stream == stream)
                {
                    var attributes = new VertexAttributeInfo
                    {
                        attribute = desc.attribute,
                        size = GetVertexAttributeFormatSize(desc.format) * desc.dimension,
                        offset = vertexSize,
                    };

                    infos[i] = attributes;
                    vertexSize += attributes.size;
                }
            }
        }

        /// <summary>
        /// Linear search by attribute. When nothing matches, it returns a zeroed info with size 0,
        /// which the copy helpers treat as absent.
        /// </summary>
        private static VertexAttributeInfo GetVertexAttributeInfo(NativeArray<VertexAttributeInfo> infos, VertexAttribute attribute)
        {
            VertexAttributeInfo info = new VertexAttributeInfo();
            for (var i = 0; i < infos.Length; ++i)
            {
                if (infos[i].attribute == attribute)
                {
                    info = infos[i];
                    break;
                }
            }
            return info;
        }

        /// <summary>
        /// Byte size of one component, which RetrieveVertexAttributeInfo multiplies by the
        /// dimension; any format not listed yields 0.
        /// </summary>
        public static int GetVertexAttributeFormatSize(VertexAttributeFormat format)
        {
            var size = 0;
            switch (format)
            {
                case VertexAttributeFormat.Float16:
                    size = 2;
                    break;
                case VertexAttributeFormat.Float32:
                    size = 4;
                    break;
                case VertexAttributeFormat.SInt16:
                    size = 2;
                    break;
                case VertexAttributeFormat.SInt32:
                    size = 4;
                    break;
                case VertexAttributeFormat.SInt8:
                    size = 1;
                    break;
                case VertexAttributeFormat.SNorm16:
                    size = 2;
                    break;
                case VertexAttributeFormat.SNorm8:
                    size = 1;
                    break;
                case VertexAttributeFormat.UInt16:
                    size = 2;
                    break;
                case VertexAttributeFormat.UInt32:
                    size = 4;
                    break;
                case VertexAttributeFormat.UInt8:
                    size = 1;
                    break;
                case VertexAttributeFormat.UNorm16:
                    size = 2;
                    break;
                case VertexAttributeFormat.UNorm8:
                    size = 1;
                    break;
            }
            return size;
        }

        /// <summary>
        /// Indices per primitive. LineStrip reports 2, like Lines, and any other topology reports
        /// 0.
        /// </summary>
        public static int IndexCountFromTopology(MeshTopology topology)
        {
            if (topology == MeshTopology.Points)
                return 1;
            if (topology == MeshTopology.Lines || topology == MeshTopology.LineStrip)
                return 2;
            if (topology == MeshTopology.Triangles)
                return 3;
            if (topology == MeshTopology.Quads)
                return 4;
            return 0;
        }

        #region Mesh Baking

        /// <summary>
        /// Bake transform matrix into vertices.
        ///
        /// This method will modify the internal [mesh] vertices following [matrix] transformation.
        ///
        /// Note that this method is particularly taxing to performances when used on big meshes.
        /// </summary>
        /// <param name="transform">Transform's transformation matrix to use.</param>
        /// <param name="mesh">The mesh to alter.</param>
        public static void FreezeTransform(UnityEngine.Transform transform, UnityEngine.Mesh mesh)
        {
            // Uses localToWorldMatrix, so the positions end up in world space.
            FreezeTransform(transform.localToWorldMatrix, mesh);
        }

        /// <summary>
        /// Bake transform matrix into vertices.
        ///
        /// This method will modify the internal [mesh] vertices following [matrix] transformation.
        ///
        /// Note that this method is particularly taxing to performances when used on big meshes.
        /// </summary>
        /// <param name="matrix">Transformation matrix to use.</param>
        /// <param name="mesh">The mesh to alter.</param>
        public static void FreezeTransform(Matrix4x4 matrix, UnityEngine.Mesh mesh)
        {
            FreezeTransform(matrix, mesh, 0, mesh.vertexCount);
        }

        /// <summary>
        /// Bake transform matrix into vertices.
        /// This method will modify the internal [mesh] vertices following [matrix] transformation
        /// between provided [start] and [end] vertices.
        ///
        /// Note that this method is particularly taxing to performances when used on big meshes.
        /// </summary>
        /// <param name="matrix">Transformation matrix to use.></param>
        /// <param name="mesh">The mesh to alter.</param>
        /// <param name="start">The start of the baking.</param>
        /// <param name="end">The end of the baking.</param>
        public static void FreezeTransform(Matrix4x4 matrix, UnityEngine.Mesh mesh, int start, int end)
        {
            // Builds a new array and assigns it back: vertices before start and from end onward
            // are kept, and those in [start, end) go through MultiplyPoint. Requires 0 ≤ start ≤
            // end ≤ vertexCount.
            var vertices = new Vector3[mesh.vertices.Length];
            for (var i = 0; i < start; ++i)
            {
                vertices[i] = mesh.vertices[i];
            }

            for (var i = start; i < end; ++i)
            {
                // MultiplyPoint applies translation and the projective divide, unlike
                // MultiplyVector.
                vertices[i] = matrix.MultiplyPoint(mesh.vertices[i]);
            }

            for (var i = end; i < mesh.vertexCount; ++i)
            {
                vertices[i] = mesh.vertices[i];
            }
            mesh.vertices = vertices;

            // Normals are rebuilt from the triangles rather than transformed, which replaces any
            // authored normals; bounds follow the new positions.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
        }
        #endregion



        /// <summary>
        /// Writes steps vertices, from just past from up to to, and returns the next free index.
        /// from itself is not written because the previous line already ends there.
        /// </summary>
        static int CreateVertexLine (Vector3 from, Vector3 to, int steps, int v, ref NativeArray<Vector3> vertices) {
            for (var i = 1; i <= steps; i++, v++) {
                vertices[v] = Vector3.Lerp(from, to, i / (float)steps);
            }
            return v;
        }

        /// <summary>
        /// Joins the shorter previous row, starting at vBottom, to the current row, whose next
        /// vertex is vTop, emitting 2 × steps − 1 triangles. For steps 1 it emits only the closing
        /// triangle (vBottom, vTop − 1, vTop).
        /// </summary>
        static int CreateLowerStrip (int steps, int vTop, int vBottom, int t, ref NativeArray<uint> triangles) {
            for (var i = 1; i < steps; i++) {
                triangles[t++] = (uint)vBottom;
                triangles[t++] = (uint)vTop - 1;
                triangles[t++] = (uint)vTop;
                triangles[t++] = (uint)vBottom++;
                triangles[t++] = (uint)vTop++;
                triangles[t++] = (uint)vBottom;
            }
            triangles[t++] = (uint)vBottom;
            triangles[t++] = (uint)vTop - 1;
            triangles[t++] = (uint)vTop;
            return t;
        }

        /// <summary>
        /// Mirror of CreateLowerStrip for the upper half, where the previous row is longer: one
        /// leading triangle plus two per step, so 2 × steps + 1 triangles.
        /// </summary>
        static int CreateUpperStrip (int steps, int vTop, int vBottom, int t, ref NativeArray<uint> triangles) {
            triangles[t++] = (uint)vBottom;
            triangles[t++] = (uint)vTop - 1;
            triangles[t++] = (uint)(vBottom += 1);
            for (var i = 1; i <= steps; i++) {
                triangles[t++] = (uint)vTop - 1;
                triangles[t++] = (uint)vTop;
                triangles[t++] = (uint)vBottom;
                triangles[t++] = (uint)vBottom;
                triangles[t++] = (uint)vTop++;
                triangles[t++] = (uint)(vBottom += 1);
            }
            return t;
        }
        #endregion



        #region Grab Edition
        public static Mesh GetInstantiatedMesh(MeshFilter filter)
        {
            // A null filter returns null.
            if (filter != null)
            {
                var originalMesh = filter.sharedMesh;

                // With a non-negative instance ID, filter.mesh is returned, which Unity duplicates
                // and assigns to the filter on first access; otherwise the shared mesh is returned
                // unchanged.
                if (originalMesh != null && originalMesh.GetInstanceID() >= 0)
                {
                    return filter.mesh;
                }

                return originalMesh;
            }

            return null;
        }

        /// <summary>
        /// forceRenderingOff is set to the negation of enabled; null entries are skipped.
        /// </summary>
        public static void ToggleRenderers(Renderer[] renderers, bool enabled)
        {
            var size = renderers.Length;
            for (var i = 0; i < size; i++)
                if (renderers[i] != null)
                    renderers[i].forceRenderingOff = !enabled;
        }

        /// <summary>
        /// Layer numbers are 1-based: layer 1 sets bit 0 and layer 3 sets bit 2 (mask 4). The whole
        /// renderingLayerMask is replaced by that single bit.
        /// </summary>
        public static void ApplyUniqueLayerToRenderers(Renderer[] renderers, uint layer)
        {
            var layerMask = 1u << ((int)layer - 1);
            var size = renderers.Length;
            for (var i = 0; i < size; i++)
                if (renderers[i] != null)
                    renderers[i].renderingLayerMask = layerMask;
        }

        /// <summary>
        /// Replaces each renderer's mask with the given bits.
        /// </summary>
        public static void ApplyLayerMaskToRenderers(Renderer[] renderers, uint layerMask)
        {
            var size = renderers.Length;
            for (var i = 0; i < size; i++)
                if (renderers[i] != null)
                    renderers[i].renderingLayerMask = layerMask;
        }

        /// <summary>
        /// Adds the layer's bit and keeps the others, using the same 1-based mapping as
        /// ApplyUniqueLayerToRenderers.
        /// </summary>
        public static void SetLayerToRenderers(Renderer[] renderers, uint layer)
        {
            var layerMask = 1u << ((int)layer - 1);
            var size = renderers.Length;
            for (var i = 0; i < size; i++)
                if (renderers[i] != null)
                    renderers[i].renderingLayerMask |= layerMask;
        }

        /// <summary>
        /// Clears only the layer's bit; for example, layer 2 removes value 2 from a mask of 7,
        /// leaving 5.
        /// </summary>
        public static void RemoveLayerToRenderers(Renderer[] renderers, uint layer)
        {
            var layerMask = 1u << ((int)layer - 1);
            var size = renderers.Length;
            for (var i = 0; i < size; i++)
                if (renderers[i] != null)
                    renderers[i].renderingLayerMask &= ~layerMask;
        }

        public static void SetKeyword(string keyword, bool value, Material material)
        {
            if (value)
                material.EnableKeyword(keyword);
            else
                material.DisableKeyword(keyword);
        }
        #endregion



        #region Material Grabber
        /// <summary>
        /// If any shared material has a non-negative instance ID, renderer.materials is returned,
        /// which makes Unity clone every material on that renderer. Otherwise the shared array is
        /// returned untouched. A null renderer yields null.
        /// </summary>
        public static Material[] GetInstantiatedMaterials(this Renderer renderer)
        {
            if (renderer != null)
            {
                var instantiate = true;
                var materials = renderer.sharedMaterials;
                for (var i = 0; i < materials.Length; ++i)
                {
                    if (materials[i] != null && materials[i].GetInstanceID() >= 0)
                    {
                        instantiate = false;
                        break;
                    }
                }

                if(!instantiate)
                    return renderer.materials;

                return materials;
            }

            return null;
        }

        public static Material[] GetInstantiatedMaterials(GameObject node)
        {
            var materialCache = new List<Material>();

            // includeInactive is true, so materials on disabled children are collected too. Null
            // slots are dropped, and a material shared by several renderers can appear more than
            // once.
            var renderers = node.GetComponentsInChildren<Renderer>(true);
            foreach (var renderer in renderers)
            {
                var materials = GetInstantiatedMaterials(renderer);
                foreach (var material in materials)
                {
                    if (material != null)
                        materialCache.Add(material);
                }
            }

            return materialCache.ToArray();
        }

        public static Material[] GetInstantiatedMaterialsWithProperty(GameObject node, int propertyID)
        {
            var materialCache = new List<Material>();

            var renderers = node.GetComponentsInChildren<Renderer>(true);
            foreach (var renderer in renderers)
            {
                var materials = GetInstantiatedMaterials(renderer);
                foreach (var material in materials)
                {
                    // Keeps only materials whose shader exposes the given property ID.
                    if (material != null && material.HasProperty(propertyID))
                        materialCache.Add(material);
                }
            }

            return materialCache.ToArray();
        }
        #endregion


        #region Buffers
        /// <summary>
        /// Release input GraphicsBuffer and invalidate it to null.
        /// </summary>
        /// <param name="buffer">Buffer to clear.</param>
        public static void ReleaseGraphicsBuffer(ref GraphicsBuffer buffer)
        {
            if (buffer != null)
            {
                // Release frees the GPU buffer, and resetting the ref makes repeated calls
                // harmless.
                buffer.Release();
                buffer = null;
            }
        }

        public static void Swap<T>(ref T a, ref T b)
        {
            T tmp = a;
            a = b;
            b = tmp;
        }

        /// <summary>
        /// Get the total memory size of a GraphicsBuffer.
        /// </summary>
        /// <param name="buffer">Buffer to get memory size.</param>
        /// <returns>Buffer memory size.</returns>
        public static ulong GetGraphicsBufferSize(in GraphicsBuffer buffer)
        {
            if (buffer == null)
                return 0;
            // Both factors are widened to ulong before multiplying, so large buffers do not
            // overflow; for example, 100,000,000 elements with stride 64 give 6,400,000,000 bytes.
            return (ulong)buffer.count * (ulong)buffer.stride;
        }
        #endregion

        #region Rendering

        /// <summary>
        /// Set the render queue on a gameObject and its children.
        /// </summary>
        /// <param name="gObject">GameObject to alter.</param>
        /// <param name="renderQueue">New render queue value.</param>
        /// <param name="shaderName">Only materials with this shaderName will be altered.</param>
        public static void ApplyRenderQueue(GameObject gObject, int renderQueue, string shaderName = null)
        {
            // GetComponentsInChildren is called without includeInactive, so inactive children are
            // skipped. The queue is written on shared materials, so every other renderer using
            // them changes too.
            Renderer[] renderers = gObject.GetComponentsInChildren<Renderer>();

            foreach (Renderer renderer in renderers)
            {
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    if (materials[i] != null && materials[i].shader != null)
                    {
                        // When a shader name is given, only materials whose shader name matches
                        // exactly are changed; otherwise every non-null material is.
                        if (!shaderName.IsNullOrWhiteSpace())
                        {
                            if (materials[i].shader.name == shaderName)
                            {
                                materials[i].renderQueue = renderQueue;
                            }
                        }
                        else
                        {
                            materials[i].renderQueue = renderQueue;
                        }

                    }
                }
            }
        }
        #endregion

        #region Bounds

        public static UBounds ComputeObjectBounds(GameObject gameObject, Func<GameObject, bool> filter = null)
        {
            // Temporarily puts the root at the origin with no rotation and unit local scale,
            // measures, then restores the three values, so the box is expressed in the root's
            // frame. Only the root's own localScale is reset, so a scaled parent still scales the
            // result.
            var transform = gameObject.transform;
            var position = transform.position;
            var rotation = transform.rotation;
            var scale = transform.localScale;
            transform.position   = Vector3.zero;
            transform.rotation   = Quaternion.identity;
            transform.localScale = Vector3.one;

            var bounds = ComputeWorldBounds(gameObject, filter);

            transform.position = position;
            transform.rotation = rotation;
            transform.localScale = scale;
            return bounds;
        }

        public static UBounds ComputeWorldBounds(GameObject gameObject, Func<GameObject, bool> filter = null)
        {
            var bounds = ComputeWorldBounds(new[] {gameObject}, filter);

            // Zero extents mean no box was measured, or all measured boxes were points; the box is
            // then centred on the object instead of the origin.
            if (bounds.extents == Vector3.zero)
            {
                bounds.center = gameObject.transform.position;
            }

            return bounds;
        }

        public static UBounds ComputeWorldBounds(GameObject[] gameObjects, Func<GameObject, bool> filter = null)
        {
            var firstBounds = true;
            var meshRenderers = new List<Renderer>();
            for (var i = 0; i < gameObjects.Length; i++)
            {
                // Only active renderers are collected, because includeInactive is not passed.
                meshRenderers.AddRange(gameObjects[i].GetComponentsInChildren<Renderer>());
            }

            var bounds = new UBounds();
            for (var i = 0; i < meshRenderers.Count; i++)
            {
                if (filter != null && !filter(meshRenderers[i].gameObject))
                    continue;

                // The first accepted box seeds the result; encapsulating into the default box
                // instead would pull the origin into it.
                if (firstBounds)
                {
                    bounds = meshRenderers[i].bounds;

                    firstBounds = false;
                }
                else
                {
                    bounds.Encapsulate(meshRenderers[i].bounds);
                }
            }

            // If no renderer is accepted, the result is a zero-size box at the origin.
            return bounds;
        }


        /// <summary>
        /// Same accumulation over a given array; the filter receives each renderer's GameObject.
        /// </summary>
        public static UBounds ComputeWorldBounds(Renderer[] renderers, Func<GameObject, bool> filter = null)
        {
            var firstBounds = true;

            var bounds = new UBounds();
            for (var i = 0; i < renderers.Length; i++)
            {
                if (filter != null && !filter(renderers[i].gameObject))
                    continue;

                if (firstBounds)
                {
                    bounds = renderers[i].bounds;

                    firstBounds = false;
                }
                else
                {
                    bounds.Encapsulate(renderers[i].bounds);
                }
            }

            return bounds;
        }

        /// <summary>
        /// List version of the array overload, with the same seeding rule.
        /// </summary>
        public static UBounds ComputeWorldBounds(List<Renderer> renderers, Func<GameObject, bool> filter = null)
        {
            var firstBounds = true;

            var bounds = new UBounds();
            for (var i = 0; i < renderers.Count; i++)
            {
                if (filter != null && !filter(renderers[i].gameObject))
                    continue;

                if (firstBounds)
                {
                    bounds = renderers[i].bounds;

                    firstBounds = false;
                }
                else
                {
                    bounds.Encapsulate(renderers[i].bounds);
                }
            }

            return bounds;
        }

        /// <summary>
        /// Accumulates each renderer's localBounds, each expressed in that renderer's own local
        /// space, into one box.
        /// </summary>
        public static UBounds ComputeLocalBounds(Renderer[] renderers, Func<GameObject, bool> filter = null)
        {
            var firstBounds = true;

            var bounds = new UBounds();
            for (var i = 0; i < renderers.Length; i++)
            {
                if (filter != null && !filter(renderers[i].gameObject))
                    continue;


                if (firstBounds)
                {
                    bounds = renderers[i].localBounds;

                    firstBounds = false;
                }
                else
                {
                    bounds.Encapsulate(renderers[i].localBounds);
                }
            }

            return bounds;
        }
        #endregion

        #region Projection

        private const float DegToRad = Mathf.PI / 180.0f;

        /// <summary>
        /// Fits an orthographic camera looking along cameraForward around the bounds. The largest
        /// side, floored at 0.1, sets every value: size 4 gives halfSize 2, zDistance ≈ 5.657 (size
        /// × √2), a camera 2.83 behind the centre and a far plane at 11.31.
        /// </summary>
        public static CameraParameters ComputeCameraAroundBounds(Vector3 cameraForward, UBounds worldBounds, bool computeForRenderTexture)
        {
            var parameters = new CameraParameters();
            parameters.zNear = 0.001f;

            var cameraDirection = cameraForward.normalized;
            var worldBoundsSize = Mathf.Max(worldBounds.size.x, Mathf.Max(worldBounds.size.y, worldBounds.size.z));
            worldBoundsSize = Mathf.Max(worldBoundsSize, 0.1f);

            var halfSize = worldBoundsSize * 0.5f;
            var zDistance = worldBoundsSize * 2 * 0.7071f * 1.0f;
            parameters.zFar = zDistance;

            parameters.position = worldBounds.center - cameraDirection * zDistance * 0.5f;

            var cameraBaseRotation = Quaternion.LookRotation(cameraDirection, Vector3.up);
            parameters.viewMatrix.SetTRS(parameters.position, cameraBaseRotation, Vector3.one);
            // The camera's TRS matrix is inverted to get the world-to-view matrix.
            parameters.viewMatrix = parameters.viewMatrix.inverse;

            // Left and right are passed as halfSize and -halfSize, bottom and top as -halfSize and
            // halfSize; the far plane is placed at twice zFar.
            parameters.projMatrix = Matrix4x4.Ortho(halfSize, -halfSize, -halfSize, halfSize, parameters.zNear, parameters.zFar * 2);

            if (computeForRenderTexture)
            {
                // For render-texture targets, the projection is adapted to the graphics API's
                // clip-space conventions, with true marking rendering into a texture.
                parameters.projMatrix = GL.GetGPUProjectionMatrix(parameters.projMatrix, true);
            }

            // Projection times view, so points pass through the view transform first.
            parameters.cameraMatrix = parameters.projMatrix * parameters.viewMatrix;

            return parameters;
        }

        /// <summary>
        /// Scales by width and height and translates by x and y; a viewport (10, 20, 100, 50) maps
        /// (0.5, 0.5) to (60, 45).
        /// </summary>
        public static Matrix4x4 CreateViewportMatrix(Rect viewport)
        {
            Matrix4x4 result = Matrix4x4.identity;
            result.m00 = viewport.width;
            result.m11 = viewport.height;
            result.m03 = viewport.x;
            result.m13 = viewport.y;
            return result;
        }


        /// <summary>
        /// Transforms the LOD group's reference point with the object's worldToLocalMatrix through
        /// PreMultiplyPoint3x4, lifts it by half the group size along the camera's up vector, and
        /// measures from there.
        /// </summary>
        public static float GetViewportRatio(Transform cameraTransform, float fieldOfView,
            LODGroup objectLodGroup, Transform objectTransform)
        {
            float objectSize = objectLodGroup.size;
            Vector3 objectPosition = objectTransform.worldToLocalMatrix.PreMultiplyPoint3x4(
                objectLodGroup.localReferencePoint) + objectSize * .5f * cameraTransform.up;

            return GetViewportRatio(cameraTransform.position, fieldOfView, objectPosition, objectSize);
        }

        public static float GetViewportRatio(Vector3 cameraPosition, float cameraFOV, Vector3 objectPosition,
            float objectSize)
        {
            float objectRadius = objectSize * .5f;
            // Tangent of half the vertical field of view; 60° gives about 0.577.
            float halfScreenViewHeight = Mathf.Tan(DegToRad * (cameraFOV / 2f));
            return ComputeViewportRatio(cameraPosition, halfScreenViewHeight, objectPosition, objectRadius);
        }

        public static float ComputeViewportRatio(Vector3 cameraPosition, float halfScreenViewHeight,
            Vector3 objectPosition, float objectRadius)
        {
            var distance = (cameraPosition - objectPosition).magnitude;

            // When the camera is inside the sphere, this returns early instead of taking the root
            // of a non-positive value.
            if (objectRadius >= distance)
                return float.MaxValue; // float.MaxValue is here used to indicate a very close distance, not a definitive one

            var ratio = objectRadius / distance;
            // ratio / sqrt(1 − ratio²) is the tangent of the half-angle the sphere subtends, which
            // is then divided by the screen's half-height tangent. For example, radius 1 at
            // distance 2 gives 0.577, so with a 60° field of view the result is 1.0 and the sphere
            // fills the screen height.
            var viewportRatio = ratio / Mathf.Sqrt(1 - ratio * ratio) / halfScreenViewHeight;

            return viewportRatio;
        }

        /// <summary>
        /// Combines projection and world-to-camera matrices so the planes come out in world space.
        /// </summary>
        public static void ExtractFrustumPlanes(Camera camera, Plane[] planes)
        {
            ExtractFrustumPlanes(camera.projectionMatrix * camera.worldToCameraMatrix, planes);
        }

        /// <summary>
        /// Each plane is the fourth matrix row plus or minus row 0, 1 or 2, giving left, right,
        /// bottom, top, near and far in that order, with normals facing into the frustum. planes
        /// must have at least six entries.
        /// </summary>
        public static void ExtractFrustumPlanes(Matrix4x4 matrix, Plane[] planes)
        {
            var a = Vector3.zero;
            var distance = 0.0f;

            // Left
            a.x = matrix.m30 + matrix.m00;
            a.y = matrix.m31 + matrix.m01;
            a.z = matrix.m32 + matrix.m02;
            distance = matrix.m33 + matrix.m03;
            planes[0].normal = a;
            planes[0].distance = distance;

            // Plane is a struct; the array element is updated in place, then replaced with the
            // result of ComputeNormalized.
            planes[0] = planes[0].ComputeNormalized();

            // Right
            a.x = matrix.m30 - matrix.m00;
            a.y = matrix.m31 - matrix.m01;
            a.z = matrix.m32 - matrix.m02;
            distance = matrix.m33 - matrix.m03;
            planes[1].normal = a;
            planes[1].distance = distance;

            planes[1] = planes[1].ComputeNormalized();

            // Bottom
            a.x = matrix.m30 + matrix.m10;
            a.y = matrix.m31 + matrix.m11;
            a.z = matrix.m32 + matrix.m12;
            distance = matrix.m33 + matrix.m13;
            planes[2].normal = a;
            planes[2].distance = distance;

            planes[2] = planes[2].ComputeNormalized();

            // Top
            a.x = matrix.m30 - matrix.m10;
            a.y = matrix.m31 - matrix.m11;
            a.z = matrix.m32 - matrix.m12;
            distance = matrix.m33 - matrix.m13;
            planes[3].normal = a;
            planes[3].distance = distance;

            planes[3] = planes[3].ComputeNormalized();

            // Near
            a.x = matrix.m30 + matrix.m20;
            a.y = matrix.m31 + matrix.m21;
            a.z = matrix.m32 + matrix.m22;
            distance = matrix.m33 + matrix.m23;
            planes[4].normal = a;
            planes[4].distance = distance;

            planes[4] = planes[4].ComputeNormalized();

            // Far
            a.x = matrix.m30 - matrix.m20;
            a.y = matrix.m31 - matrix.m21;
            a.z = matrix.m32 - matrix.m22;
            distance = matrix.m33 - matrix.m23;
            planes[5].normal = a;
            planes[5].distance = distance;

            planes[5] = planes[5].ComputeNormalized();
        }

        public static bool TestPlanesAABB(Plane[] planes, UBounds bounds)
        {
            return GeometryUtility.TestPlanesAABB(planes, bounds);
        }

        /// <summary>
        /// Implements the box intersect algo described by arvo
        /// See https://dl.acm.org/citation.cfm?id=325340
        /// </summary>
        /// <param name="plane"></param>
        /// <param name="absPlane"></param>
        /// <param name="distance"></param>
        /// <param name="center"></param>
        /// <param name="extents"></param>
        /// <returns></returns>
        private static FrustumIntersectionResult PlaneAABBIntersect(Vector3 plane, Vector3 absPlane, float distance, Vector3 center, Vector3 extents)
        {
            absPlane.x = Mathf.Abs(plane.x);
            absPlane.y = Mathf.Abs(plane.y);
            absPlane.z = Mathf.Abs(plane.z);
            // Signed distance from the box centre to the plane, followed by the box's extents
            // projected onto the normal. For example, with normal (1,0,0), distance 0, centre
            // (3,0,0) and extents 1: 3 − 1 ≥ 0, so Inside; with centre at 0.5, −0.5 < 0 < 1.5, so
            // Intersecting.
            float invPlaneDistance = Vector3.Dot(center, plane) + distance;
            float effectiveRadius = Vector3.Dot(extents, absPlane);
            if (invPlaneDistance - effectiveRadius >= 0f)
            {
                return FrustumIntersectionResult.Inside;
            }
            else if (invPlaneDistance + effectiveRadius > 0)
            {
                return FrustumIntersectionResult.Intersecting;
            }
            return FrustumIntersectionResult.Outside;
        }

        /// <summary>
        /// Planes are packed as Vector4, with xyz the normal and w the distance, and six are read.
        /// Any plane reporting Outside ends the test early; Inside requires all six planes to
        /// report Inside.
        /// </summary>
        public static FrustumIntersectionResult InsideFrustum(Vector4[] frustumPlanes, Vector4[] absFrustumPlanes, UBounds bounds)
        {
            var center = bounds.center;
            var extents = bounds.extents;
            int result = 0;
            for (var i = 0; i < 6; ++i)
            {
                var frustumPlane = (Vector3)frustumPlanes[i];
                var absFrustumPlane = (Vector3)absFrustumPlanes[i];
                var frDistance = frustumPlanes[i].w;
                var intersect = PlaneAABBIntersect(frustumPlane, absFrustumPlane, frDistance, center, extents);
                if (intersect == FrustumIntersectionResult.Outside)
                {
                    return FrustumIntersectionResult.Outside;
                }
                if (intersect == FrustumIntersectionResult.Inside)
                {
                    result = result + 1;
                }
            }
            if (result == 6)
            {
                return FrustumIntersectionResult.Inside;
            }
            return FrustumIntersectionResult.Intersecting;
        }

        public static void DrawDebugFrustum(Matrix4x4 viewProjectionMatrix, Color color, float duration)
        {
            // Corners of the clip-space cube at z = 1, then z = -1. After the inverse
            // view-projection, where MultiplyPoint divides by w, they become the frustum's
            // world-space corners.
            Vector3[] corners =
            {
                new Vector3(-1, 1, 1),
                new Vector3(1, 1, 1),
                new Vector3(1, -1, 1),
                new Vector3(-1, -1, 1),

                new Vector3(-1, 1, -1),
                new Vector3(1, 1, -1),
                new Vector3(1, -1, -1),
                new Vector3(-1, -1, -1)
            };

            var projectionInverse = viewProjectionMatrix.inverse;
            for (var s = 0; s < 8; s++)
            {
                corners[s] = projectionInverse.MultiplyPoint(corners[s]);
            }


            // Each group of four lines outlines one face: z = 1, z = -1, x = 1, x = -1, y = -1 and
            // y = 1, so shared edges are drawn more than once.
            Debug.DrawLine(corners[0], corners[1], color, duration);
            Debug.DrawLine(corners[1], corners[2], color, duration);
            Debug.DrawLine(corners[2], corners[3], color, duration);
            Debug.DrawLine(corners[3], corners[0], color, duration);

            Debug.DrawLine(corners[4], corners[5], color, duration);
            Debug.DrawLine(corners[5], corners[6], color, duration);
            Debug.DrawLine(corners[6], corners[7], color, duration);
            Debug.DrawLine(corners[7], corners[4], color, duration);

            Debug.DrawLine(corners[1], corners[2], color, duration);
            Debug.DrawLine(corners[2], corners[6], color, duration);
            Debug.DrawLine(corners[6], corners[5], color, duration);
            Debug.DrawLine(corners[5], corners[1], color, duration);

            Debug.DrawLine(corners[0], corners[3], color, duration);
            Debug.DrawLine(corners[3], corners[7], color, duration);
            Debug.DrawLine(corners[7], corners[4], color, duration);
            Debug.DrawLine(corners[4], corners[0], color, duration);

            Debug.DrawLine(corners[2], corners[6], color, duration);
            Debug.DrawLine(corners[6], corners[7], color, duration);
            Debug.DrawLine(corners[7], corners[3], color, duration);
            Debug.DrawLine(corners[3], corners[2], color, duration);

            Debug.DrawLine(corners[1], corners[5], color, duration);
            Debug.DrawLine(corners[5], corners[4], color, duration);
            Debug.DrawLine(corners[4], corners[0], color, duration);
            Debug.DrawLine(corners[0], corners[1], color, duration);
        }

        /// <summary>
        /// Compute a perspective matrix ready to be used as a rendering projector
        /// </summary>
        /// <param name="matrix">output matrix</param>
        /// <param name="fov">fov in degrees</param>
        /// <param name="aspect">aspect ratio</param>
        /// <param name="nearPlane">near plane</param>
        /// <param name="farPlane">far plane</param>
        public static void ComputeProjectorPerspectiveMatrix(ref Matrix4x4 matrix, float fov, float aspect, float nearPlane, float farPlane)
        {
            // bias scales by 0.5 and offsets by 0.5 on x, y and z after projection, mapping the
            // clip range [-1, 1] to [0, 1]. Because w is untouched this still holds after the
            // divide; for example, x/w = -1 becomes 0.
            Matrix4x4 projMatrix = Matrix4x4.Perspective(fov, aspect, nearPlane, farPlane);
            Matrix4x4 bias = Matrix4x4.TRS(new Vector3(0.5f, 0.5f, 0.5f), Quaternion.identity, new Vector3(0.5f, 0.5f, 0.5f));
            matrix = bias * projMatrix;
        }

        /// <summary>
        /// Compute a perspective matrix ready to be used as a rendering projector
        /// </summary>
        /// <param name="matrix">output matrix</param>
        /// <param name="fov">fov in degrees</param>
        /// <param name="aspect">aspect ratio</param>
        /// <param name="nearPlane">near plane</param>
        /// <param name="farPlane">far plane</param>
        /// <param name="position">projector position</param>
        /// <param name="forward">projector forward</param>
        public static void ComputeProjectorPerspectiveMatrix(ref Matrix4x4 matrix, float fov, float aspect, float nearPlane, float farPlane, Vector3 position, Vector3 forward, Vector3 up)
        {
            // Compute perspective matrix based on parameters
            ComputeProjectorPerspectiveMatrix(ref matrix, fov, aspect, nearPlane, farPlane);

            // view matrix
            Matrix4x4 viewMatrix = new Matrix4x4();
            // The view matrix is applied before the projection and bias.
            SetUnityLookAt(ref viewMatrix, position, forward, up);

            matrix = matrix * viewMatrix;
        }

        /// <summary>
        /// Compute a orthgraphic matrix ready to be used as a rendering projector
        /// </summary>
        /// <param name="matrix">output matrix</param>
        /// <param name="halfSize">half size</param>
        /// <param name="nearPlane">near plane</param>
        /// <param name="farPlane">far plane</param>
        public static void ComputeProjectorOrthoMatrix(ref Matrix4x4 matrix, float halfSize, float nearPlane, float farPlane)
        {
            // Covers -halfSize to halfSize on both axes; with halfSize 5, x = 5 maps to 1 after
            // the bias.
            Matrix4x4 projMatrix = Matrix4x4.Ortho(-halfSize, halfSize, -halfSize, halfSize, nearPlane, farPlane);
            Matrix4x4 bias = Matrix4x4.TRS(new Vector3(0.5f, 0.5f, 0.5f), Quaternion.identity, new Vector3(0.5f, 0.5f, 0.5f));
            matrix = bias * projMatrix;
        }

        /// <summary>
        /// Compute a orthogonal matrix ready to be used as a rendering projector
        /// </summary>
        /// <param name="matrix">output matrix</param>
        /// <param name="width">width</param>
        /// <param name="height">height</param>
        /// <param name="nearPlane">near plane</param>
        /// <param name="farPlane">far plane</param>
        public static void ComputeProjectorOrthoMatrix(ref Matrix4x4 matrix, float width, float height, float nearPlane, float farPlane)
        {
            // width and height are half-extents: the box spans -width to width and -height to
            // height.
            Matrix4x4 projMatrix = Matrix4x4.Ortho(-width, width, -height, height, nearPlane, farPlane);
            Matrix4x4 bias = Matrix4x4.TRS(new Vector3(0.5f, 0.5f, 0.5f), Quaternion.identity, new Vector3(0.5f, 0.5f, 0.5f));
            matrix = bias * projMatrix;
        }

        /// <summary>
        /// Compute a ortho matrix ready to be used as a rendering projector
        /// </summary>
        /// <param name="matrix">output matrix</param>
        /// <param name="halfSize">half size</param>
        /// <param name="nearPlane">near plane</param>
        /// <param name="farPlane">far plane</param>
        /// <param name="position">projector position</param>
        /// <param name="forward">projector forward</param>
        public static void ComputeProjectorOrthoMatrix(ref Matrix4x4 matrix, float halfSize, float nearPlane, float farPlane, Vector3 position, Vector3 forward, Vector3 up)
        {
            // Compute ortho matrix based on parameters
            ComputeProjectorOrthoMatrix(ref matrix, halfSize, nearPlane, farPlane);

            // view matrix
            Matrix4x4 viewMatrix = new Matrix4x4();
            SetUnityLookAt(ref viewMatrix, position, forward, up);

            matrix = matrix * viewMatrix;
        }


        public static void ComputeProjectorOrthoMatrix(ref Matrix4x4 matrix, float halfSize, float nearPlane, float farPlane, Vector3 position, Vector3 forward, Vector3 up, Vector3 right)
        {
            // Compute ortho matrix based on parameters
            ComputeProjectorOrthoMatrix(ref matrix, halfSize, nearPlane, farPlane);

            // view matrix
            Matrix4x4 viewMatrix = new Matrix4x4();
            // This overload uses right as given instead of deriving it from up and forward.
            SetUnityLookAt(ref viewMatrix, position, forward, up, right);

            matrix = matrix * viewMatrix;
        }

        /// <summary>
        /// Compute a ortho matrix ready to be used as a rendering projector
        /// </summary>
        /// <param name="matrix">output matrix</param>
        /// <param name="width">width</param>
        /// <param name="height">height</param>
        /// <param name="nearPlane">near plane</param>
        /// <param name="farPlane">far plane</param>
        /// <param name="position">projector position</param>
        /// <param name="forward">projector forward</param>
        public static void ComputeProjectorOrthoMatrix(ref Matrix4x4 matrix, float width, float height, float nearPlane, float farPlane, Vector3 position, Vector3 forward, Vector3 up, Vector3 right)
        {
            // Compute ortho matrix based on parameters
            ComputeProjectorOrthoMatrix(ref matrix, width, height, nearPlane, farPlane);

            // view matrix
            Matrix4x4 viewMatrix = new Matrix4x4();
            SetUnityLookAt(ref viewMatrix, position, forward, up, right);

            matrix = matrix * viewMatrix;
        }

        public static void SetUnityLookAt(ref Matrix4x4 matrix, Vector3 position, Vector3 forward, Vector3 up)
        {
            // right and a re-derived up come from CrossProduct calls on up and forward; right is
            // normalized, realUp is not.
            Vector3 right = up.CrossProduct(forward).normalized;
            Vector3 realUp = forward.CrossProduct(right);

            SetUnityLookAt(ref matrix, position, forward, realUp, right);
        }

        public static void SetUnityLookAt(ref Matrix4x4 matrix, Vector3 position, Vector3 forward, Vector3 up, Vector3 right)
        {
            Matrix4x4 translationMatrix = new Matrix4x4();

            // Rows right, up and -forward rotate world axes into view space, with forward mapping
            // to -Z. SetRow widens each Vector3 with w = 0, so these rows carry no translation.
            translationMatrix.SetRow(0, right);
            translationMatrix.SetRow(1, up);
            translationMatrix.SetRow(2, -forward);
            translationMatrix.SetRow(3, new Vector4(0, 0, 0, 1));

            // Translation by -position is applied first, so position maps to the view origin; a
            // point at position + forward, with forward of unit length, ends at z = -1.
            matrix = translationMatrix * Matrix4x4.TRS(-position, Quaternion.identity, Vector3.one);
        }

        public static Matrix4x4 WorldToCameraRelativeSpace(Matrix4x4 inputMatrix, Camera camera)
        {
            // Appending a translation by the camera position lets the matrix accept
            // camera-relative points: p − camera + camera recovers the world point before
            // inputMatrix applies.
            Matrix4x4 relativeTranslationMatrix = Matrix4x4.Translate(camera.transform.position);

            return inputMatrix * relativeTranslationMatrix;
        }

        public static Vector3 WorldToCameraRelativeSpace(Vector3 inputVector, Camera camera)
        {
            Vector3 cameraPosition = camera.transform.position;

            // Applies the inverse shift to a single point.
            return inputVector - cameraPosition;
        }

        public static float LinearToGammaSpacePrecise(float value)
        {
            // Piecewise linear-to-sRGB conversion: non-positive input clamps to 0, small values
            // use the 12.92 linear segment, values below 1 use the 1/2.4 power curve (0.5 gives
            // about 0.735), and values of 1 or more use a plain 1/2.2 power.
            if (value <= 0.0f)
                return 0.0f;
            if (value <= 0.0031308f)
                return 12.92f * value;

            return value < 1.0f
                ? 1.055f * Mathf.Pow(Mathf.Abs(value), 0.4166667f) - 0.055f
                : Mathf.Pow(Mathf.Abs(value), 0.45454545f);
        }

        public static Vector3 LinearToGamma(Vector3 color)
        {
            return new Vector3(
                LinearToGammaSpacePrecise(color.x),
                LinearToGammaSpacePrecise(color.y),
                LinearToGammaSpacePrecise(color.z)
            );
        }

        public static float GammaToLinearSpacePrecise(float value)
        {
            // Inverse mapping: values up to 0.04045 are divided by 12.92, with no clamp, so
            // negatives stay negative; 0.5 gives about 0.214; values of 1 and above use a 2.2
            // power.
            if (value <= 0.04045f)
                return value / 12.92f;

            return (value < 1.0f)
                ? Mathf.Pow(Mathf.Abs(value + 0.055f) / 1.055f, 2.4f)
                : Mathf.Pow(Mathf.Abs(value), 2.2f);
        }

        public static Vector3 GammaToLinear(Vector3 color)
        {
            return new Vector3(
                GammaToLinearSpacePrecise(color.x),
                GammaToLinearSpacePrecise(color.y),
                GammaToLinearSpacePrecise(color.z)
            );
        }
        #endregion

        #region Color Helpers
        public static uint PackColor(float4 sourceColor)
        {
            // Each channel is clamped to [0, 1], scaled by 255 and truncated, so 0.5 becomes 127.
            byte f0 = (byte)((uint)(math.saturate(sourceColor.x)*255) & 0xFF);
            byte f1 = (byte)((uint)(math.saturate(sourceColor.y)*255) & 0xFF);
            byte f2 = (byte)((uint)(math.saturate(sourceColor.z)*255) & 0xFF);
            byte f3 = (byte)((uint)(math.saturate(sourceColor.w)*255) & 0xFF);

            // Red occupies the lowest byte and alpha the highest, so opaque red (1,0,0,1) packs to
            // 0xFF0000FF.
            return (uint)(f0 | f1 << 8 | f2 << 16 | f3 << 24);
        }

        public static uint PackColor(Color32 sourceColor)
        {
            byte f0 = sourceColor.r;
            byte f1 = sourceColor.g;
            byte f2 = sourceColor.b;
            byte f3 = sourceColor.a;

            // Same byte order as the float4 overload.
            return (uint)(f0 | f1 << 8 | f2 << 16 | f3 << 24);
        }
        #endregion

        #region Strings
        public static string MemoryToString(ulong memorySizeInBytes)
        {
            // The thresholds are strict: exactly 1048576 bytes prints "1024 KB", 1536 bytes prints
            // "1.5 KB", and 512 bytes prints "0.5 KB". The ##0.## format keeps at most two
            // decimals.
            if (memorySizeInBytes == 0) return "0 B";

            // Display GB
            if (memorySizeInBytes > 1073741824) // 1024 * 1024 * 1024
            {
                return $"{(memorySizeInBytes * Constants.BytesToGigabyte):##0.##} GB";
            }
            // Display MB
            if (memorySizeInBytes > 1048576) // 1024 * 1024
            {
                return $"{(memorySizeInBytes * Constants.BytesToMegabyte):##0.##} MB";
            }
            // Display KB
            return $"{(memorySizeInBytes * Constants.BytesToKilobyte):##0.##} KB";
        }
        #endregion

        #region Detect Hardware Capacity
        public static bool IsCameraPostProcessAllowed(Camera camera)
        {
            // Every camera type except Reflection is allowed.
            return camera.cameraType != CameraType.Reflection;
        }

        public static bool IsCameraAlwaysRefreshEnabled(Camera camera)
        {
            // Returns true for any camera.
            return true;
        }

        /// <summary>
        /// -1 means not yet queried and 0 means no wave keyword was found; a positive value is the
        /// detected wave size, cached for all later calls.
        /// </summary>
        private static int _graphicsDeviceWaveSize = -1;
        public static bool IsWaveInstrinsicSupported()
        {
            if (_graphicsDeviceWaveSize < 0)
                RetrieveGraphicsDeviceWaveSupport();

            return _graphicsDeviceWaveSize > 0;
        }

        public static int GetGraphicsDeviceWaveSize()
        {
            if (_graphicsDeviceWaveSize < 0)
                RetrieveGraphicsDeviceWaveSupport();

            return _graphicsDeviceWaveSize;
        }

        private static void RetrieveGraphicsDeviceWaveSupport()
        {
            // Checks global shader keywords from the widest wave size down, so the first enabled
            // one wins and the largest is reported when several are enabled; the result is
            // computed only once.
            if (Shader.IsKeywordEnabled("UNITY_DEVICE_SUPPORTS_WAVE_128"))
            {
                _graphicsDeviceWaveSize = 128;
            }
            else if (Shader.IsKeywordEnabled("UNITY_DEVICE_SUPPORTS_WAVE_64"))
            {
                _graphicsDeviceWaveSize = 64;
            }
            else if (Shader.IsKeywordEnabled("UNITY_DEVICE_SUPPORTS_WAVE_32"))
            {
                _graphicsDeviceWaveSize = 32;
            }
            else if (Shader.IsKeywordEnabled("UNITY_DEVICE_SUPPORTS_WAVE_16"))
            {
                _graphicsDeviceWaveSize = 16;
            }
            else if (Shader.IsKeywordEnabled("UNITY_DEVICE_SUPPORTS_WAVE_8"))
            {
                _graphicsDeviceWaveSize = 8;
            }
            else
            {
                _graphicsDeviceWaveSize = 0;
            }
        }
        #endregion
    }
}

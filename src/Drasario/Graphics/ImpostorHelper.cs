/*
 * Math and mesh helpers for octahedral impostors. They map [0,1] UVs to directions on a full
 * octahedron, a hemi-octahedron or the horizontal ring, and map hemi-octahedron directions back to
 * UVs. GetOctahedronFrame turns a camera position into a triangle of grid cells with barycentric
 * weights, and GetClosestFrame picks the heaviest corner. Grid UVs are scaled by gridSize − 1 so
 * cells sit at integer coordinates, matching the per-cell directions from ComputeImpostorViews.
 * The world's y-up axis is swapped into the octahedron's z in both directions.
 */
using UnityEngine;
using Unity.Collections;

namespace Drasario.Graphics
{
    public static class ImpostorHelper
    {
        public static readonly int MaxGridSize = 32;

        /// <summary>
        /// When z is negative, the outer triangles fold onto the lower half. Example: uv (1, 0.5)
        /// gives (1, 0, 0); uv (1, 1) has z = −1, folds to (0, 0) and gives (0, 0, −1).
        /// </summary>
        public static Vector3 UVToOctahedron(Vector2 uv)
        {
            Vector3 position = (Vector3)(2.0f * uv - Vector2.one);

            Vector2 absPos = new Vector2(Mathf.Abs(position.x), Mathf.Abs(position.y));
            position.z = 1.0f - absPos.x - absPos.y;
            Vector3 direction = position;
            if (position.z < 0.0f)
            {
                direction.x = Mathf.Sign(position.x) * (1.0f - absPos.y);
                direction.y = Mathf.Sign(position.y) * (1.0f - absPos.x);
            }

            return Vector3.Normalize(direction);
        }

        /// <summary>
        /// The square is turned 45 degrees so its whole border lands on the horizon z = 0. uv (0.5,
        /// 0.5) gives (0, 0, 1), uv (1, 1) gives (1, 0, 0) and uv (1, 0) gives (0, 1, 0).
        /// </summary>
        public static Vector3 UVToHemiOctahedron(Vector2 uv)
        {
            // Convert Trivial UV from decimal [0, 1] to float [-1, 1]
            uv = uv * 2.0f - Vector2.one;

            // Unpack UV to direction
            Vector3 n = new Vector3((uv.x + uv.y) * 0.5f, (uv.x - uv.y) * 0.5f, 0.0f);
            n.z = 1.0f - Mathf.Abs(n.x) - Mathf.Abs(n.y);

            return Vector3.Normalize(n);
        }

        /// <summary>
        /// Inverse of UVToHemiOctahedron for directions with z ≥ 0: divides by the L1 length, then
        /// turns the square back. (0, 0, 1) gives (0.5, 0.5) and (1, 0, 0) gives (1, 1).
        /// </summary>
        public static Vector2 HemiOctahedronToUV(Vector3 direction)
        {
            // Pack the direction to UV
            float oneOverScale = 1.0f / (Mathf.Abs(direction.x) + Mathf.Abs(direction.y) + direction.z);
            Vector2 uv = new Vector2(direction.x * oneOverScale, direction.y * oneOverScale);
            uv = new Vector2(Mathf.Clamp(uv.x + uv.y, -1.0f, 1.0f), Mathf.Clamp(uv.x - uv.y, -1.0f, 1.0f));

            // Convert float [-1, 1] to decimal [0, 1]
            return uv * 0.5f + Vector2.one * 0.5f;
        }

        /// <summary>
        /// Only u is used. It sweeps the angle from −π to π around the xy plane, so u = 0.5 gives
        /// (0, 1, 0).
        /// </summary>
        public static Vector3 UVToHorizontal(Vector2 uv)
        {
            // Convert Trivial UV from decimal [0, 1] to float [-1, 1]
            uv = uv * 2.0f - Vector2.one;

            // Unpack UV to direction
            float angle = uv.x * Mathf.PI;
            return new Vector3(Mathf.Sin(angle), Mathf.Cos(angle), 0.0f);
        }

        /// <summary>
        /// Splits each grid cell along its diagonal and returns the triangle containing the view
        /// point, with barycentric weights. Example: gridPos (2.7, 1.2) falls in cell (2, 1) with
        /// fraction (0.7, 0.2); x exceeds y, so the corners are (2,1), (3,1), (3,2), and the
        /// weights 0.3, 0.5, 0.2 add up to 1.
        /// </summary>
        public static OctaFrame GetOctahedronFrame(Vector3 cameraPosition, Vector3 impostorPosition, int gridSize)
        {
            OctaFrame frame;

            Vector3 impostorToCameraVec = cameraPosition - impostorPosition;
            // Keeps the view at or above the horizon, so cameras below the impostor map to the
            // edge of the hemi-octahedron.
            impostorToCameraVec.y = Mathf.Max(0.001f, impostorToCameraVec.y);
            Vector3 impostorToCameraVecNormalized = Vector3.Normalize(impostorToCameraVec);

            Vector2 gridPos = HemiOctahedronToUV(new Vector3(impostorToCameraVecNormalized.x, impostorToCameraVecNormalized.z, impostorToCameraVecNormalized.y)) * (float)(gridSize - 1);

            Vector2Int gridFloorPos = new Vector2Int(Mathf.FloorToInt(gridPos.x), Mathf.FloorToInt(gridPos.y));
            Vector2 uvFactor = gridPos - (Vector2)gridFloorPos;

            // Gives right (1, 0) when the x fraction is larger than the y fraction, and up (0, 1)
            // otherwise, which picks the lower or upper triangle.
            Vector2 localOffset = Vector2.Lerp(Vector2.up, Vector2.right, Mathf.Clamp01(Mathf.Ceil(uvFactor.x - uvFactor.y)));

            Vector2Int v0 = gridFloorPos;
            Vector2Int v1 = gridFloorPos + new Vector2Int((int)localOffset.x, (int)localOffset.y);

            Vector2Int v2 = gridFloorPos + Vector2Int.one;

            Vector2 pv = gridPos;
            // Edge functions divided by the signed area give barycentric weights that sum to 1 for
            // a point inside the triangle.
            float f0 = (v1.y - v2.y) * pv.x + (v2.x - v1.x) * pv.y + (v1.x * v2.y - v1.y * v2.x);
            float f1 = (v2.y - v0.y) * pv.x + (v0.x - v2.x) * pv.y + (v2.x * v0.y - v2.y * v0.x);
            float f2 = (v0.y - v1.y) * pv.x + (v1.x - v0.x) * pv.y + (v0.x * v1.y - v0.y * v1.x);
            float area = (v1.x - v0.x) * (v2.y - v0.y) - (v2.x - v0.x) * (v1.y - v0.y);
            f0 /= area;
            f1 /= area;
            f2 /= area;

            frame.position = pv;

            frame.vertex0 = v0;
            frame.vertex1 = v1;
            frame.vertex2 = v2;
            frame.weights = new Vector4(f0, f1, f2, 0.0f);
            return frame;
        }

        /// <summary>
        /// Chooses the vertex whose weight exceeds both others. With weights (0.3, 0.5, 0.2), only
        /// f1 is positive and vertex1 (3, 1) is returned.
        /// </summary>
        public static Vector2Int GetClosestFrame(OctaFrame frame)
        {
            float f0 = Mathf.Min(frame.weights.x - frame.weights.y, frame.weights.x - frame.weights.z);
            float f1 = Mathf.Min(frame.weights.y - frame.weights.z, frame.weights.y - frame.weights.x);
            float f2 = Mathf.Min(frame.weights.z - frame.weights.x, frame.weights.z - frame.weights.y);

            f0 = Mathf.Sign(f0) * 0.5f + 0.5f;
            f1 = Mathf.Sign(f1) * 0.5f + 0.5f;
            f2 = Mathf.Sign(f2) * 0.5f + 0.5f;

            int x = frame.vertex0.x * (int)f0 + frame.vertex1.x * (int)f1 + frame.vertex2.x * (int)f2;
            int y = frame.vertex0.y * (int)f0 + frame.vertex1.y * (int)f1 + frame.vertex2.y * (int)f2;
            return new Vector2Int(x, y);
        }

        /// <summary>
        /// Writes size × size directions in row order, so views must hold at least that many.
        /// Example: with size 3, cell (1, 1) maps to uv (0.5, 0.5) and is stored as straight up (0,
        /// 1, 0).
        /// </summary>
        public static void ComputeImpostorViews(ref NativeArray<Vector4> views, int size)
        {
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    int index = y * size + x;
                    Vector2 uv = new Vector2((float)x / (size - 1), (float)y / (size - 1));
                    Vector3 direction = UVToHemiOctahedron(uv);

                    views[index] = new Vector4(direction.x, direction.z, direction.y, 0f);
                }
            }
        }

        /// <summary>
        /// A square in the XY plane spanning −scale to scale, built from two triangles that share
        /// the diagonal 0 to 2.
        /// </summary>
        public static Mesh CreateQuadMesh(float scale)
        {
            Mesh mesh = new Mesh();

            int vertexCount = 4;
            int indexCount = 6;

            NativeArray<Vector3> vertices = new NativeArray<Vector3>(vertexCount, Allocator.Temp);
            NativeArray<int> indices = new NativeArray<int>(indexCount, Allocator.Temp);

            float xmin = -scale;
            float xmax = scale;
            float ymin = -scale;
            float ymax = scale;

            vertices[0] = new Vector3(xmin, ymin, 0);
            vertices[1] = new Vector3(xmax, ymin, 0);
            vertices[2] = new Vector3(xmax, ymax, 0);
            vertices[3] = new Vector3(xmin, ymax, 0);

            indices[0] = 0;
            indices[1] = 1;
            indices[2] = 2;

            indices[3] = 0;
            indices[4] = 2;
            indices[5] = 3;

            mesh.vertices = vertices.ToArray();
            mesh.triangles = indices.ToArray();

            mesh.RecalculateBounds();

            vertices.Dispose();
            indices.Dispose();

            return mesh;
        }

        /// <summary>
        /// Corners sit at ±scale/2, so this cross is half as wide as CreateQuadMesh. Four triangles
        /// fan around the centre vertex 4; corner normals point outward along the diagonals, and
        /// the centre normal points along −z.
        /// </summary>
        public static Mesh CreateQuadMeshCross(float scale)
        {
            Mesh mesh = new Mesh();

            int vertexCount = 5;
            int indexCount = 4 * 3;

            NativeArray<Vector3> vertices = new NativeArray<Vector3>(vertexCount, Allocator.Temp);
            NativeArray<Vector3> normals = new NativeArray<Vector3>(vertexCount, Allocator.Temp);
            NativeArray<int> indices = new NativeArray<int>(indexCount, Allocator.Temp);

            vertices[0] = new Vector3(-scale * 0.5f, -scale * 0.5f, 0.0f);
            normals[0] = new Vector3(-1f, -1f, 0f).normalized;

            vertices[1] = new Vector3(-scale * 0.5f, scale * 0.5f, 0.0f);
            normals[1] = new Vector3(-1f, 1f, 0f).normalized;

            vertices[2] = new Vector3(scale * 0.5f, -scale * 0.5f, 0.0f);
            normals[2] = new Vector3(1f, -1f, 0f).normalized;

            vertices[3] = new Vector3(scale * 0.5f, scale * 0.5f, 0.0f);
            normals[3] = new Vector3(1f, 1f, 0f).normalized;

            vertices[4] = new Vector3(0f, 0f, 0);
            normals[4] = new Vector3(0f, 0f, -1f);

            indices[0] = 0;
            indices[1] = 4;
            indices[2] = 1;

            indices[3] = 1;
            indices[4] = 4;
            indices[5] = 3;

            indices[6] = 3;
            indices[7] = 4;
            indices[8] = 2;

            indices[9] = 2;
            indices[10] = 4;
            indices[11] = 0;

            mesh.vertices = vertices.ToArray();
            mesh.normals = normals.ToArray();
            mesh.triangles = indices.ToArray();

            mesh.RecalculateBounds();

            vertices.Dispose();
            normals.Dispose();
            indices.Dispose();

            return mesh;
        }

        /// <summary>
        /// gridSize cells per side across −scale to scale, giving (gridSize + 1)² vertices.
        /// </summary>
        public static Mesh CreateQuadMeshGrid(float scale, int gridSize = 3)
        {
            Mesh mesh = new Mesh();

            int vertexCount = (gridSize + 1) * (gridSize + 1);
            int indexCount = gridSize * gridSize * 2 * 3;

            NativeArray<Vector3> vertices = new NativeArray<Vector3>(vertexCount, Allocator.Temp);
            NativeArray<int> indices = new NativeArray<int>(indexCount, Allocator.Temp);

            for (int v = 0, y = 0; y <= gridSize; y++)
            {
                for (int x = 0; x <= gridSize; x++, v++)
                {
                    vertices[v] = new Vector3(-1f * scale + x * (scale * 2.0f / gridSize), -1f * scale + y * (scale * 2.0f / gridSize), 0f);
                }
            }

            for (int y = 0; y < gridSize; y++)
            {
                for (int x = 0; x < gridSize; x++)
                {
                    {
                        int fi = 6 * (y * gridSize + x);
                        // Index of the cell's lower-left vertex; adding gridSize + 1 steps up one
                        // row. With gridSize 3, cell (1, 0) gives triangles 1-2-6 and 1-6-5.
                        int fv = (y + 0) * (gridSize + 1) + x;

                        indices[fi + 0] = fv + 0;
                        indices[fi + 1] = fv + 1;
                        indices[fi + 2] = fv + 1 + gridSize + 1;

                        indices[fi + 3] = fv + 0;
                        indices[fi + 4] = fv + 1 + gridSize + 1;
                        indices[fi + 5] = fv + 0 + gridSize + 1;
                    }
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
        /// A fan of segments triangles. The radius is divided by cos(π/segments) so the midpoints
        /// of the polygon's edges stay at scale and the polygon encloses a circle of that radius.
        /// Example: with 5 segments, scale 1 puts the vertices at about 1.236.
        /// </summary>
        public static Mesh CreateCircleMesh(float scale, int segments = 5)
        {
            int vertexCount = segments + 1;
            int indexCount = segments * 3;

            scale /= Mathf.Cos(Mathf.PI / segments);

            Mesh.MeshDataArray mda = Mesh.AllocateWritableMeshData(1);
            Mesh.MeshData data = mda[0];

            data.SetVertexBufferParams(vertexCount,
                                       new UnityEngine.Rendering.VertexAttributeDescriptor(UnityEngine.Rendering.VertexAttribute.Position, UnityEngine.Rendering.VertexAttributeFormat.Float32, 3));
            data.SetIndexBufferParams(indexCount, UnityEngine.Rendering.IndexFormat.UInt32);

            NativeArray<Vector3> vertexData = data.GetVertexData<Vector3>();
            NativeArray<uint> indexData = data.GetIndexData<uint>();

            // Center
            vertexData[0] = Vector3.zero;

            float theta = 2 * Mathf.PI / segments;
            for (int i = 0; i < segments; i++)
            {
                float angleInRadians = i * theta;

                float x = Mathf.Cos(angleInRadians) * scale;
                float y = Mathf.Sin(angleInRadians) * scale;

                vertexData[i + 1] = new Vector3(x, y, 0);
            }

            // Triangles
            int index = 0;
            for (int i = 0; i < segments; i++)
            {
                indexData[index++] = 0;
                indexData[index++] = (uint)(i + 1);
                // The modulo closes the fan: with 5 segments, the last triangle is 0, 5, 1.
                indexData[index++] = (uint)((i + 1) % segments + 1);
            }

            data.subMeshCount = 1;
            data.SetSubMesh(0, new UnityEngine.Rendering.SubMeshDescriptor
            {
                indexCount = indexCount,
                topology = MeshTopology.Triangles,
                vertexCount = vertexCount
            });

            Mesh mesh = new Mesh();
            // A cube centred on the origin with side twice the enlarged radius, which encloses
            // every vertex.
            mesh.bounds = new Bounds(Vector3.zero, new Vector3(scale * 2, scale * 2, scale * 2));
            Mesh.ApplyAndDisposeWritableMeshData(mda, mesh);

            return mesh;
        }

        /// <summary>
        /// Lays size × size vertices evenly over a flat −1 to 1 square, with two triangles per
        /// cell; the index stride is size.
        /// </summary>
        public static Mesh CreateHemiOctahedronMesh(int size)
        {
            Mesh mesh = new Mesh();

            int vertexCount = size * size;
            int indexCount = (size - 1) * (size - 1) * 2 * 3;

            NativeArray<Vector3> vertices = new NativeArray<Vector3>(vertexCount, Allocator.Temp);
            NativeArray<int> indices = new NativeArray<int>(indexCount, Allocator.Temp);

            // Vertices
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    int index = y * size + x;

                    Vector2 uv = new Vector2((float)x / (size - 1), (float)y / (size - 1));
                    Vector3 direction = UVToHemiOctahedron(uv);

                    vertices[index] = new Vector3(-1.0f + 2.0f * uv.x, -1.0f + 2.0f * uv.y, 0.0f);
                }
            }

            for (int y = 0; y < size - 1; y++)
            {
                for (int x = 0; x < size - 1; x++)
                {
                    int index = (y * (size - 1) + x) * 6;

                    indices[index + 0] = (y + 0) * (size + 0) + (x + 0);
                    indices[index + 1] = (y + 0) * (size + 0) + (x + 1);
                    indices[index + 2] = (y + 1) * (size + 0) + (x + 1);

                    indices[index + 3] = (y + 0) * (size + 0) + (x + 0);
                    indices[index + 4] = (y + 1) * (size + 0) + (x + 1);
                    indices[index + 5] = (y + 1) * (size + 0) + (x + 0);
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
        /// Integer division rounds down, so 1023 at Quarter becomes 255. Values not listed return
        /// the full size.
        /// </summary>
        public static int GetTextureSize(ImpostorTextureResolution resolution, int textureSize)
        {
            switch (resolution)
            {
                case ImpostorTextureResolution.Full: return textureSize;
                case ImpostorTextureResolution.Half: return textureSize / 2;
                case ImpostorTextureResolution.Quarter: return textureSize / 4;
            }
            return textureSize;
        }
    }
}

/*
 * Builds and queries view-frustum geometry with Unity.Mathematics. CreateCorners unprojects the
 * eight corners of the clip-space cube through a matrix, Split cuts a slice out of those corners
 * along their near-to-far edges, and ComputeSphere encloses them in a sphere. CreatePlanes
 * extracts six normalized planes from a matrix in Face order, and IntersectThreePlanes solves for
 * the point where three such planes meet. ComputeSphereFrom4Points fits a sphere through four
 * points. Corners and Planes are fixed-size value buffers read through float3 and float4 pointers,
 * so they hold packed floats with no padding.
 */
using Unity.Mathematics;

namespace Drasario.Graphics
{
    public struct GraphicsFrustum
    {
        /// <summary>
        /// Values are the slot order that CreatePlanes writes, so they can index into Planes.
        /// </summary>
        public enum Face
        {
            Left  = 0,
            Right = 1,
            Top   = 2,
            Bottom= 3,
            Near  = 4,
            Far   = 5,
        }

        public const int CornerCount    = 8;
        public const int PlaneCount     = 6;

        /// <summary>
        /// Eight float3 values packed as 24 floats. Indices 0–3 are the near face and 4–7 the far
        /// face, and corner c and corner c + 4 lie on the same edge.
        /// </summary>
        public unsafe struct Corners { public fixed float points[CornerCount * 3]; }

        /// <summary>
        /// Six float4 values (xyz unit normal, w distance) in Face order.
        /// </summary>
        public unsafe struct Planes { public fixed float planes[PlaneCount * 4]; }

        /// <summary>
        /// Clip-space z runs from -1 (near) to +1 (far), so with an inverse view-projection matrix
        /// the outputs are world-space corners. Each face ring goes (-1,-1), (1,-1), (1,1), (-1,1).
        /// </summary>
        public static unsafe Corners CreateCorners(float4x4 matrix) 
        {
            var p0 = math.mul(matrix, new float4(-1.0f, -1.0f, -1.0f, 1.0f));
            var p1 = math.mul(matrix, new float4(1.0f, -1.0f, -1.0f, 1.0f));
            var p2 = math.mul(matrix, new float4(1.0f, 1.0f, -1.0f, 1.0f));
            var p3 = math.mul(matrix, new float4(-1.0f, 1.0f, -1.0f, 1.0f));

            var p4 = math.mul(matrix, new float4(-1.0f, -1.0f, 1.0f, 1.0f));
            var p5 = math.mul(matrix, new float4(1.0f, -1.0f, 1.0f, 1.0f));
            var p6 = math.mul(matrix, new float4(1.0f, 1.0f, 1.0f, 1.0f));
            var p7 = math.mul(matrix, new float4(-1.0f, 1.0f, 1.0f, 1.0f));

            Corners output  = new Corners();
            // Dividing by w is the perspective divide. Casting the fixed buffer to float3* relies
            // on float3 being three packed floats.
            float3* o       = (float3*)output.points; 
            *o              = p0.xyz / p0.w;
            o  [1]          = p1.xyz / p1.w;
            o  [2]          = p2.xyz / p2.w;
            o  [3]          = p3.xyz / p3.w;
            o  [4]          = p4.xyz / p4.w;
            o  [5]          = p5.xyz / p5.w;
            o  [6]          = p6.xyz / p6.w;
            o  [7]          = p7.xyz / p7.w;
            return output;
        }

        /// <summary>
        /// Sub-frustum between the fractions nearRatio and farRatio of each near-to-far corner edge
        /// (0 = near face, 1 = far face), in the same corner order.
        /// </summary>
        public static unsafe Corners Split(ref Corners corners, float nearRatio, float farRatio)
        {
            Corners output = new Corners();
            fixed (float* src = corners.points)
            {
                float3* i = (float3*)src;
                float3* o = (float3*)output.points;
                // Only four iterations, because each one builds a near and a far output from one
                // edge. With nearRatio 0.25 and farRatio 0.5, output corner c sits a quarter of
                // the way along its edge and corner c + 4 sits halfway.
                for (int c = 0; c < 4; ++c)
                {
                    o[c]     = math.lerp(i[c], i[c + 4], nearRatio);
                    o[c + 4] = math.lerp(i[c], i[c + 4], farRatio);
                }
            }
            return output;
        }

        /// <summary>
        /// Sphere (xyz centre, w radius) around the eight corners: centred on their mean, reaching
        /// the farthest one.
        /// </summary>
        public static unsafe float4 ComputeSphere(ref Corners corners)
        {
            fixed (float* src = corners.points)
            {
                float3* p = (float3*)src;
                // The mean is not the centre of the smallest enclosing sphere, so the radius may
                // be larger than the minimum, though every corner is still inside.
                float3 center = 0;
                for (int c = 0; c < CornerCount; ++c) center += p[c];
                center /= CornerCount;
                float radiusSq = 0;
                // Keeps the maximum squared distance, so only one square root is taken.
                for (int c = 0; c < CornerCount; ++c) radiusSq = math.max(radiusSq, math.distancesq(center, p[c]));
                return new float4(center, math.sqrt(radiusSq));
            }
        }

        /// <summary>
        /// Combines row 3 of the matrix with rows 0, 1 and 2 (matrix[c][r] is column c, row r):
        /// Left = r3 + r0, Right = r3 − r0, Top = r3 − r1, Bottom = r3 + r1, Near = r3 + r2, Far =
        /// r3 − r2. The Near/Far pair assumes clip z in [-w, w], as CreateCorners does. Normals
        /// point inward: p is inside when dot(xyz, p) + w ≥ 0 for all six planes.
        /// </summary>
        public static unsafe Planes CreatePlanes(float4x4 matrix) 
        {
            float3 normal;
            float distance;
            Planes output   = new Planes();
            float4* o       = (float4*)output.planes;

            normal.x = matrix[0][3] + matrix[0][0];
            normal.y = matrix[1][3] + matrix[1][0];
            normal.z = matrix[2][3] + matrix[2][0];
            distance = matrix[3][3] + matrix[3][0];
            // Dividing both the normal and the distance by the normal's length makes w a signed
            // distance in world units; a zero-length normal would divide by zero.
            float length = math.length(normal);
            normal /= length;
            distance /= length;
            *o = new float4(normal, distance);

            normal.x = matrix[0][3] - matrix[0][0];
            normal.y = matrix[1][3] - matrix[1][0];
            normal.z = matrix[2][3] - matrix[2][0];
            distance = matrix[3][3] - matrix[3][0];
            length = math.length(normal);
            normal /= length;
            distance /= length;
            o[1] = new float4(normal, distance);

            normal.x = matrix[0][3] - matrix[0][1];
            normal.y = matrix[1][3] - matrix[1][1];
            normal.z = matrix[2][3] - matrix[2][1];
            distance = matrix[3][3] - matrix[3][1];
            length = math.length(normal);
            normal /= length;
            distance /= length;
            o[2] = new float4(normal, distance);

            normal.x = matrix[0][3] + matrix[0][1];
            normal.y = matrix[1][3] + matrix[1][1];
            normal.z = matrix[2][3] + matrix[2][1];
            distance = matrix[3][3] + matrix[3][1];
            length = math.length(normal);
            normal /= length;
            distance /= length;
            o[3] = new float4(normal, distance);

            normal.x = matrix[0][3] + matrix[0][2];
            normal.y = matrix[1][3] + matrix[1][2];
            normal.z = matrix[2][3] + matrix[2][2];
            distance = matrix[3][3] + matrix[3][2];
            length = math.length(normal);
            normal /= length;
            distance /= length;
            o[4] = new float4(normal, distance);

            normal.x = matrix[0][3] - matrix[0][2];
            normal.y = matrix[1][3] - matrix[1][2];
            normal.z = matrix[2][3] - matrix[2][2];
            distance = matrix[3][3] - matrix[3][2];
            length = math.length(normal);
            normal /= length;
            distance /= length;
            o[5] = new float4(normal, distance);
            
            return output;
        }

        /// <summary>
        /// Solves x² + y² + z² + a·x + b·y + c·z + d = 0 through the four points using ratios of
        /// 4×4 determinants. D0 is zero when the points are coplanar, so they must not be. Indexing
        /// float4x4[i] sets column i, which does not matter because a determinant is unchanged by
        /// transposition.
        /// </summary>
        public static unsafe float4 ComputeSphereFrom4Points(float3* points) 
        {
            float4x4 a0 = float4x4.identity;
            for (int i = 0; i < 4; ++i)
            {
                ref float4 a = ref a0[i];
                a[0]         = points[i].x;
                a[1]         = points[i].y;
                a[2]         = points[i].z;
                a[3]         = 1;
            }
            float D0 = math.determinant(a0);

            float4x4 a1 = float4x4.identity;
            for (int i = 0; i < 4; ++i)
            {
                ref float4 a = ref a1[i]; 
                a[0]         = points[i].x * points[i].x + points[i].y * points[i].y + points[i].z * points[i].z;
                a[1]         = points[i].y;
                a[2]         = points[i].z;
                a[3]         = 1;
            }
            float DXX = math.determinant(a1);

            float4x4 a2 = float4x4.identity;
            for (int i = 0; i < 4; ++i)
            {
                ref float4 a = ref a2[i]; 
                a[0]         = points[i].x;
                a[1]         = points[i].x * points[i].x + points[i].y * points[i].y + points[i].z * points[i].z;
                a[2]         = points[i].z;
                a[3]         = 1;
            }
            float DYY = math.determinant(a2);

            float4x4 a3 = float4x4.identity;
            for (int i = 0; i < 4; ++i)
            {
                ref float4   a  = ref a3[i];
                a[0]            = points[i].x;
                a[1]            = points[i].y;
                a[2]            = points[i].x * points[i].x + points[i].y * points[i].y + points[i].z * points[i].z;
                a[3]            = 1;
            }
            float DZZ = math.determinant(a3);

            float4x4 a4 = float4x4.identity;
            for (int i = 0; i < 4; ++i)
            {
                ref float4 a = ref a4[i];
                a[0]         = points[i].x*points[i].x + points[i].y*points[i].y + points[i].z*points[i].z;
                a[1]         = points[i].x;
                a[2]         = points[i].y;
                a[3]         = points[i].z;
            }
            float D = math.determinant(a4);

            // Each centre coordinate is 0.5 × its determinant / D0, with the squared-length column
            // placed where that coordinate's column would be; the radius then follows from r² =
            // |centre|² − D / D0.
            float3 center   = 0.5f * new float3(DXX, DYY, DZZ) / D0;
            float radius    = math.sqrt(center.x * center.x + center.y * center.y + center.z * center.z - D / D0);
            return new float4(center, radius);
        }

        /// <summary>
        /// Treats each float4 as the plane n·x + w = 0, as CreatePlanes produces, and solves the
        /// 3×3 system with cross products over the triple product n0·(n1 × n2). That product is
        /// zero when the normals are linearly dependent, for example when two planes are parallel,
        /// and then no single point exists.
        /// </summary>
        public static float3 IntersectThreePlanes(in float4 p0, in float4 p1, in float4 p2) 
        {
            float3 n0 = p0.xyz;
            float3 n1 = p1.xyz;
            float3 n2 = p2.xyz;
            float invDet = math.dot(math.cross(n0, n1), n2);
            return (math.cross(n2, n1) * p0.w + math.cross(n0, n2) * p1.w - math.cross(n0, n1) * p2.w) * (1.0f / invDet);
        }
    }
}

// Stand-in for Unity Physics (RaycastInput/RaycastHit, ColliderCastInput/ColliderCastHit and the ray
// tests against each collider kind): not the package; brute-force ray tests, exact for spheres, capsules, boxes,
// cylinders, convex planes, triangles, meshes, terrains and compounds.
using System;
using Unity.Entities;
using Unity.Mathematics;

namespace Unity.Physics
{
    public struct RaycastInput
    {
        public float3 Start;
        public float3 End;
        public CollisionFilter Filter;
        public Ray Ray => new Ray(Start, End - Start);
        public override string ToString() => $"RaycastInput {{ Start = {Start}, End = {End}, Filter = {Filter} }}";
    }

    public struct RaycastHit
    {
        public float Fraction { get; set; }
        public float3 Position;
        public float3 SurfaceNormal;
        public int RigidBodyIndex { get; set; }
        public ColliderKey ColliderKey { get; set; }
        public Material Material { get; set; }
        public Entity Entity { get; set; }
        public override string ToString() => $"RaycastHit {{ Fraction = {Fraction}, RigidBodyIndex = {RigidBodyIndex}, ColliderKey = {ColliderKey}, Entity = {Entity}, Position = {Position}, SurfaceNormal = {SurfaceNormal} }}";
    }

    public unsafe struct ColliderCastInput
    {
        public float3 Start;
        public float3 End;
        public quaternion Orientation;
        public float QueryColliderScale;
        internal Collider* m_Collider;
        public Collider* Collider => m_Collider;

        public ColliderCastInput(BlobAssetReference<Collider> collider, float3 start, float3 end, quaternion orientation, float queryColliderScale = 1f)
        {
            m_Collider = collider.IsCreated ? (Collider*)collider.GetUnsafePtr() : null;
            Start = start; End = end; Orientation = orientation; QueryColliderScale = queryColliderScale;
        }

        public ColliderCastInput(BlobAssetReference<Collider> collider, float3 start, float3 end) : this(collider, start, end, quaternion.identity) { }
    }

    public struct ColliderCastHit
    {
        public float Fraction { get; set; }
        public float3 Position;
        public float3 SurfaceNormal;
        public int RigidBodyIndex { get; set; }
        public ColliderKey ColliderKey { get; set; }
        public ColliderKey QueryColliderKey;
        public Material Material { get; set; }
        public Entity Entity { get; set; }
    }

    internal static unsafe class ColliderQueries
    {
        /// <summary>Ray (origin, displacement) in the collider's space: closest hit fraction in [0, 1].</summary>
        internal static bool RayCollider(float3 o, float3 d, CollisionFilter filter, Collider* c, out float fraction, out float3 normal, out ColliderKey key)
        {
            fraction = 1f; normal = default; key = ColliderKey.Empty;
            if (c->m_Type != ColliderType.Compound && !CollisionFilter.IsCollisionEnabled(filter, c->m_Filter)) return false;
            // Cheap rejection by bounds.
            if (!RayAabb(o, d, c->m_LocalAabb, 1f, out _)) return false;
            switch (c->m_Type)
            {
                case ColliderType.Sphere:
                    return RaySphere(o, d, c->m_Center, c->m_Radius, ref fraction, ref normal);
                case ColliderType.Capsule:
                    return RayCapsule(o, d, c->m_Center, c->m_Vec, c->m_Radius, ref fraction, ref normal);
                case ColliderType.Box:
                    return RayOrientedBox(o, d, c->m_Center, c->m_Orientation, c->m_Vec * 0.5f, ref fraction, ref normal);
                case ColliderType.Cylinder:
                    return RayCylinder(o, d, c->m_Center, c->m_Orientation, c->m_Radius, c->m_Height, ref fraction, ref normal);
                case ColliderType.Triangle:
                    return RayTriangle(o, d, c->VerticesPtr[0], c->VerticesPtr[1], c->VerticesPtr[2], ref fraction, ref normal);
                case ColliderType.Quad:
                {
                    bool hit = RayTriangle(o, d, c->VerticesPtr[0], c->VerticesPtr[1], c->VerticesPtr[2], ref fraction, ref normal);
                    hit |= c->m_NumVertices > 3 && RayTriangle(o, d, c->VerticesPtr[0], c->VerticesPtr[2], c->VerticesPtr[3], ref fraction, ref normal);
                    return hit;
                }
                case ColliderType.Convex:
                    return RayPlanes(o, d, c->PlanesPtr, c->m_NumPlanes, ref fraction, ref normal);
                case ColliderType.Mesh:
                {
                    bool hit = false;
                    uint bits = c->NumColliderKeyBits;
                    for (int i = 0; i < c->m_NumTriangles; i++)
                    {
                        var t = c->TrianglesPtr[i];
                        if (RayTriangle(o, d, c->VerticesPtr[t.x], c->VerticesPtr[t.y], c->VerticesPtr[t.z], ref fraction, ref normal))
                        {
                            hit = true;
                            // In this stub the key holds only the triangle's index in the triangle
                            // list, pushed with the collider's key bits; the package builds mesh
                            // keys from section, primitive and polygon indices, so its key values
                            // differ.
                            key = ColliderKey.Empty; key.PushSubKey(bits, (uint)i);
                        }
                    }
                    return hit;
                }
                case ColliderType.Terrain:
                    return RayTerrain(o, d, c, ref fraction, ref normal);
                case ColliderType.Compound:
                {
                    bool hit = false;
                    uint bits = NumBits(c->m_NumChildren);
                    for (int i = 0; i < c->m_NumChildren; i++)
                    {
                        var child = c->ChildrenPtr[i];
                        var inv = math.inverse(child.CompoundFromChild);
                        var lo = math.transform(inv, o);
                        var ld = math.rotate(inv.rot, d);
                        if (RayCollider(lo, ld, filter, child.Collider, out float f, out float3 n, out var k) && f < fraction)
                        {
                            // The child's index goes above the child's own key bits.
                            k.PushSubKey(bits, (uint)i);
                            fraction = f; normal = math.rotate(child.CompoundFromChild.rot, n); key = k; hit = true;
                        }
                    }
                    return hit;
                }
            }
            return false;
        }

        static uint NumBits(int count) { uint bits = 0; while ((1 << (int)bits) < count + 1) bits++; return math.max(bits, 1u); }

        internal static bool RayAabb(float3 o, float3 d, Aabb aabb, float maxFraction, out float tEnter)
        {
            tEnter = 0f;
            float tExit = maxFraction;
            for (int i = 0; i < 3; i++)
            {
                if (math.abs(d[i]) < 1e-12f)
                {
                    if (o[i] < aabb.Min[i] || o[i] > aabb.Max[i]) return false;
                    continue;
                }
                float inv = 1f / d[i];
                float t0 = (aabb.Min[i] - o[i]) * inv, t1 = (aabb.Max[i] - o[i]) * inv;
                if (t0 > t1) { var tmp = t0; t0 = t1; t1 = tmp; }
                tEnter = math.max(tEnter, t0);
                tExit = math.min(tExit, t1);
                if (tEnter > tExit) return false;
            }
            return true;
        }

        static bool RaySphere(float3 o, float3 d, float3 center, float radius, ref float fraction, ref float3 normal)
        {
            var m = o - center;
            float a = math.dot(d, d);
            if (a < 1e-12f) return false;
            float b = math.dot(m, d), cc = math.dot(m, m) - radius * radius;
            if (cc <= 0f) return false; // starts inside: the package reports no hit for a ray starting inside a convex shape
            float disc = b * b - a * cc;
            if (disc < 0f) return false;
            float t = (-b - math.sqrt(disc)) / a;
            if (t < 0f || t >= fraction) return false;
            fraction = t;
            normal = math.normalize(o + d * t - center);
            return true;
        }

        static bool RayCapsule(float3 o, float3 d, float3 v0, float3 v1, float radius, ref float fraction, ref float3 normal)
        {
            var axis = v1 - v0;
            float len2 = math.dot(axis, axis);
            if (len2 < 1e-12f) return RaySphere(o, d, v0, radius, ref fraction, ref normal);
            // Starting inside?
            float s0 = math.saturate(math.dot(o - v0, axis) / len2);
            if (math.lengthsq(o - (v0 + axis * s0)) <= radius * radius) return false;
            bool hit = RaySphere(o, d, v0, radius, ref fraction, ref normal);
            hit |= RaySphere(o, d, v1, radius, ref fraction, ref normal);
            // Infinite cylinder part, limited to the segment.
            var an = axis / math.sqrt(len2);
            var m = o - v0;
            var dp = d - an * math.dot(d, an);
            var mp = m - an * math.dot(m, an);
            float a = math.dot(dp, dp);
            if (a > 1e-12f)
            {
                float b = math.dot(mp, dp), c = math.dot(mp, mp) - radius * radius;
                float disc = b * b - a * c;
                if (disc >= 0f)
                {
                    float t = (-b - math.sqrt(disc)) / a;
                    if (t >= 0f && t < fraction)
                    {
                        var p = o + d * t;
                        float s = math.dot(p - v0, an);
                        if (s >= 0f && s * s <= len2)
                        {
                            fraction = t;
                            normal = math.normalize(p - (v0 + an * s));
                            hit = true;
                        }
                    }
                }
            }
            return hit;
        }

        static bool RayOrientedBox(float3 o, float3 d, float3 center, quaternion orientation, float3 half, ref float fraction, ref float3 normal)
        {
            var inv = math.inverse(orientation);
            var lo = math.rotate(inv, o - center);
            var ld = math.rotate(inv, d);
            if (math.all(math.abs(lo) <= half)) return false;
            float tEnter = 0f, tExit = fraction;
            int axis = -1; float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (math.abs(ld[i]) < 1e-12f)
                {
                    if (lo[i] < -half[i] || lo[i] > half[i]) return false;
                    continue;
                }
                float invD = 1f / ld[i];
                float t0 = (-half[i] - lo[i]) * invD, t1 = (half[i] - lo[i]) * invD;
                float s = -1f;
                if (t0 > t1) { var tmp = t0; t0 = t1; t1 = tmp; s = 1f; }
                if (t0 > tEnter) { tEnter = t0; axis = i; sign = s; }
                tExit = math.min(tExit, t1);
                if (tEnter > tExit) return false;
            }
            if (axis < 0 || tEnter >= fraction) return false;
            fraction = tEnter;
            var n = float3.zero; n[axis] = sign;
            normal = math.rotate(orientation, n);
            return true;
        }

        static bool RayCylinder(float3 o, float3 d, float3 center, quaternion orientation, float radius, float height, ref float fraction, ref float3 normal)
        {
            // Local z is the cylinder's axis.
            var inv = math.inverse(orientation);
            var lo = math.rotate(inv, o - center);
            var ld = math.rotate(inv, d);
            float hh = height * 0.5f;
            if (math.abs(lo.z) <= hh && math.lengthsq(lo.xy) <= radius * radius) return false;
            bool hit = false;
            float best = fraction; float3 bestN = default;
            float a = math.dot(ld.xy, ld.xy);
            if (a > 1e-12f)
            {
                float b = math.dot(lo.xy, ld.xy), c = math.dot(lo.xy, lo.xy) - radius * radius;
                float disc = b * b - a * c;
                if (disc >= 0f)
                {
                    float t = (-b - math.sqrt(disc)) / a;
                    if (t >= 0f && t < best)
                    {
                        var p = lo + ld * t;
                        if (math.abs(p.z) <= hh) { best = t; bestN = new float3(math.normalize(p.xy), 0f); hit = true; }
                    }
                }
            }
            if (math.abs(ld.z) > 1e-12f)
            {
                for (int s = -1; s <= 1; s += 2)
                {
                    float t = (s * hh - lo.z) / ld.z;
                    if (t >= 0f && t < best)
                    {
                        var p = lo + ld * t;
                        if (math.lengthsq(p.xy) <= radius * radius && math.sign(lo.z - s * hh) == s) { best = t; bestN = new float3(0f, 0f, s); hit = true; }
                    }
                }
            }
            if (!hit) return false;
            fraction = best;
            normal = math.rotate(orientation, bestN);
            return true;
        }

        static bool RayPlanes(float3 o, float3 d, Plane* planes, int count, ref float fraction, ref float3 normal)
        {
            float tEnter = 0f, tExit = fraction; int enterPlane = -1;
            for (int i = 0; i < count; i++)
            {
                float dist = planes[i].SignedDistanceToPoint(o);
                float denom = math.dot(planes[i].Normal, d);
                if (math.abs(denom) < 1e-12f)
                {
                    if (dist > 0f) return false;
                    continue;
                }
                float t = -dist / denom;
                if (denom < 0f) { if (t > tEnter) { tEnter = t; enterPlane = i; } }
                else tExit = math.min(tExit, t);
                if (tEnter > tExit) return false;
            }
            if (enterPlane < 0 || tEnter >= fraction) return false;
            fraction = tEnter;
            normal = planes[enterPlane].Normal;
            return true;
        }

        /// <summary>Möller–Trumbore, both faces.</summary>
        internal static bool RayTriangle(float3 o, float3 d, float3 a, float3 b, float3 c, ref float fraction, ref float3 normal)
        {
            var e1 = b - a; var e2 = c - a;
            var p = math.cross(d, e2);
            float det = math.dot(e1, p);
            if (math.abs(det) < 1e-12f) return false;
            float invDet = 1f / det;
            var s = o - a;
            float u = math.dot(s, p) * invDet;
            if (u < 0f || u > 1f) return false;
            var q = math.cross(s, e1);
            float v = math.dot(d, q) * invDet;
            if (v < 0f || u + v > 1f) return false;
            float t = math.dot(e2, q) * invDet;
            if (t < 0f || t >= fraction) return false;
            fraction = t;
            var n = math.normalizesafe(math.cross(e1, e2));
            normal = math.dot(n, d) > 0f ? -n : n;
            return true;
        }

        static bool RayTerrain(float3 o, float3 d, Collider* c, ref float fraction, ref float3 normal)
        {
            var size = c->m_Size; var scale = c->m_Vec; var h = c->HeightsPtr;
            var e = o + d;
            // Cells under the ray's footprint.
            float2 lo = math.min(o.xz, e.xz) / scale.xz, hi = math.max(o.xz, e.xz) / scale.xz;
            int x0 = math.max(0, (int)math.floor(lo.x)), z0 = math.max(0, (int)math.floor(lo.y));
            int x1 = math.min(size.x - 2, (int)math.floor(hi.x)), z1 = math.min(size.y - 2, (int)math.floor(hi.y));
            bool hit = false;
            for (int z = z0; z <= z1; z++)
                for (int x = x0; x <= x1; x++)
                {
                    float3 p00 = new float3(x * scale.x, h[x + z * size.x] * scale.y, z * scale.z);
                    float3 p10 = new float3((x + 1) * scale.x, h[x + 1 + z * size.x] * scale.y, z * scale.z);
                    float3 p01 = new float3(x * scale.x, h[x + (z + 1) * size.x] * scale.y, (z + 1) * scale.z);
                    float3 p11 = new float3((x + 1) * scale.x, h[x + 1 + (z + 1) * size.x] * scale.y, (z + 1) * scale.z);
                    hit |= RayTriangle(o, d, p00, p01, p11, ref fraction, ref normal);
                    hit |= RayTriangle(o, d, p00, p11, p10, ref fraction, ref normal);
                }
            if (hit && normal.y < 0f) normal = -normal;
            return hit;
        }
    }
}

// Stand-in for the Unity engine (UnityEngine.Collider and its kinds Box/Sphere/Capsule/Mesh/Terrain, PhysicsMaterial):
// not the engine; shapes that hold their settings and answer bounds, closest points and ray
// tests in the world pose of their transform.
using System;

namespace UnityEngine
{
    public class PhysicsMaterial : Object
    {
        public PhysicsMaterial() { }
        public PhysicsMaterial(string name) { this.name = name; }
    }

    public class Collider : Component
    {
        bool m_Enabled = true;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }
        /// <summary>
        /// Reading material returns the shared material itself, creating one only when none is set;
        /// Unity instead hands back a copy of the shared material owned by this collider.
        /// </summary>
        public PhysicsMaterial material { get => sharedMaterial ??= new PhysicsMaterial(); set => sharedMaterial = value; }
        public Rigidbody attachedRigidbody => gameObject != null ? gameObject.GetComponentInParent<Rigidbody>() : null;

        /// <summary>World bounds of the shape.</summary>
        public virtual Bounds bounds
        {
            get
            {
                var p = transform != null ? transform.position : Vector3.zero;
                return new Bounds(p, Vector3.zero);
            }
        }

        public Vector3 ClosestPointOnBounds(Vector3 position)
        {
            return bounds.ClosestPoint(position);
        }

        /// <summary>
        /// Kinds that do not override this (capsule, mesh, terrain) answer with the nearest point
        /// on their world bounds box, not on the shape; Unity gives the exact point on capsules and
        /// convex meshes.
        /// </summary>
        public virtual Vector3 ClosestPoint(Vector3 position) => ClosestPointOnBounds(position);

        /// <summary>A ray against this collider alone.</summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!enabled || !Physics.IsLive(this)) return false;
            var dir = ray.direction.normalized;
            if (!RaycastShape(ray.origin, dir, maxDistance, 0f, out float dist, out Vector3 normal)) return false;
            hitInfo = new RaycastHit(this, ray.origin + dir * dist, normal, dist);
            return true;
        }

        /// <summary>Ray (unit direction) against the shape grown by radius: distance and normal of the first hit.</summary>
        internal virtual bool RaycastShape(Vector3 origin, Vector3 direction, float maxDistance, float radius, out float distance, out Vector3 normal)
        {
            distance = 0f; normal = Vector3.zero;
            return false;
        }

        internal Matrix4x4 LocalToWorld => transform != null ? transform.localToWorldMatrix : Matrix4x4.identity;
        internal Vector3 LossyScale => transform != null ? transform.lossyScale : Vector3.one;

        internal static Bounds TransformBounds(Matrix4x4 m, Vector3 center, Vector3 size)
        {
            var c = m.MultiplyPoint3x4(center);
            var e = size * 0.5f;
            var ax = m.MultiplyVector(new Vector3(e.x, 0, 0));
            var ay = m.MultiplyVector(new Vector3(0, e.y, 0));
            var az = m.MultiplyVector(new Vector3(0, 0, e.z));
            var ext = new Vector3(Mathf.Abs(ax.x) + Mathf.Abs(ay.x) + Mathf.Abs(az.x), Mathf.Abs(ax.y) + Mathf.Abs(ay.y) + Mathf.Abs(az.y), Mathf.Abs(ax.z) + Mathf.Abs(ay.z) + Mathf.Abs(az.z));
            return new Bounds(c, ext * 2f);
        }

        internal static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, float maxDistance, out float t, out Vector3 n)
        {
            t = 0f; n = Vector3.zero;
            var m = o - c;
            float b = Vector3.Dot(m, d), cc = Vector3.Dot(m, m) - r * r;
            if (cc <= 0f) return false;
            float disc = b * b - cc;
            if (disc < 0f) return false;
            t = -b - Mathf.Sqrt(disc);
            if (t < 0f || t > maxDistance) return false;
            n = (o + d * t - c).normalized;
            return true;
        }

        internal static bool RayCapsule(Vector3 o, Vector3 d, Vector3 p0, Vector3 p1, float r, float maxDistance, out float t, out Vector3 n)
        {
            t = float.MaxValue; n = Vector3.zero;
            bool hit = false;
            if (RaySphere(o, d, p0, r, maxDistance, out var t0, out var n0) && t0 < t) { t = t0; n = n0; hit = true; }
            if (RaySphere(o, d, p1, r, maxDistance, out var t1, out var n1) && t1 < t) { t = t1; n = n1; hit = true; }
            var axis = p1 - p0;
            float len = axis.magnitude;
            if (len > 1e-6f)
            {
                var an = axis / len;
                var m = o - p0;
                var dp = d - an * Vector3.Dot(d, an);
                var mp = m - an * Vector3.Dot(m, an);
                float a = Vector3.Dot(dp, dp);
                if (a > 1e-12f)
                {
                    float b = Vector3.Dot(mp, dp), c = Vector3.Dot(mp, mp) - r * r;
                    float disc = b * b - a * c;
                    if (c > 0f && disc >= 0f)
                    {
                        float tc = (-b - Mathf.Sqrt(disc)) / a;
                        var p = o + d * tc;
                        float s = Vector3.Dot(p - p0, an);
                        if (tc >= 0f && tc <= maxDistance && s >= 0f && s <= len && tc < t) { t = tc; n = (p - (p0 + an * s)).normalized; hit = true; }
                    }
                }
            }
            return hit;
        }

        /// <summary>Slab test in the box's frame; the box is grown by radius on each face (corners stay square).</summary>
        internal static bool RayBox(Vector3 o, Vector3 d, Matrix4x4 localToWorld, Vector3 center, Vector3 size, float radius, float maxDistance, out float t, out Vector3 n)
        {
            t = 0f; n = Vector3.zero;
            var inv = localToWorld.inverse;
            var lo = inv.MultiplyPoint3x4(o) - center;
            var ldRaw = inv.MultiplyVector(d);
            float scaleAlong = ldRaw.magnitude;
            if (scaleAlong < 1e-12f) return false;
            var ld = ldRaw;
            var scale = localToWorld.lossyScale;
            var half = size * 0.5f + new Vector3(radius / Mathf.Max(Mathf.Abs(scale.x), 1e-6f), radius / Mathf.Max(Mathf.Abs(scale.y), 1e-6f), radius / Mathf.Max(Mathf.Abs(scale.z), 1e-6f));
            if (Mathf.Abs(lo.x) <= half.x && Mathf.Abs(lo.y) <= half.y && Mathf.Abs(lo.z) <= half.z) return false;
            float tEnter = 0f, tExit = float.MaxValue; int axis = -1; float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(ld[i]) < 1e-12f)
                {
                    if (lo[i] < -half[i] || lo[i] > half[i]) return false;
                    continue;
                }
                float invD = 1f / ld[i];
                float t0 = (-half[i] - lo[i]) * invD, t1 = (half[i] - lo[i]) * invD;
                float s = -1f;
                if (t0 > t1) { var tmp = t0; t0 = t1; t1 = tmp; s = 1f; }
                if (t0 > tEnter) { tEnter = t0; axis = i; sign = s; }
                tExit = Mathf.Min(tExit, t1);
                if (tEnter > tExit) return false;
            }
            // The local parameter is the world one (the direction was only transformed, not normalised).
            if (axis < 0 || tEnter > maxDistance) return false;
            t = tEnter;
            var ln = Vector3.zero; ln[axis] = sign;
            n = localToWorld.inverse.transpose.MultiplyVector(ln).normalized;
            return true;
        }

        /// <summary>
        /// Triangles are hit from either side, with the normal turned to face the ray; by default
        /// Unity skips back faces of mesh colliders.
        /// </summary>
        internal static bool RayTriangle(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c, float maxDistance, out float t, out Vector3 n)
        {
            t = 0f; n = Vector3.zero;
            var e1 = b - a; var e2 = c - a;
            var p = Vector3.Cross(d, e2);
            float det = Vector3.Dot(e1, p);
            if (Mathf.Abs(det) < 1e-12f) return false;
            float invDet = 1f / det;
            var s = o - a;
            float u = Vector3.Dot(s, p) * invDet;
            if (u < 0f || u > 1f) return false;
            var q = Vector3.Cross(s, e1);
            float v = Vector3.Dot(d, q) * invDet;
            if (v < 0f || u + v > 1f) return false;
            t = Vector3.Dot(e2, q) * invDet;
            if (t < 0f || t > maxDistance) return false;
            n = Vector3.Cross(e1, e2).normalized;
            if (Vector3.Dot(n, d) > 0f) n = -n;
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => TransformBounds(LocalToWorld, center, size);

        public override Vector3 ClosestPoint(Vector3 position)
        {
            var m = LocalToWorld;
            var local = m.inverse.MultiplyPoint3x4(position) - center;
            var h = size * 0.5f;
            local = new Vector3(Mathf.Clamp(local.x, -h.x, h.x), Mathf.Clamp(local.y, -h.y, h.y), Mathf.Clamp(local.z, -h.z, h.z));
            return m.MultiplyPoint3x4(local + center);
        }

        internal override bool RaycastShape(Vector3 origin, Vector3 direction, float maxDistance, float radius, out float distance, out Vector3 normal) =>
            RayBox(origin, direction, LocalToWorld, center, size, radius, maxDistance, out distance, out normal);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal float WorldRadius { get { var s = LossyScale; return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))); } }
        internal Vector3 WorldCenter => LocalToWorld.MultiplyPoint3x4(center);
        public override Bounds bounds => new Bounds(WorldCenter, Vector3.one * (2f * WorldRadius));

        public override Vector3 ClosestPoint(Vector3 position)
        {
            var c = WorldCenter; var d = position - c;
            return d.magnitude <= WorldRadius ? position : c + d.normalized * WorldRadius;
        }

        internal override bool RaycastShape(Vector3 origin, Vector3 direction, float maxDistance, float radius, out float distance, out Vector3 normal) =>
            RaySphere(origin, direction, WorldCenter, WorldRadius + radius, maxDistance, out distance, out normal);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>0, 1 or 2: the capsule's axis is local X, Y or Z.</summary>
        public int direction { get; set; } = 1;

        internal void WorldSegment(out Vector3 p0, out Vector3 p1, out float r)
        {
            var s = LossyScale;
            float axisScale = Mathf.Abs(s[direction]);
            float radialScale = Mathf.Max(Mathf.Abs(s[(direction + 1) % 3]), Mathf.Abs(s[(direction + 2) % 3]));
            r = radius * radialScale;
            float halfSegment = Mathf.Max(0f, height * axisScale * 0.5f - r);
            var axisLocal = Vector3.zero; axisLocal[direction] = 1f;
            var m = LocalToWorld;
            var c = m.MultiplyPoint3x4(center);
            var axis = m.MultiplyVector(axisLocal).normalized;
            p0 = c - axis * halfSegment; p1 = c + axis * halfSegment;
        }

        public override Bounds bounds
        {
            get
            {
                WorldSegment(out var p0, out var p1, out var r);
                var b = new Bounds(p0, Vector3.one * (2f * r));
                b.Encapsulate(new Bounds(p1, Vector3.one * (2f * r)));
                return b;
            }
        }

        internal override bool RaycastShape(Vector3 origin, Vector3 direction, float maxDistance, float radius, out float distance, out Vector3 normal)
        {
            WorldSegment(out var p0, out var p1, out var r);
            return RayCapsule(origin, direction, p0, p1, r + radius, maxDistance, out distance, out normal);
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }

        public override Bounds bounds => sharedMesh != null ? TransformBounds(LocalToWorld, sharedMesh.bounds.center, sharedMesh.bounds.size) : base.bounds;

        /// <summary>Exact for rays; a sweep (radius > 0) is tested as a ray against the mesh's bounds grown by the radius.</summary>
        internal override bool RaycastShape(Vector3 origin, Vector3 direction, float maxDistance, float radius, out float distance, out Vector3 normal)
        {
            distance = 0f; normal = Vector3.zero;
            if (sharedMesh == null) return false;
            var m = LocalToWorld;
            // A convex mesh is tested as its bounds box, not its hull, so a ray can hit empty
            // space inside the box; Unity tests the convex hull.
            if (radius > 0f || convex)
                return RayBox(origin, direction, m, sharedMesh.bounds.center, sharedMesh.bounds.size, radius, maxDistance, out distance, out normal);
            var v = sharedMesh.vertices;
            var tris = sharedMesh.triangles;
            var w = new Vector3[v.Length];
            for (int i = 0; i < v.Length; i++) w[i] = m.MultiplyPoint3x4(v[i]);
            bool hit = false; float best = maxDistance;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                if (RayTriangle(origin, direction, w[tris[i]], w[tris[i + 1]], w[tris[i + 2]], best, out var t, out var n))
                {
                    best = t; distance = t; normal = n; hit = true;
                }
            }
            return hit;
        }
    }

    /// <summary>The terrain's collider; its heights are the terrain's, which this stand-in does not read.</summary>
    public class TerrainCollider : Collider { }
}

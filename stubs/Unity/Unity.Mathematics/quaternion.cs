// Stand-in for Unity.Mathematics (quaternion): not the package; the members the game calls, with the same arithmetic, written for this build.
#pragma warning disable CS8981 // the package's type names are lower-case
using System;

namespace Unity.Mathematics
{
    [Serializable]
    public partial struct quaternion : IEquatable<quaternion>, IFormattable
    {
        public float4 value;
        public static readonly quaternion identity = new quaternion(0f, 0f, 0f, 1f);

        public quaternion(float x, float y, float z, float w) { value = new float4(x, y, z, w); }
        public quaternion(float4 value) { this.value = value; }
        public quaternion(float4x4 m) : this(new float3x3(m)) { }
        /// <summary>
        /// The package builds this quaternion without branches, choosing components through sign
        /// masks taken from the matrix diagonal, while this stub branches on the trace and then on
        /// the largest diagonal entry. Both normalize at the end, but the different operations mean
        /// the last bits of the result can differ from the package's.
        /// </summary>
        public quaternion(float3x3 m)
        {
            float3 u = m.c0, v = m.c1, w = m.c2;
            float trace = u.x + v.y + w.z;
            if (trace > 0f)
            {
                float s = MathF.Sqrt(trace + 1f) * 2f;
                value = new float4((v.z - w.y) / s, (w.x - u.z) / s, (u.y - v.x) / s, 0.25f * s);
            }
            else if (u.x > v.y && u.x > w.z)
            {
                float s = MathF.Sqrt(1f + u.x - v.y - w.z) * 2f;
                value = new float4(0.25f * s, (v.x + u.y) / s, (w.x + u.z) / s, (v.z - w.y) / s);
            }
            else if (v.y > w.z)
            {
                float s = MathF.Sqrt(1f + v.y - u.x - w.z) * 2f;
                value = new float4((v.x + u.y) / s, 0.25f * s, (w.y + v.z) / s, (w.x - u.z) / s);
            }
            else
            {
                float s = MathF.Sqrt(1f + w.z - u.x - v.y) * 2f;
                value = new float4((w.x + u.z) / s, (w.y + v.z) / s, 0.25f * s, (u.y - v.x) / s);
            }
            value = math.normalize(value);
        }

        public static implicit operator quaternion(float4 v) { return new quaternion(v); }

        public static quaternion AxisAngle(float3 axis, float angle)
        {
            math.sincos(0.5f * angle, out float s, out float c);
            return new quaternion(new float4(axis * s, c));
        }
        public static quaternion RotateX(float angle) { math.sincos(0.5f * angle, out float s, out float c); return new quaternion(s, 0f, 0f, c); }
        public static quaternion RotateY(float angle) { math.sincos(0.5f * angle, out float s, out float c); return new quaternion(0f, s, 0f, c); }
        public static quaternion RotateZ(float angle) { math.sincos(0.5f * angle, out float s, out float c); return new quaternion(0f, 0f, s, c); }

        // EulerABC: rotate about A first, then B, then C (q = C * B * A).
        public static quaternion EulerXYZ(float3 xyz) { return math.mul(RotateZ(xyz.z), math.mul(RotateY(xyz.y), RotateX(xyz.x))); }
        public static quaternion EulerXZY(float3 xyz) { return math.mul(RotateY(xyz.y), math.mul(RotateZ(xyz.z), RotateX(xyz.x))); }
        public static quaternion EulerYXZ(float3 xyz) { return math.mul(RotateZ(xyz.z), math.mul(RotateX(xyz.x), RotateY(xyz.y))); }
        public static quaternion EulerYZX(float3 xyz) { return math.mul(RotateX(xyz.x), math.mul(RotateZ(xyz.z), RotateY(xyz.y))); }
        public static quaternion EulerZXY(float3 xyz) { return math.mul(RotateY(xyz.y), math.mul(RotateX(xyz.x), RotateZ(xyz.z))); }
        public static quaternion EulerZYX(float3 xyz) { return math.mul(RotateX(xyz.x), math.mul(RotateY(xyz.y), RotateZ(xyz.z))); }
        public static quaternion EulerXYZ(float x, float y, float z) { return EulerXYZ(new float3(x, y, z)); }
        public static quaternion EulerXZY(float x, float y, float z) { return EulerXZY(new float3(x, y, z)); }
        public static quaternion EulerYXZ(float x, float y, float z) { return EulerYXZ(new float3(x, y, z)); }
        public static quaternion EulerYZX(float x, float y, float z) { return EulerYZX(new float3(x, y, z)); }
        public static quaternion EulerZXY(float x, float y, float z) { return EulerZXY(new float3(x, y, z)); }
        public static quaternion EulerZYX(float x, float y, float z) { return EulerZYX(new float3(x, y, z)); }
        public static quaternion Euler(float3 xyz, math.RotationOrder order = math.RotationOrder.ZXY)
        {
            switch (order)
            {
                case math.RotationOrder.XYZ: return EulerXYZ(xyz);
                case math.RotationOrder.XZY: return EulerXZY(xyz);
                case math.RotationOrder.YXZ: return EulerYXZ(xyz);
                case math.RotationOrder.YZX: return EulerYZX(xyz);
                case math.RotationOrder.ZXY: return EulerZXY(xyz);
                case math.RotationOrder.ZYX: return EulerZYX(xyz);
                default: return identity;
            }
        }
        public static quaternion Euler(float x, float y, float z, math.RotationOrder order = math.RotationOrder.Default) { return Euler(new float3(x, y, z), order); }

        /// <summary>Rotation whose forward is <paramref name="forward"/> and up is towards <paramref name="up"/>; both unit length.</summary>
        public static quaternion LookRotation(float3 forward, float3 up)
        {
            float3 t = math.normalize(math.cross(up, forward));
            return new quaternion(new float3x3(t, math.cross(forward, t), forward));
        }
        public static quaternion LookRotationSafe(float3 forward, float3 up)
        {
            float forwardLengthSq = math.dot(forward, forward);
            float upLengthSq = math.dot(up, up);
            forward *= math.rsqrt(forwardLengthSq);
            up *= math.rsqrt(upLengthSq);
            float3 t = math.cross(up, forward);
            float tLengthSq = math.dot(t, t);
            t *= math.rsqrt(tLengthSq);
            float mn = math.min(math.min(forwardLengthSq, upLengthSq), tLengthSq);
            float mx = math.max(math.max(forwardLengthSq, upLengthSq), tLengthSq);
            bool accept = mn > 1e-35f && mx < 1e35f && math.isfinite(forwardLengthSq) && math.isfinite(upLengthSq) && math.isfinite(tLengthSq);
            return accept ? new quaternion(new float3x3(t, math.cross(forward, t), forward)) : identity;
        }

        public bool Equals(quaternion x) { return value.x == x.value.x && value.y == x.value.y && value.z == x.value.z && value.w == x.value.w; }
        public override bool Equals(object x) { return x is quaternion q && Equals(q); }
        public override int GetHashCode() { return (int)math.hash(value); }
        public override string ToString() { return string.Format("quaternion({0}f, {1}f, {2}f, {3}f)", value.x, value.y, value.z, value.w); }
        public string ToString(string format, IFormatProvider formatProvider) { return string.Format("quaternion({0}f, {1}f, {2}f, {3}f)", value.x.ToString(format, formatProvider), value.y.ToString(format, formatProvider), value.z.ToString(format, formatProvider), value.w.ToString(format, formatProvider)); }
    }

    public partial struct float3x3
    {
        public float3x3(quaternion q)
        {
            float4 v = q.value;
            float x2 = v.x + v.x, y2 = v.y + v.y, z2 = v.z + v.z;
            float xx = v.x * x2, yy = v.y * y2, zz = v.z * z2, xy = v.x * y2, xz = v.x * z2, yz = v.y * z2;
            float wx = v.w * x2, wy = v.w * y2, wz = v.w * z2;
            c0 = new float3(1f - (yy + zz), xy + wz, xz - wy);
            c1 = new float3(xy - wz, 1f - (xx + zz), yz + wx);
            c2 = new float3(xz + wy, yz - wx, 1f - (xx + yy));
        }
        public float3x3(float4x4 f4x4) { c0 = f4x4.c0.xyz; c1 = f4x4.c1.xyz; c2 = f4x4.c2.xyz; }
        public static float3x3 AxisAngle(float3 axis, float angle) { return new float3x3(quaternion.AxisAngle(axis, angle)); }
        public static float3x3 EulerXYZ(float3 xyz) { return new float3x3(quaternion.EulerXYZ(xyz)); }
        public static float3x3 EulerXZY(float3 xyz) { return new float3x3(quaternion.EulerXZY(xyz)); }
        public static float3x3 EulerYXZ(float3 xyz) { return new float3x3(quaternion.EulerYXZ(xyz)); }
        public static float3x3 EulerYZX(float3 xyz) { return new float3x3(quaternion.EulerYZX(xyz)); }
        public static float3x3 EulerZXY(float3 xyz) { return new float3x3(quaternion.EulerZXY(xyz)); }
        public static float3x3 EulerZYX(float3 xyz) { return new float3x3(quaternion.EulerZYX(xyz)); }
        public static float3x3 Euler(float3 xyz, math.RotationOrder order = math.RotationOrder.Default) { return new float3x3(quaternion.Euler(xyz, order)); }
        public static float3x3 Euler(float x, float y, float z, math.RotationOrder order = math.RotationOrder.Default) { return Euler(new float3(x, y, z), order); }
        public static float3x3 RotateX(float angle) { return new float3x3(quaternion.RotateX(angle)); }
        public static float3x3 RotateY(float angle) { return new float3x3(quaternion.RotateY(angle)); }
        public static float3x3 RotateZ(float angle) { return new float3x3(quaternion.RotateZ(angle)); }
        public static float3x3 Scale(float s) { return new float3x3(s, 0f, 0f, 0f, s, 0f, 0f, 0f, s); }
        public static float3x3 Scale(float3 v) { return new float3x3(v.x, 0f, 0f, 0f, v.y, 0f, 0f, 0f, v.z); }
        public static float3x3 LookRotation(float3 forward, float3 up) { float3 t = math.normalize(math.cross(up, forward)); return new float3x3(t, math.cross(forward, t), forward); }
        /// <summary>
        /// The package builds this matrix directly from t, cross(forward, t) and forward, and
        /// returns the identity matrix when the input is rejected. This stub goes through
        /// quaternion.LookRotationSafe and converts back, so an accepted result picks up extra
        /// rounding from the round trip.
        /// </summary>
        public static float3x3 LookRotationSafe(float3 forward, float3 up) { return new float3x3(quaternion.LookRotationSafe(forward, up)); }
    }

    public partial struct float4x4
    {
        public float4x4(float3x3 rotation, float3 translation)
        {
            c0 = new float4(rotation.c0, 0f); c1 = new float4(rotation.c1, 0f); c2 = new float4(rotation.c2, 0f); c3 = new float4(translation, 1f);
        }
        public float4x4(quaternion rotation, float3 translation) : this(new float3x3(rotation), translation) { }
        public float4x4(RigidTransform transform) : this(transform.rot, transform.pos) { }
        public static float4x4 AxisAngle(float3 axis, float angle) { return new float4x4(quaternion.AxisAngle(axis, angle), float3.zero); }
        public static float4x4 EulerXYZ(float3 xyz) { return new float4x4(quaternion.EulerXYZ(xyz), float3.zero); }
        public static float4x4 Euler(float3 xyz, math.RotationOrder order = math.RotationOrder.Default) { return new float4x4(quaternion.Euler(xyz, order), float3.zero); }
        public static float4x4 RotateX(float angle) { return new float4x4(quaternion.RotateX(angle), float3.zero); }
        public static float4x4 RotateY(float angle) { return new float4x4(quaternion.RotateY(angle), float3.zero); }
        public static float4x4 RotateZ(float angle) { return new float4x4(quaternion.RotateZ(angle), float3.zero); }
        public static float4x4 Scale(float s) { return Scale(new float3(s, s, s)); }
        public static float4x4 Scale(float x, float y, float z) { return Scale(new float3(x, y, z)); }
        public static float4x4 Scale(float3 s) { return new float4x4(new float4(s.x, 0f, 0f, 0f), new float4(0f, s.y, 0f, 0f), new float4(0f, 0f, s.z, 0f), new float4(0f, 0f, 0f, 1f)); }
        public static float4x4 Translate(float3 v) { return new float4x4(new float4(1f, 0f, 0f, 0f), new float4(0f, 1f, 0f, 0f), new float4(0f, 0f, 1f, 0f), new float4(v, 1f)); }
        public static float4x4 TRS(float3 translation, quaternion rotation, float3 scale)
        {
            float3x3 r = new float3x3(rotation);
            return new float4x4(new float4(r.c0 * scale.x, 0f), new float4(r.c1 * scale.y, 0f), new float4(r.c2 * scale.z, 0f), new float4(translation, 1f));
        }
        public static float4x4 OrthoOffCenter(float left, float right, float bottom, float top, float near, float far)
        {
            float rcpdx = 1f / (right - left), rcpdy = 1f / (top - bottom), rcpdz = 1f / (far - near);
            return new float4x4(
                2f * rcpdx, 0f, 0f, -(right + left) * rcpdx,
                0f, 2f * rcpdy, 0f, -(top + bottom) * rcpdy,
                0f, 0f, -2f * rcpdz, -(far + near) * rcpdz,
                0f, 0f, 0f, 1f);
        }
    }

    [Serializable]
    public struct RigidTransform
    {
        public quaternion rot;
        public float3 pos;
        public static readonly RigidTransform identity = new RigidTransform(quaternion.identity, float3.zero);
        public RigidTransform(quaternion rotation, float3 translation) { rot = rotation; pos = translation; }
        public RigidTransform(float3x3 rotation, float3 translation) { rot = new quaternion(rotation); pos = translation; }
        public RigidTransform(float4x4 transform) { rot = new quaternion(transform); pos = transform.c3.xyz; }
        public static RigidTransform AxisAngle(float3 axis, float angle) { return new RigidTransform(quaternion.AxisAngle(axis, angle), float3.zero); }
        public static RigidTransform Translate(float3 vector) { return new RigidTransform(quaternion.identity, vector); }
        public static RigidTransform EulerXYZ(float3 xyz) { return new RigidTransform(quaternion.EulerXYZ(xyz), float3.zero); }
        /// <summary>
        /// The package prints a RigidTransform as two bare component lists with f suffixes and no
        /// type names. This stub joins the quaternion and float3 ToString results, giving text such
        /// as "RigidTransform(quaternion(0f, 0f, 0f, 1f), …)".
        /// </summary>
        public override string ToString() { return "RigidTransform(" + rot + ", " + pos + ")"; }
    }
}

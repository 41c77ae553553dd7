// Stand-in for Unity.Mathematics.Geometry (MinMaxAABB): not the package; an axis-aligned box given by its corners.
using System;

namespace Unity.Mathematics.Geometry
{
    [Serializable]
    public struct MinMaxAABB : IEquatable<MinMaxAABB>
    {
        public float3 Min;
        public float3 Max;
        public MinMaxAABB(float3 min, float3 max) { Min = min; Max = max; }
        public float3 Center => (Min + Max) * 0.5f;
        public float3 Extents => Max - Min;
        public bool IsValid => math.all(Min <= Max);
        public bool Contains(float3 point) { return math.all(point >= Min & point <= Max); }
        public void Encapsulate(float3 point) { Min = math.min(Min, point); Max = math.max(Max, point); }
        public bool Equals(MinMaxAABB other) { return Min.Equals(other.Min) && Max.Equals(other.Max); }
        public override bool Equals(object obj) { return obj is MinMaxAABB o && Equals(o); }
        public override int GetHashCode() { return Min.GetHashCode() * 397 ^ Max.GetHashCode(); }
    }
}

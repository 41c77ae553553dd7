// Stand-in for Unity Entities (Unity.Entities.Hash128): not the package; a 128-bit value used as a key.
using System;
using Unity.Mathematics;

namespace Unity.Entities
{
    public struct Hash128 : IEquatable<Hash128>, IComparable<Hash128>
    {
        public uint4 Value;

        public Hash128(uint4 value) { Value = value; }
        public Hash128(uint x, uint y, uint z, uint w) { Value = new uint4(x, y, z, w); }

        public bool IsValid => !Value.Equals(default(uint4));

        public bool Equals(Hash128 other) => Value.Equals(other.Value);
        public override bool Equals(object obj) => obj is Hash128 h && Equals(h);
        public override int GetHashCode() => Value.GetHashCode();
        public int CompareTo(Hash128 other)
        {
            if (Value.w != other.Value.w) return Value.w < other.Value.w ? -1 : 1;
            if (Value.z != other.Value.z) return Value.z < other.Value.z ? -1 : 1;
            if (Value.y != other.Value.y) return Value.y < other.Value.y ? -1 : 1;
            if (Value.x != other.Value.x) return Value.x < other.Value.x ? -1 : 1;
            return 0;
        }
        public static bool operator ==(Hash128 a, Hash128 b) => a.Equals(b);
        public static bool operator !=(Hash128 a, Hash128 b) => !a.Equals(b);
        public override string ToString() => $"{Value.x:x8}{Value.y:x8}{Value.z:x8}{Value.w:x8}";
    }
}

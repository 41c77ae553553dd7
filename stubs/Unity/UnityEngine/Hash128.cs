// Stand-in for the Unity engine (UnityEngine.Hash128, HashUtilities): not the engine; a 128-bit value with a
// hex form, computed from the input with a 128-bit FNV-style mix (stable across runs, not the engine's values).
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace UnityEngine
{
    [Serializable]
    public struct Hash128 : IComparable, IComparable<Hash128>, IEquatable<Hash128>
    {
        [SerializeField] ulong u64_0;
        [SerializeField] ulong u64_1;

        public Hash128(uint u32_0, uint u32_1, uint u32_2, uint u32_3)
        {
            u64_0 = ((ulong)u32_1 << 32) | u32_0;
            u64_1 = ((ulong)u32_3 << 32) | u32_2;
        }
        public Hash128(ulong u64_0, ulong u64_1) { this.u64_0 = u64_0; this.u64_1 = u64_1; }

        public bool isValid => u64_0 != 0 || u64_1 != 0;

        public int CompareTo(Hash128 rhs)
        {
            int c = u64_0.CompareTo(rhs.u64_0);
            return c != 0 ? c : u64_1.CompareTo(rhs.u64_1);
        }
        public int CompareTo(object obj) => obj is Hash128 h ? CompareTo(h) : 1;

        public override string ToString() => u64_0.ToString("x16") + u64_1.ToString("x16");

        public static Hash128 Parse(string hashString)
        {
            if (string.IsNullOrEmpty(hashString)) return default;
            string s = hashString.PadRight(32, '0');
            ulong a = ulong.TryParse(s.Substring(0, 16), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong x) ? x : 0;
            ulong b = ulong.TryParse(s.Substring(16, 16), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong y) ? y : 0;
            return new Hash128(a, b);
        }

        public static Hash128 Compute(string data) { var h = new Hash128(); h.Append(data); return h; }
        public static Hash128 Compute(int val) { var h = new Hash128(); h.Append(val); return h; }
        public static Hash128 Compute(float val) { var h = new Hash128(); h.Append(val); return h; }
        public static Hash128 Compute<T>(T val) where T : unmanaged { var h = new Hash128(); h.Append(ref val); return h; }
        public static Hash128 Compute<T>(ref T val) where T : unmanaged { var h = new Hash128(); h.Append(ref val); return h; }
        public static Hash128 Compute<T>(T[] data) where T : unmanaged { var h = new Hash128(); h.Append(data); return h; }
        public static unsafe Hash128 Compute(void* data, ulong size) { var h = new Hash128(); h.Append(data, size); return h; }

        unsafe void Mix(ReadOnlySpan<byte> bytes)
        {
            const ulong prime = 0x100000001b3UL;
            ulong a = u64_0 == 0 && u64_1 == 0 ? 0xcbf29ce484222325UL : u64_0;
            ulong b = u64_0 == 0 && u64_1 == 0 ? 0x84222325cbf29ce4UL : u64_1;
            foreach (byte x in bytes)
            {
                a = (a ^ x) * prime;
                b = (b ^ (byte)(x + 0x5b)) * prime + (a >> 29);
            }
            u64_0 = a; u64_1 = b;
        }

        public void Append(string data) => Mix(Encoding.UTF8.GetBytes(data ?? ""));
        public void Append(int val) => Mix(BitConverter.GetBytes(val));
        public void Append(float val) => Mix(BitConverter.GetBytes(val));
        public void Append<T>(ref T val) where T : unmanaged => Mix(MemoryMarshal.AsBytes(MemoryMarshal.CreateReadOnlySpan(ref val, 1)));
        public void Append<T>(T[] data) where T : unmanaged => Mix(MemoryMarshal.AsBytes(new ReadOnlySpan<T>(data)));
        public unsafe void Append(void* data, ulong size) => Mix(new ReadOnlySpan<byte>(data, (int)size));

        public override bool Equals(object obj) => obj is Hash128 h && Equals(h);
        public bool Equals(Hash128 obj) => u64_0 == obj.u64_0 && u64_1 == obj.u64_1;
        public override int GetHashCode() => u64_0.GetHashCode() ^ u64_1.GetHashCode();
        public static bool operator ==(Hash128 hash1, Hash128 hash2) => hash1.Equals(hash2);
        public static bool operator !=(Hash128 hash1, Hash128 hash2) => !hash1.Equals(hash2);
        public static bool operator <(Hash128 x, Hash128 y) => x.CompareTo(y) < 0;
        public static bool operator >(Hash128 x, Hash128 y) => x.CompareTo(y) > 0;
    }
}

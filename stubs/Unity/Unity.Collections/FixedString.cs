// Stand-in for Unity.Collections (FixedString64Bytes): not the package; a UTF-8 string of at most 61 bytes held
// inline in the struct.
using System;
using System.Text;

namespace Unity.Collections
{
    public unsafe struct FixedString64Bytes : IEquatable<FixedString64Bytes>, IComparable<FixedString64Bytes>
    {
        public const int UTF8MaxLengthInBytes = 61;
        ushort utf8LengthInBytes;
        fixed byte bytes[62];

        public FixedString64Bytes(string source)
        {
            utf8LengthInBytes = 0;
            CopyFromTruncated(source);
        }
        public static implicit operator FixedString64Bytes(string b) { return new FixedString64Bytes(b); }

        public int Length
        {
            get => utf8LengthInBytes;
            set { if (value < 0 || value > UTF8MaxLengthInBytes) throw new ArgumentOutOfRangeException(nameof(value)); utf8LengthInBytes = (ushort)value; fixed (byte* p = bytes) p[value] = 0; }
        }
        public int Capacity => UTF8MaxLengthInBytes;
        public bool IsEmpty => utf8LengthInBytes == 0;
        /// <summary>
        /// There is no bounds check here, while Unity checks the index against Length when
        /// collection checks are enabled.
        /// </summary>
        public byte this[int index]
        {
            get { fixed (byte* p = bytes) return p[index]; }
            set { fixed (byte* p = bytes) p[index] = value; }
        }
        public byte* GetUnsafePtr() { fixed (byte* p = bytes) return p; }
        public void Clear() { Length = 0; }

        public void CopyFromTruncated(string source)
        {
            byte[] b = Encoding.UTF8.GetBytes(source ?? string.Empty);
            int n = Math.Min(b.Length, UTF8MaxLengthInBytes);
            while (n > 0 && n < b.Length && (b[n] & 0xC0) == 0x80) n--;
            fixed (byte* p = bytes) { for (int i = 0; i < n; i++) p[i] = b[i]; p[n] = 0; }
            utf8LengthInBytes = (ushort)n;
        }
        public void Append(string s) { CopyFromTruncated(ToString() + s); }
        public void Append(FixedString64Bytes s) { Append(s.ToString()); }
        public void Append(int i) { Append(i.ToString()); }
        public void Append(float f) { Append(f.ToString(System.Globalization.CultureInfo.InvariantCulture)); }

        public override string ToString() { fixed (byte* p = bytes) return Encoding.UTF8.GetString(p, utf8LengthInBytes); }
        public bool Equals(FixedString64Bytes other)
        {
            if (utf8LengthInBytes != other.utf8LengthInBytes) return false;
            fixed (byte* p = bytes) { byte* q = other.bytes; for (int i = 0; i < utf8LengthInBytes; i++) if (p[i] != q[i]) return false; }
            return true;
        }
        public override bool Equals(object obj) { return obj is FixedString64Bytes f && Equals(f) || obj is string s && ToString() == s; }
        public override int GetHashCode() { return ToString().GetHashCode(); }
        public int CompareTo(FixedString64Bytes other) { return string.CompareOrdinal(ToString(), other.ToString()); }
        public static bool operator ==(in FixedString64Bytes a, in FixedString64Bytes b) { return a.Equals(b); }
        public static bool operator !=(in FixedString64Bytes a, in FixedString64Bytes b) { return !a.Equals(b); }
    }
}

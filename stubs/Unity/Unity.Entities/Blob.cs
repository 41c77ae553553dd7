// Stand-in for Unity Entities (BlobBuilder, BlobAssetReference<T>, BlobArray<T>, BlobPtr<T>):
// not the package; a blob is one block of unmanaged memory whose arrays and pointers are offsets
// relative to themselves, laid out by the builder from its separate allocations.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;

namespace Unity.Entities
{
    /// <summary>The header stored just before a blob's data (the package's layout: 32 bytes).</summary>
    public unsafe struct BlobAssetHeader
    {
        public void* ValidationPtr;
        public int Length;
        public Allocator Allocator;
        public ulong Hash;
        private ulong Padding;

        public static BlobAssetHeader CreateForSerialize(int length, ulong hash) =>
            new BlobAssetHeader { ValidationPtr = null, Length = length, Allocator = Allocator.None, Hash = hash, Padding = 0 };
    }

    /// <summary>The pointer inside a BlobAssetReference: the blob's data, with its header just before.</summary>
    public unsafe struct BlobAssetReferenceData
    {
        public byte* m_Ptr;
        public long m_Align8Union;
        public BlobAssetHeader* Header => ((BlobAssetHeader*)m_Ptr) - 1;
        public bool IsCreated => m_Ptr != null;

        internal static BlobAssetReferenceData FromBytes(byte* src, int length)
        {
            var mem = (byte*)UnsafeUtility.Malloc(length + sizeof(BlobAssetHeader), 16, Allocator.Persistent);
            var data = mem + sizeof(BlobAssetHeader);
            if (length > 0) Buffer.MemoryCopy(src, data, length, length);
            var h = (BlobAssetHeader*)mem;
            *h = default;
            h->ValidationPtr = data;
            h->Length = length;
            h->Allocator = Allocator.Persistent;
            ulong hash = 14695981039346656037UL;
            for (int i = 0; i < length; i++) { hash ^= data[i]; hash *= 1099511628211UL; }
            h->Hash = hash;
            return new BlobAssetReferenceData { m_Ptr = data };
        }

        internal void Dispose()
        {
            if (m_Ptr == null) return;
            UnsafeUtility.Free(Header, Allocator.Persistent);
            m_Ptr = null;
        }
    }

    public unsafe struct BlobAssetReference<T> : IDisposable, IEquatable<BlobAssetReference<T>> where T : unmanaged
    {
        public BlobAssetReferenceData m_data;

        public static BlobAssetReference<T> Null => default;
        public bool IsCreated => m_data.m_Ptr != null;
        public ref T Value
        {
            get
            {
                if (m_data.m_Ptr == null) throw new InvalidOperationException($"BlobAssetReference<{typeof(T).Name}> is not created");
                return ref Unsafe.AsRef<T>(m_data.m_Ptr);
            }
        }
        public void* GetUnsafePtr() => m_data.m_Ptr;
        public int GetLength() => m_data.m_Ptr == null ? 0 : m_data.Header->Length;
        public ulong GetHash64() => m_data.m_Ptr == null ? 0 : m_data.Header->Hash;

        /// <summary>Frees the blob. Copies of this reference still point at the freed memory, as in the package.</summary>
        public void Dispose() => m_data.Dispose();

        internal static BlobAssetReference<T> FromBytes(byte* src, int length) => new BlobAssetReference<T> { m_data = BlobAssetReferenceData.FromBytes(src, length) };

        public static BlobAssetReference<T> Create(void* ptr, int length) => FromBytes((byte*)ptr, length);
        public static BlobAssetReference<T> Create(byte[] data)
        {
            fixed (byte* p = data) return FromBytes(p, data.Length);
        }
        public static BlobAssetReference<T> Create(T value) => FromBytes((byte*)&value, sizeof(T));

        public bool Equals(BlobAssetReference<T> other) => m_data.m_Ptr == other.m_data.m_Ptr;
        public override bool Equals(object obj) => obj is BlobAssetReference<T> o && o.m_data.m_Ptr == m_data.m_Ptr;
        public override int GetHashCode() => ((IntPtr)m_data.m_Ptr).GetHashCode();
        public static bool operator ==(BlobAssetReference<T> a, BlobAssetReference<T> b) => a.m_data.m_Ptr == b.m_data.m_Ptr;
        public static bool operator !=(BlobAssetReference<T> a, BlobAssetReference<T> b) => a.m_data.m_Ptr != b.m_data.m_Ptr;
    }

    public unsafe struct BlobArray<T> where T : unmanaged
    {
        internal int m_OffsetPtr;
        internal int m_Length;

        public int Length => m_Length;

        public void* GetUnsafePtr()
        {
            if (m_OffsetPtr == 0) return null;
            return (byte*)Unsafe.AsPointer(ref m_OffsetPtr) + m_OffsetPtr;
        }

        public ref T this[int index]
        {
            get
            {
                if ((uint)index >= (uint)m_Length)
                    throw new IndexOutOfRangeException($"Index {index} is out of range of '{m_Length}' Length.");
                return ref ((T*)GetUnsafePtr())[index];
            }
        }

        public T[] ToArray()
        {
            var a = new T[m_Length];
            for (int i = 0; i < m_Length; i++) a[i] = this[i];
            return a;
        }
    }

    public unsafe struct BlobPtr<T> where T : unmanaged
    {
        internal int m_OffsetPtr;
        public bool IsValid => m_OffsetPtr != 0;
        public ref T Value
        {
            get
            {
                if (m_OffsetPtr == 0) throw new InvalidOperationException("BlobPtr is not set");
                return ref Unsafe.AsRef<T>((byte*)Unsafe.AsPointer(ref m_OffsetPtr) + m_OffsetPtr);
            }
        }
        public void* GetUnsafePtr() => m_OffsetPtr == 0 ? null : (byte*)Unsafe.AsPointer(ref m_OffsetPtr) + m_OffsetPtr;
    }

    public unsafe struct BlobBuilderArray<T> where T : unmanaged
    {
        readonly T* _data;
        readonly int _length;
        internal BlobBuilderArray(void* data, int length) { _data = (T*)data; _length = length; }
        public int Length => _length;
        public void* GetUnsafePtr() => _data;
        public ref T this[int index]
        {
            get
            {
                if ((uint)index >= (uint)_length)
                    throw new IndexOutOfRangeException($"Index {index} is out of range of '{_length}' Length.");
                return ref _data[index];
            }
        }
    }

    public unsafe struct BlobBuilder : IDisposable
    {
        sealed class Data
        {
            public readonly List<(IntPtr ptr, int size)> Allocs = new List<(IntPtr, int)>();
            public readonly List<(IntPtr field, IntPtr target)> Patches = new List<(IntPtr, IntPtr)>();
        }

        Data _d;
        Data D => _d ?? throw new InvalidOperationException("BlobBuilder is not created");

        /// <summary>
        /// The allocator and chunkSize arguments are ignored in this stub; every allocation comes
        /// from native memory and is padded to a multiple of 16 bytes.
        /// </summary>
        public BlobBuilder(Allocator allocator, int chunkSize = 65536) { _d = new Data(); }

        byte* Alloc(int size)
        {
            int aligned = Math.Max(16, (size + 15) & ~15);
            var p = (byte*)NativeMemory.AllocZeroed((nuint)aligned);
            D.Allocs.Add(((IntPtr)p, aligned));
            return p;
        }

        public ref T ConstructRoot<T>() where T : unmanaged
        {
            if (D.Allocs.Count > 0) throw new InvalidOperationException("ConstructRoot was already called on this BlobBuilder");
            return ref Unsafe.AsRef<T>(Alloc(sizeof(T)));
        }

        public BlobBuilderArray<T> Allocate<T>(ref BlobArray<T> ptr, int length) where T : unmanaged
        {
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length));
            ptr.m_Length = length;
            if (length == 0) { ptr.m_OffsetPtr = 0; return new BlobBuilderArray<T>(null, 0); }
            var data = Alloc(sizeof(T) * length);
            D.Patches.Add(((IntPtr)Unsafe.AsPointer(ref ptr.m_OffsetPtr), (IntPtr)data));
            ptr.m_OffsetPtr = (int)(data - (byte*)Unsafe.AsPointer(ref ptr.m_OffsetPtr)); // valid while building
            return new BlobBuilderArray<T>(data, length);
        }

        /// <summary>
        /// The alignment argument is ignored in this stub, unlike the package, which places the
        /// array at that alignment.
        /// </summary>
        public BlobBuilderArray<T> Allocate<T>(ref BlobArray<T> ptr, int length, int alignment) where T : unmanaged => Allocate(ref ptr, length);

        public ref T Allocate<T>(ref BlobPtr<T> ptr) where T : unmanaged
        {
            var data = Alloc(sizeof(T));
            D.Patches.Add(((IntPtr)Unsafe.AsPointer(ref ptr.m_OffsetPtr), (IntPtr)data));
            ptr.m_OffsetPtr = (int)(data - (byte*)Unsafe.AsPointer(ref ptr.m_OffsetPtr));
            return ref Unsafe.AsRef<T>(data);
        }

        int FindAlloc(byte* p, out int offset)
        {
            var allocs = D.Allocs;
            for (int i = 0; i < allocs.Count; i++)
            {
                var start = (byte*)allocs[i].ptr;
                if (p >= start && p < start + allocs[i].size) { offset = (int)(p - start); return i; }
            }
            throw new InvalidOperationException("BlobBuilder: a blob array or pointer was allocated for a field that is not inside this builder's blob (was the field copied out of the blob?)");
        }

        /// <summary>
        /// The allocator argument is ignored in this stub, and the finished blob is always
        /// allocated as Persistent; the package allocates it with the allocator it is given.
        /// </summary>
        public BlobAssetReference<T> CreateBlobAssetReference<T>(Allocator allocator) where T : unmanaged
        {
            var allocs = D.Allocs;
            if (allocs.Count == 0) throw new InvalidOperationException("BlobBuilder: ConstructRoot was not called");
            var final = new int[allocs.Count];
            int total = 0;
            for (int i = 0; i < allocs.Count; i++) { final[i] = total; total += allocs[i].size; }
            var tmp = (byte*)NativeMemory.AllocZeroed((nuint)total);
            try
            {
                for (int i = 0; i < allocs.Count; i++)
                    Buffer.MemoryCopy((void*)allocs[i].ptr, tmp + final[i], allocs[i].size, allocs[i].size);
                foreach (var (field, target) in D.Patches)
                {
                    int fa = FindAlloc((byte*)field, out int fo);
                    int ta = FindAlloc((byte*)target, out int to);
                    int fieldPos = final[fa] + fo;
                    int targetPos = final[ta] + to;
                    *(int*)(tmp + fieldPos) = targetPos - fieldPos;
                }
                // the root's size is the blob's length as the package reports it
                return BlobAssetReference<T>.FromBytes(tmp, total);
            }
            finally { NativeMemory.Free(tmp); }
        }

        public void Dispose()
        {
            if (_d == null) return;
            foreach (var a in _d.Allocs) NativeMemory.Free((void*)a.ptr);
            _d.Allocs.Clear();
            _d.Patches.Clear();
            _d = null;
        }
    }

}

// Stand-in for Unity Entities (DynamicBuffer<T>): not the package; a view over one entity's buffer,
// stored in unmanaged memory that grows as elements are added.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;

namespace Unity.Entities
{
    public unsafe struct DynamicBuffer<T> : IQueryTypeParameter, IEnumerable<T>, INativeList<T> where T : unmanaged
    {
        readonly BufferHeader* _h;
        internal DynamicBuffer(BufferHeader* header) { _h = header; }

        BufferHeader* H => _h != null ? _h : throw new InvalidOperationException($"DynamicBuffer<{typeof(T).Name}> is not created");
        T* Data => (T*)H->Ptr;

        public bool IsCreated => _h != null;
        public bool IsEmpty => Length == 0;

        public int Length
        {
            get => H->Length;
            set { ResizeUninitialized(value); }
        }

        public int Capacity
        {
            get => H->Capacity;
            set => BufferHeader.EnsureCapacity(H, value, sizeof(T));
        }

        void Check(int index)
        {
            if ((uint)index >= (uint)H->Length)
                throw new IndexOutOfRangeException($"Index {index} is out of range in DynamicBuffer<{typeof(T).Name}> of '{H->Length}' Length.");
        }

        public T this[int index]
        {
            get { Check(index); return Data[index]; }
            set { Check(index); Data[index] = value; }
        }

        public ref T ElementAt(int index) { Check(index); return ref Data[index]; }

        public int Add(T elem)
        {
            int n = H->Length;
            BufferHeader.EnsureCapacity(H, n + 1, sizeof(T));
            Data[n] = elem;
            H->Length = n + 1;
            return n;
        }

        public void AddRange(NativeArray<T> newElems)
        {
            for (int i = 0; i < newElems.Length; i++) Add(newElems[i]);
        }

        public void Insert(int index, T elem)
        {
            int n = H->Length;
            if ((uint)index > (uint)n) throw new IndexOutOfRangeException();
            BufferHeader.EnsureCapacity(H, n + 1, sizeof(T));
            for (int i = n; i > index; i--) Data[i] = Data[i - 1];
            Data[index] = elem;
            H->Length = n + 1;
        }

        public void RemoveAt(int index) => RemoveRange(index, 1);

        public void RemoveRange(int index, int count)
        {
            int n = H->Length;
            if (index < 0 || count < 0 || index + count > n) throw new IndexOutOfRangeException();
            for (int i = index; i + count < n; i++) Data[i] = Data[i + count];
            H->Length = n - count;
        }

        public void RemoveAtSwapBack(int index)
        {
            Check(index);
            int last = H->Length - 1;
            Data[index] = Data[last];
            H->Length = last;
        }

        public void RemoveRangeSwapBack(int index, int count)
        {
            for (int k = count - 1; k >= 0; k--) RemoveAtSwapBack(index + k);
        }

        public void Clear() => H->Length = 0;

        public void ResizeUninitialized(int length)
        {
            BufferHeader.EnsureCapacity(H, length, sizeof(T));
            H->Length = length;
        }

        public void Resize(int length, NativeArrayOptions options)
        {
            int old = H->Length;
            ResizeUninitialized(length);
            if (options == NativeArrayOptions.ClearMemory)
                for (int i = old; i < length; i++) Data[i] = default;
        }

        public void EnsureCapacity(int length) => BufferHeader.EnsureCapacity(H, length, sizeof(T));

        public NativeArray<T> AsNativeArray()
        {
            BufferHeader.EnsureCapacity(H, 1, sizeof(T));
            // With collection checks on, the package gives this array a safety handle tied to the
            // buffer, so use after a structural change is caught. Here it is a bare view over the
            // buffer's memory with no such check.
            return NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<T>(H->Ptr, H->Length, Allocator.None);
        }

        public NativeArray<T> ToNativeArray(Allocator allocator)
        {
            var a = new NativeArray<T>(Length, allocator);
            for (int i = 0; i < Length; i++) a[i] = Data[i];
            return a;
        }

        public void CopyFrom(NativeArray<T> v)
        {
            ResizeUninitialized(v.Length);
            for (int i = 0; i < v.Length; i++) Data[i] = v[i];
        }

        public void CopyFrom(DynamicBuffer<T> v)
        {
            int n = v.Length;
            ResizeUninitialized(n);
            for (int i = 0; i < n; i++) Data[i] = v[i];
        }

        public void CopyFrom(T[] v)
        {
            ResizeUninitialized(v.Length);
            for (int i = 0; i < v.Length; i++) Data[i] = v[i];
        }

        public DynamicBuffer<U> Reinterpret<U>() where U : unmanaged
        {
            if (sizeof(U) != sizeof(T)) throw new InvalidOperationException($"Reinterpret from {typeof(T).Name} to {typeof(U).Name}: sizes differ");
            return new DynamicBuffer<U>(_h);
        }

        public void* GetUnsafePtr() => H->Ptr;
        public void* GetUnsafeReadOnlyPtr() => H->Ptr;

        public Enumerator GetEnumerator() => new Enumerator(this);
        IEnumerator<T> IEnumerable<T>.GetEnumerator() => GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public struct Enumerator : IEnumerator<T>
        {
            readonly DynamicBuffer<T> _b;
            int _i;
            internal Enumerator(DynamicBuffer<T> b) { _b = b; _i = -1; }
            public bool MoveNext() => ++_i < _b.Length;
            public void Reset() => _i = -1;
            public T Current => _b[_i];
            object IEnumerator.Current => Current;
            public void Dispose() { }
        }
    }
}

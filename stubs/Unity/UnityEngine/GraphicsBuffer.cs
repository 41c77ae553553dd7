// Stand-in for the Unity engine (UnityEngine.GraphicsBuffer, UnityEngine.ComputeBuffer): not the engine; a buffer is
// plain memory of count * stride bytes that keeps what SetData (or a locked write) puts there and returns it from
// GetData. No GPU.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>A buffer's memory: unmanaged, allocated on first use, freed on Release. Start indices count elements
    /// of the data's own type, as the engine does.</summary>
    internal sealed unsafe class BufferBytes
    {
        readonly long m_Size;
        byte* m_Ptr;
        bool m_Freed;
        public BufferBytes(int count, int stride) { m_Size = (long)Math.Max(0, count) * Math.Max(0, stride); }
        ~BufferBytes() => Free();

        byte* Ptr
        {
            get
            {
                if (m_Ptr == null && !m_Freed && m_Size > 0) m_Ptr = (byte*)NativeMemory.AllocZeroed((nuint)m_Size);
                return m_Ptr;
            }
        }

        public void Free()
        {
            if (m_Ptr != null) NativeMemory.Free(m_Ptr);
            m_Ptr = null; m_Freed = true;
        }

        void Copy(byte* src, long srcBytes, long dstOffset, bool toBuffer, byte* other)
        {
            byte* p = Ptr;
            // Out-of-range start offsets are ignored and a copy running past the end is cut to
            // fit, while Unity checks the indices and count and throws. For example, writing 10
            // four-byte elements at index 6 of an 8-element buffer copies only the 8 bytes for
            // indices 6 and 7.
            if (p == null || dstOffset < 0 || dstOffset >= m_Size) return;
            long n = Math.Min(srcBytes, m_Size - dstOffset);
            if (n <= 0) return;
            if (toBuffer) Buffer.MemoryCopy(src, p + dstOffset, n, n);
            else Buffer.MemoryCopy(p + dstOffset, other, n, n);
        }

        public void Write(Array data, int srcStart, int dstStart, int count)
        {
            if (data == null) return;
            int es = Marshal.SizeOf(data.GetType().GetElementType());
            int n = count < 0 ? data.Length - srcStart : count;
            GCHandle h = GCHandle.Alloc(data, GCHandleType.Pinned);
            try { Copy((byte*)h.AddrOfPinnedObject() + (long)srcStart * es, (long)n * es, (long)dstStart * es, true, null); }
            finally { h.Free(); }
        }

        public void Read(Array data, int dstStart, int srcStart, int count)
        {
            if (data == null) return;
            int es = Marshal.SizeOf(data.GetType().GetElementType());
            int n = count < 0 ? data.Length - dstStart : count;
            GCHandle h = GCHandle.Alloc(data, GCHandleType.Pinned);
            try { Copy(null, (long)n * es, (long)srcStart * es, false, (byte*)h.AddrOfPinnedObject() + (long)dstStart * es); }
            finally { h.Free(); }
        }

        public void Write<T>(NativeArray<T> data, int srcStart, int dstStart, int count) where T : struct
        {
            int es = Unsafe.SizeOf<T>();
            Copy((byte*)NativeArrayUnsafeUtility.GetUnsafeReadOnlyPtr(data) + (long)srcStart * es, (long)count * es, (long)dstStart * es, true, null);
        }

        public void Write<T>(List<T> data, int srcStart, int dstStart, int count) where T : struct => Write(data.ToArray(), srcStart, dstStart, count);

        /// <summary>A view straight onto the buffer's memory: what the caller writes is the buffer's content.</summary>
        public NativeArray<T> Lock<T>(int start, int count) where T : struct
        {
            int es = Unsafe.SizeOf<T>();
            long off = (long)start * es;
            byte* p = Ptr;
            if (p == null || off < 0 || off + (long)count * es > m_Size) throw new ArgumentOutOfRangeException(nameof(count), "The locked range is outside the buffer.");
            return NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<T>(p + off, count, Allocator.None);
        }
    }

    public sealed class GraphicsBuffer : IDisposable
    {
        [Flags]
        public enum Target
        {
            Vertex = 1,
            Index = 2,
            CopySource = 4,
            CopyDestination = 8,
            Structured = 16,
            Raw = 32,
            Append = 64,
            Counter = 128,
            IndirectArguments = 256,
            Constant = 512,
}

        [Flags]
        public enum UsageFlags { None = 0, LockBufferForWrite = 1 }

        [StructLayout(LayoutKind.Sequential)]
        public struct IndirectDrawIndexedArgs
        {
            public uint indexCountPerInstance { get; set; }
            public uint instanceCount { get; set; }
            public uint startIndex { get; set; }
            public uint baseVertexIndex { get; set; }
            public uint startInstance { get; set; }
        }

        static uint s_NextHandle = 1;
        readonly BufferBytes m_Bytes;
        bool m_Valid = true;

        public GraphicsBuffer(Target target, int count, int stride) : this(target, UsageFlags.None, count, stride) { }
        public GraphicsBuffer(Target target, UsageFlags usageFlags, int count, int stride)
        {
            if (count <= 0) throw new ArgumentException("Attempting to create a zero length graphics buffer", nameof(count));
            if (stride <= 0) throw new ArgumentException("Attempting to create a graphics buffer with a negative or null stride", nameof(stride));
            this.target = target; this.usageFlags = usageFlags; this.count = count; this.stride = stride;
            m_Bytes = new BufferBytes(count, stride);
            bufferHandle = new GraphicsBufferHandle { value = s_NextHandle++ };
        }

        public Target target { get; }
        public UsageFlags usageFlags { get; }
        public int count { get; }
        public int stride { get; }
        public string name { get; set; }
        public GraphicsBufferHandle bufferHandle { get; }
        public bool IsValid() => m_Valid;
        public void Release() { m_Valid = false; m_Bytes.Free(); }
        public void Dispose() { m_Valid = false; m_Bytes.Free(); }
        /// <summary>
        /// Always IntPtr.Zero because no native resource exists, while Unity returns the graphics
        /// API's buffer pointer.
        /// </summary>
        public IntPtr GetNativeBufferPtr() => IntPtr.Zero;

        public void SetData(Array data) => m_Bytes.Write(data, 0, 0, -1);
        public void SetData<T>(List<T> data) where T : struct => m_Bytes.Write(data, 0, 0, data.Count);
        public void SetData<T>(NativeArray<T> data) where T : struct => m_Bytes.Write(data, 0, 0, data.Length);
        public void SetData(Array data, int managedBufferStartIndex, int graphicsBufferStartIndex, int count) => m_Bytes.Write(data, managedBufferStartIndex, graphicsBufferStartIndex, count);
        public void SetData<T>(List<T> data, int managedBufferStartIndex, int graphicsBufferStartIndex, int count) where T : struct => m_Bytes.Write(data, managedBufferStartIndex, graphicsBufferStartIndex, count);
        public void SetData<T>(NativeArray<T> data, int nativeBufferStartIndex, int graphicsBufferStartIndex, int count) where T : struct => m_Bytes.Write(data, nativeBufferStartIndex, graphicsBufferStartIndex, count);
        public void GetData(Array data) => m_Bytes.Read(data, 0, 0, -1);
        public void GetData(Array data, int managedBufferStartIndex, int computeBufferStartIndex, int count) => m_Bytes.Read(data, managedBufferStartIndex, computeBufferStartIndex, count);
        /// <summary>
        /// There is no check of usageFlags, unlike Unity, which allows locking only on buffers
        /// created with UsageFlags.LockBufferForWrite.
        /// </summary>
        public NativeArray<T> LockBufferForWrite<T>(int bufferStartIndex, int count) where T : struct => m_Bytes.Lock<T>(bufferStartIndex, count);
        /// <summary>
        /// Does nothing, since locked writes already land in the buffer's memory. In Unity the
        /// write is committed here, and the locked array must not be used afterwards.
        /// </summary>
        public void UnlockBufferAfterWrite<T>(int countWritten) where T : struct { }
    }

    public enum ComputeBufferType { Default = 0, Raw = 1, Append = 2, Counter = 4, Constant = 8, Structured = 16, IndirectArguments = 256 }

    public sealed class ComputeBuffer : IDisposable
    {
        readonly BufferBytes m_Bytes;
        bool m_Valid = true;

        public ComputeBuffer(int count, int stride) : this(count, stride, ComputeBufferType.Default, ComputeBufferMode.Immutable) { }
        public ComputeBuffer(int count, int stride, ComputeBufferType type) : this(count, stride, type, ComputeBufferMode.Immutable) { }
        public ComputeBuffer(int count, int stride, ComputeBufferType type, ComputeBufferMode usage)
        {
            if (count <= 0) throw new ArgumentException("Attempting to create a zero length compute buffer", nameof(count));
            if (stride <= 0) throw new ArgumentException("Attempting to create a compute buffer with a negative or null stride", nameof(stride));
            this.count = count; this.stride = stride; this.type = type; this.mode = usage;
            m_Bytes = new BufferBytes(count, stride);
        }

        public int count { get; }
        public int stride { get; }
        public ComputeBufferType type { get; }
        public ComputeBufferMode mode { get; }
        public string name { get; set; }
        public bool IsValid() => m_Valid;
        public void Release() { m_Valid = false; m_Bytes.Free(); }
        public void Dispose() { m_Valid = false; m_Bytes.Free(); }
        public IntPtr GetNativeBufferPtr() => IntPtr.Zero;

        public void SetData(Array data) => m_Bytes.Write(data, 0, 0, -1);
        public void SetData<T>(List<T> data) where T : struct => m_Bytes.Write(data, 0, 0, data.Count);
        public void SetData<T>(NativeArray<T> data) where T : struct => m_Bytes.Write(data, 0, 0, data.Length);
        public void SetData(Array data, int managedBufferStartIndex, int computeBufferStartIndex, int count) => m_Bytes.Write(data, managedBufferStartIndex, computeBufferStartIndex, count);
        public void SetData<T>(List<T> data, int managedBufferStartIndex, int computeBufferStartIndex, int count) where T : struct => m_Bytes.Write(data, managedBufferStartIndex, computeBufferStartIndex, count);
        public void SetData<T>(NativeArray<T> data, int nativeBufferStartIndex, int computeBufferStartIndex, int count) where T : struct => m_Bytes.Write(data, nativeBufferStartIndex, computeBufferStartIndex, count);
        public void GetData(Array data) => m_Bytes.Read(data, 0, 0, -1);
        public void GetData(Array data, int managedBufferStartIndex, int computeBufferStartIndex, int count) => m_Bytes.Read(data, managedBufferStartIndex, computeBufferStartIndex, count);
    }
}

// Stand-in for the Unity engine (UnityEngine.GraphicsBuffer, UnityEngine.ComputeBuffer): not the engine; a buffer is
// plain memory of count * stride bytes that keeps what SetData writes and returns it from GetData. No GPU.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine
{
    internal sealed class BufferBytes
    {
        public byte[] Data;
        public int Stride;
        object m_Locked; int m_LockStart;
        public BufferBytes(int count, int stride) { Stride = stride; Data = new byte[Math.Max(0, count) * Math.Max(0, stride)]; }

        static int SizeOf<T>() where T : struct => Marshal.SizeOf<T>();

        public void Write(Array data, int srcStart, int dstStart, int count)
        {
            if (data == null || Data.Length == 0) return;
            Type t = data.GetType().GetElementType();
            int es = Marshal.SizeOf(t);
            int n = count < 0 ? data.Length - srcStart : count;
            GCHandle h = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                int bytes = Math.Min(n * es, Data.Length - dstStart * Stride);
                if (bytes > 0) Marshal.Copy(h.AddrOfPinnedObject() + srcStart * es, Data, dstStart * Stride, bytes);
            }
            finally { h.Free(); }
        }

        public void Read(Array data, int dstStart, int srcStart, int count)
        {
            if (data == null || Data.Length == 0) return;
            Type t = data.GetType().GetElementType();
            int es = Marshal.SizeOf(t);
            int n = count < 0 ? data.Length - dstStart : count;
            GCHandle h = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                int bytes = Math.Min(n * es, Data.Length - srcStart * Stride);
                if (bytes > 0) Marshal.Copy(Data, srcStart * Stride, h.AddrOfPinnedObject() + dstStart * es, bytes);
            }
            finally { h.Free(); }
        }

        public void Write<T>(NativeArray<T> data, int srcStart, int dstStart, int count) where T : struct => Write(data.ToArray(), srcStart, dstStart, count);
        public void Write<T>(List<T> data, int srcStart, int dstStart, int count) where T : struct => Write(data.ToArray(), srcStart, dstStart, count);

        public NativeArray<T> Lock<T>(int start, int count) where T : struct
        {
            var arr = new T[count];
            int es = SizeOf<T>();
            GCHandle h = GCHandle.Alloc(arr, GCHandleType.Pinned);
            try { int off = start * es; int bytes = Math.Min(count * es, Data.Length - off); if (bytes > 0) Marshal.Copy(Data, off, h.AddrOfPinnedObject(), bytes); }
            finally { h.Free(); }
            var na = new NativeArray<T>(count, Allocator.Persistent);
            for (int i = 0; i < count; i++) na[i] = arr[i];
            m_Locked = na; m_LockStart = start;
            return na;
        }

        public void Unlock<T>(int countWritten) where T : struct
        {
            if (m_Locked is NativeArray<T> na)
            {
                T[] arr = na.ToArray();
                int es = SizeOf<T>();
                int n = Math.Min(countWritten, arr.Length);
                GCHandle h = GCHandle.Alloc(arr, GCHandleType.Pinned);
                try { int off = m_LockStart * es; int bytes = Math.Min(n * es, Data.Length - off); if (bytes > 0) Marshal.Copy(h.AddrOfPinnedObject(), Data, off, bytes); }
                finally { h.Free(); }
                na.Dispose();
            }
            m_Locked = null;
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
            public const int size = 20;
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
        public void Release() { m_Valid = false; }
        public void Dispose() { m_Valid = false; }
        public IntPtr GetNativeBufferPtr() => IntPtr.Zero;

        public void SetData(Array data) => m_Bytes.Write(data, 0, 0, -1);
        public void SetData<T>(List<T> data) where T : struct => m_Bytes.Write(data, 0, 0, data.Count);
        public void SetData<T>(NativeArray<T> data) where T : struct => m_Bytes.Write(data, 0, 0, data.Length);
        public void SetData(Array data, int managedBufferStartIndex, int graphicsBufferStartIndex, int count) => m_Bytes.Write(data, managedBufferStartIndex, graphicsBufferStartIndex, count);
        public void SetData<T>(List<T> data, int managedBufferStartIndex, int graphicsBufferStartIndex, int count) where T : struct => m_Bytes.Write(data, managedBufferStartIndex, graphicsBufferStartIndex, count);
        public void SetData<T>(NativeArray<T> data, int nativeBufferStartIndex, int graphicsBufferStartIndex, int count) where T : struct => m_Bytes.Write(data, nativeBufferStartIndex, graphicsBufferStartIndex, count);
        public void GetData(Array data) => m_Bytes.Read(data, 0, 0, -1);
        public void GetData(Array data, int managedBufferStartIndex, int computeBufferStartIndex, int count) => m_Bytes.Read(data, managedBufferStartIndex, computeBufferStartIndex, count);
        public NativeArray<T> LockBufferForWrite<T>(int bufferStartIndex, int count) where T : struct => m_Bytes.Lock<T>(bufferStartIndex, count);
        public void UnlockBufferAfterWrite<T>(int countWritten) where T : struct => m_Bytes.Unlock<T>(countWritten);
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
        public void Release() { m_Valid = false; }
        public void Dispose() { m_Valid = false; }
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

/*
 * Static helpers for raw memory, covering: typed reads and writes into byte NativeArrays; pinning
 * managed objects behind a raw pointer; typed allocation through Unity's UnsafeUtility;
 * bounds-checked reads and writes against a byte buffer of known size; and creating or filling
 * GraphicsBuffers straight from a pointer. The allocation helpers size blocks as SizeOf<T> times
 * count and differ only in the alignment they pass. Blocks must be released with Free and the same
 * allocator. None of the NativeArray accessors check bounds.
 */
using System;
using System.Runtime.InteropServices;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine.Rendering;
using UnityEngine;

namespace Drasario.Graphics
{
    public static class GraphicsUnsafeUtility
    {
        /*
         * COPIES
         */

        public unsafe static void SetToByteNativeArray<T>(this NativeArray<byte> dest, int index, T source) where T : unmanaged
        {
            T* s = (&source);
            // d is typed T*, so index counts elements of T, not bytes: with a 16-byte T, index 2
            // writes at byte offset 32. The pointer is fetched without safety checks, so index
            // must stay inside the array.
            T* d = (T*)NativeArrayUnsafeUtility.GetUnsafeBufferPointerWithoutChecks(dest);

            int size = UnsafeUtility.SizeOf<T>();
            UnsafeUtility.MemCpy(d + index, s, size);
        }

        public unsafe static T GetFromByteNativeArray<T>(this NativeArray<byte> source, int index) where T : unmanaged
        {
            T* s = (T*)NativeArrayUnsafeUtility.GetUnsafeBufferPointerWithoutChecks(source);
            // As in the setter, index is in units of T, and the element is returned as a copy.
            return s[index];
        }

        public unsafe static void SetToByteNativeArray(this NativeArray<byte> dest, int index, byte* src, int stride)
        {
            byte* d = (byte*)NativeArrayUnsafeUtility.GetUnsafeBufferPointerWithoutChecks(dest);
            // Here index is scaled by stride in bytes: index 3 with stride 12 writes 12 bytes
            // starting at byte 36.
            UnsafeUtility.MemCpy(d + (index * stride), src, stride);
        }

        public unsafe static byte* GetFromByteNativeArray(this NativeArray<byte> source, int index, int stride)
        {
            byte* src = (byte*)NativeArrayUnsafeUtility.GetUnsafeBufferPointerWithoutChecks(source);
            // Returns a pointer into the array's buffer rather than a copy, so it is usable only
            // while the array is.
            return src + (index * stride);
        }


        /*
         * GCHANDLE MANAGED
         */

        public unsafe static void* AllocManagedHandlePtr<T>(T obj) where T : class
        {
            // The pinned handle keeps obj alive and unmoved until ReleaseManagedHandlePtr frees
            // it. GCHandle.Alloc with Pinned throws for objects that are not blittable.
            return GCHandle.ToIntPtr(GCHandle.Alloc(obj, GCHandleType.Pinned)).ToPointer();
        }

        public unsafe static T ReleaseManagedHandlePtr<T>(void* handle) where T : class
        {
            // Rebuilds the handle from a pointer made by AllocManagedHandlePtr and frees it, so
            // each pointer can be released once. The object itself is still returned.
            GCHandle h = GCHandle.FromIntPtr(new System.IntPtr(handle));
            T obj = (T)h.Target;
            h.Free();

            return obj;
        }


        /*
         * MALLOC
         */

        public unsafe static T* MallocAlign4<T>(uint count, Unity.Collections.Allocator allocator) where T : unmanaged
        {
            // Same byte size as Malloc<T>, but with a fixed 4-byte alignment instead of T's own.
            return (T*)UnsafeUtility.Malloc(UnsafeUtility.SizeOf<T>() * count, 4, allocator);
        }

        public unsafe static T* Malloc<T>(uint count, Unity.Collections.Allocator allocator) where T : unmanaged
        {
            return (T*)UnsafeUtility.Malloc(UnsafeUtility.SizeOf<T>() * count, UnsafeUtility.AlignOf<T>(), allocator);
        }
        public unsafe static T* Malloc<T, Align>(uint count, Unity.Collections.Allocator allocator) where T : unmanaged where Align : unmanaged
        {
            // Align only supplies the alignment, letting a block of T be aligned like a different
            // type.
            return (T*)UnsafeUtility.Malloc(UnsafeUtility.SizeOf<T>() * count, UnsafeUtility.AlignOf<Align>(), allocator);
        }
        public unsafe static T* Malloc<T>(uint count, int alignment, Unity.Collections.Allocator allocator) where T : unmanaged
        {
            return (T*)UnsafeUtility.Malloc(UnsafeUtility.SizeOf<T>() * count, alignment, allocator);
        }

        public unsafe static T** MallocPtr<T>(uint count, Unity.Collections.Allocator allocator) where T : unmanaged
        {
            // Allocates count pointer-sized slots aligned to the pointer size; T does not affect
            // the byte size.
            return (T**)UnsafeUtility.Malloc((uint)sizeof(IntPtr) * count, sizeof(IntPtr), allocator);
        }

        public unsafe static void Free(void* ptr, Unity.Collections.Allocator allocator)
        {
            UnsafeUtility.Free(ptr, allocator);
        }

        public unsafe static bool GetFromByte<T>(out T dst, byte* src, ulong srcOffset, ulong srcSize) where T : unmanaged
        {
            uint readByte = (uint)UnsafeUtility.SizeOf<T>();
            // Example: srcSize 16, srcOffset 12 and an 8-byte T give 20 > 16, so dst becomes
            // default and false is returned.
            if (srcOffset + readByte > srcSize)
            {
                dst = default;
                return false;
            }

            // The value is copied out, so it stays valid after src is released.
            dst = *((T*)((System.IntPtr)src + (int)srcOffset));
            return true;
        }

        public unsafe static bool GetFromByte<T>(out T* dst, uint dstCount, byte* src, ulong srcOffset, ulong srcSize) where T : unmanaged
        {
            // Return empty pointer as success when there is nothing to output, and not data to read.
            if(dstCount == 0)
            {
                // A zero count yields a null pointer together with true, so a null dst alone does
                // not mean failure.
                dst = (T*)System.IntPtr.Zero.ToPointer();
                return true;
            }

            uint readByte = (uint)(dstCount * UnsafeUtility.SizeOf<T>());
            if (srcOffset + readByte > srcSize)
            {
                dst = (T*)System.IntPtr.Zero.ToPointer();
                return false;
            }

            // Unlike the single-value overload, dst points into src without copying, so it lives
            // only as long as src.
            dst = ((T*)((System.IntPtr)src + (int)srcOffset));
            return true;
        }

        public unsafe static bool CopyToByte<T>(T* src, uint srcCount, byte* dst, ulong dstOffset, ulong dstSize) where T : unmanaged
        {
            // Nothing to copy, return success.
            if(srcCount == 0)
            {
                return true;   
            }

            uint t = (uint)(srcCount * UnsafeUtility.SizeOf<T>());
            // The end of the write, dstOffset plus the byte count, must fit inside dstSize.
            // Otherwise nothing is written and false is returned.
            if (dstOffset + t > dstSize)
            {
                return false;
            }

            UnsafeUtility.MemCpy((void*)((System.IntPtr)dst + (int)dstOffset), src, srcCount * (uint)UnsafeUtility.SizeOf<T>());
            return true;
        }

        public unsafe static bool CopyToByte<T>(T src, byte* dst, ulong dstOffset, ulong dstSize) where T : unmanaged
        {
            uint t = (uint)UnsafeUtility.SizeOf<T>();
            // Same bounds rule as above, but this overload also logs an error before returning
            // false.
            if (dstOffset + t > dstSize)
            {
                Common.IDrasarioLogger.LogError<GraphicsLogTag>("ClusterSerializedData", "Cannot serialize data. Inconsistent size.");
                return false;
            }
            UnsafeUtility.MemCpy((void*)((System.IntPtr)dst + (int)dstOffset), &src, UnsafeUtility.SizeOf<T>());
            return true;
        }


        /*
         * UTILITIES
         */

        public unsafe static GraphicsBuffer CreateBufferFromPtr<T>(T* data, int count) where T : unmanaged
        {
            // The buffer holds count elements with a stride of SizeOf<T>, and the same count is
            // read from data.
            GraphicsBuffer buffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, count, UnsafeUtility.SizeOf<T>());
            buffer.name = "CreateBufferFromPtr<" + typeof(T).Name + ">";
            // This overload uploads at once through GraphicsBuffer.SetData. The CommandBuffer
            // overloads only add an upload command, which runs when the command buffer executes.
            SetBufferDataFromPtr(data, count, buffer);

            return buffer;
        }

        public unsafe static GraphicsBuffer CreateBufferFromPtr<T>(CommandBuffer cmdBuffer, T* data, int count) where T : unmanaged
        {
            GraphicsBuffer buffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, count, UnsafeUtility.SizeOf<T>());
            buffer.name = "CreateBufferFromPtr<" + typeof(T).Name + ">";
            SetBufferDataFromPtr(cmdBuffer, data, count, buffer);

            return buffer;
        }

        public unsafe static GraphicsBuffer CreateBufferFromPtr<T>(CommandBuffer cmdBuffer, T* data, int count, int cpuSourceStartIndex, int gpuDestStartIndex, int dataCount) where T : unmanaged
        {
            GraphicsBuffer buffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, count, UnsafeUtility.SizeOf<T>());
            buffer.name = "CreateBufferFromPtr<" + typeof(T).Name + ">";
            // count sizes both the new buffer and the wrapped source. Only dataCount elements are
            // uploaded, read from cpuSourceStartIndex in data and written at gpuDestStartIndex in
            // the buffer.
            SetBufferDataFromPtr(cmdBuffer, data, count, buffer, cpuSourceStartIndex, gpuDestStartIndex, dataCount);

            return buffer;
        }

        // CommandBuffer.SetBufferData

        public unsafe static void SetBufferDataFromPtr<T>(T* data, int count, GraphicsBuffer buffer) where T : unmanaged
        {
            // The NativeArray only wraps data with Allocator.None: no copy is made and nothing is
            // owned or freed, so data must hold count valid elements.
            NativeArray<T> src = NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<T>(data, count, Allocator.None);
            buffer.SetData(src);
        }

        public unsafe static void SetBufferDataFromPtr<T>(CommandBuffer cmdBuffer, T* data, int count, GraphicsBuffer buffer) where T : unmanaged
        {
            NativeArray<T> src = NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<T>(data, count, Allocator.None);
            cmdBuffer.SetBufferData(buffer, src);
        }

        public unsafe static void SetBufferDataFromPtr<T>(CommandBuffer cmdBuffer, T* data, int count, GraphicsBuffer buffer, int cpuSourceStartIndex, int gpuDestStartIndex, int dataCount) where T : unmanaged
        {
            NativeArray<T> src = NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<T>(data, count, Allocator.None);
            cmdBuffer.SetBufferData(buffer, src, cpuSourceStartIndex, gpuDestStartIndex, dataCount);
        }
    }
}

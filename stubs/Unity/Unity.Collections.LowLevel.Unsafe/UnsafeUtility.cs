// Stand-in for Unity.Collections.LowLevel.Unsafe (UnsafeUtility): not the engine; raw memory on the process heap
// (NativeMemory) and System.Runtime.CompilerServices.SUnsafe.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using SUnsafe = System.Runtime.CompilerServices.Unsafe;

namespace Unity.Collections.LowLevel.Unsafe
{
    public static unsafe class UnsafeUtility
    {
        struct AlignOfHelper<T> where T : struct { public byte dummy; public T data; }

        // Blocks handed out by Malloc and not yet freed: a second Free of the same block (for example through
        // two copies of one container) or a Free of memory Malloc did not hand out is ignored, not a crash.
        static readonly HashSet<IntPtr> s_Live = new HashSet<IntPtr>();

        public static void* Malloc(long size, int alignment, Allocator allocator)
        {
            if (size < 1) size = 1;
            nuint align = (nuint)Math.Max(16, alignment);
            if ((align & (align - 1)) != 0) align = 16;
            void* p = NativeMemory.AlignedAlloc((nuint)size, align);
            lock (s_Live) s_Live.Add((IntPtr)p);
            return p;
        }
        public static void Free(void* memory, Allocator allocator)
        {
            if (memory == null) return;
            lock (s_Live) { if (!s_Live.Remove((IntPtr)memory)) return; }
            NativeMemory.AlignedFree(memory);
        }
        internal static bool IsLive(void* memory) { lock (s_Live) return s_Live.Contains((IntPtr)memory); }
        public static bool IsValidAllocator(Allocator allocator) { return allocator > Allocator.None; }

        public static void MemCpy(void* destination, void* source, long size) { Buffer.MemoryCopy(source, destination, size, size); }
        public static void MemMove(void* destination, void* source, long size) { Buffer.MemoryCopy(source, destination, size, size); }
        public static void MemCpyReplicate(void* destination, void* source, int size, int count)
        {
            for (int i = 0; i < count; i++) MemCpy((byte*)destination + (long)i * size, source, size);
        }
        public static void MemCpyStride(void* destination, int destinationStride, void* source, int sourceStride, int elementSize, int count)
        {
            for (int i = 0; i < count; i++) MemCpy((byte*)destination + (long)i * destinationStride, (byte*)source + (long)i * sourceStride, elementSize);
        }
        public static void MemSet(void* destination, byte value, long size)
        {
            byte* d = (byte*)destination;
            while (size > 0) { uint n = (uint)Math.Min(size, int.MaxValue); SUnsafe.InitBlockUnaligned(d, value, n); d += n; size -= n; }
        }
        public static void MemClear(void* destination, long size) { MemSet(destination, 0, size); }
        public static int MemCmp(void* ptr1, void* ptr2, long size)
        {
            byte* a = (byte*)ptr1, b = (byte*)ptr2;
            for (long i = 0; i < size; i++) { int d = a[i] - b[i]; if (d != 0) return d; }
            return 0;
        }

        public static int SizeOf<T>() where T : struct { return SUnsafe.SizeOf<T>(); }
        public static int SizeOf(Type type)
        {
            return (int)typeof(SUnsafe).GetMethod(nameof(SUnsafe.SizeOf)).MakeGenericMethod(type).Invoke(null, null);
        }
        public static int AlignOf<T>() where T : struct { return Math.Max(1, SUnsafe.SizeOf<AlignOfHelper<T>>() - SUnsafe.SizeOf<T>()); }
        public static bool IsUnmanaged<T>() { return !RuntimeHelpers.IsReferenceOrContainsReferences<T>(); }
        public static bool IsUnmanaged(Type type) { return type.IsValueType && (bool)typeof(UnsafeUtility).GetMethod(nameof(IsUnmanaged), Type.EmptyTypes).MakeGenericMethod(type).Invoke(null, null); }
        public static bool IsBlittable<T>() where T : struct { return IsUnmanaged<T>(); }
        public static bool IsBlittable(Type type) { return IsUnmanaged(type); }
        public static bool IsValidNativeContainerElementType<T>() { return IsUnmanaged<T>(); }

        public static void* AddressOf<T>(ref T output) where T : struct { return SUnsafe.AsPointer(ref output); }
        public static ref T AsRef<T>(void* ptr) where T : struct { return ref SUnsafe.AsRef<T>(ptr); }
        public static ref T As<U, T>(ref U from) { return ref SUnsafe.As<U, T>(ref from); }
        public static ref T ArrayElementAsRef<T>(void* ptr, int index) where T : struct { return ref SUnsafe.AsRef<T>((byte*)ptr + (long)index * SUnsafe.SizeOf<T>()); }
        public static T ReadArrayElement<T>(void* source, int index) { return SUnsafe.ReadUnaligned<T>((byte*)source + (long)index * SUnsafe.SizeOf<T>()); }
        public static T ReadArrayElementWithStride<T>(void* source, int index, int stride) { return SUnsafe.ReadUnaligned<T>((byte*)source + (long)index * stride); }
        public static void WriteArrayElement<T>(void* destination, int index, T value) { SUnsafe.WriteUnaligned((byte*)destination + (long)index * SUnsafe.SizeOf<T>(), value); }
        public static void WriteArrayElementWithStride<T>(void* destination, int index, int stride, T value) { SUnsafe.WriteUnaligned((byte*)destination + (long)index * stride, value); }
        public static void CopyPtrToStructure<T>(void* ptr, out T output) where T : struct { output = SUnsafe.ReadUnaligned<T>(ptr); }
        public static void CopyStructureToPtr<T>(ref T input, void* ptr) where T : struct { SUnsafe.WriteUnaligned(ptr, input); }
        public static T ReadUnaligned<T>(void* ptr) { return SUnsafe.ReadUnaligned<T>(ptr); }
        public static void WriteUnaligned<T>(void* ptr, T value) { SUnsafe.WriteUnaligned(ptr, value); }
        public static int EnumToInt<T>(T enumValue) where T : struct, IConvertible { return Convert.ToInt32(enumValue); }
        public static bool EnumEquals<T>(T lhs, T rhs) where T : struct, IConvertible { return EqualityComparer<T>.Default.Equals(lhs, rhs); }

        public static void* PinGCObjectAndGetAddress(object target, out ulong gcHandle)
        {
            GCHandle h = GCHandle.Alloc(target, GCHandleType.Pinned);
            gcHandle = (ulong)(long)GCHandle.ToIntPtr(h);
            return (void*)h.AddrOfPinnedObject();
        }
        public static void* PinGCArrayAndGetDataAddress(Array target, out ulong gcHandle)
        {
            GCHandle h = GCHandle.Alloc(target, GCHandleType.Pinned);
            gcHandle = (ulong)(long)GCHandle.ToIntPtr(h);
            return (void*)h.AddrOfPinnedObject();
        }
        public static void ReleaseGCObject(ulong gcHandle) { GCHandle.FromIntPtr((IntPtr)(long)gcHandle).Free(); }
        public static int GetFieldOffset(System.Reflection.FieldInfo field) { return (int)Marshal.OffsetOf(field.DeclaringType, field.Name); }
    }
}

// Stand-in for Unity.Collections.LowLevel.Unsafe (UnsafeUtility): not the engine; raw memory on the process heap
// (NativeMemory) and System.Runtime.CompilerServices.SUnsafe.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using SUnsafe = System.Runtime.CompilerServices.Unsafe;

namespace Unity.Collections.LowLevel.Unsafe
{
    /// <summary>
    /// Raw memory and type-size helpers, where Malloc and Free share one set of live blocks so that
    /// Free acts only on blocks Malloc handed out.
    /// </summary>
    public static unsafe class UnsafeUtility
    {
        struct AlignOfHelper<T> where T : struct { public byte dummy; public T data; }

        // Blocks handed out by Malloc and not yet freed: a second Free of the same block (for example through
        // two copies of one container) or a Free of memory Malloc did not hand out is ignored, not a crash.
        static readonly HashSet<IntPtr> s_Live = new HashSet<IntPtr>();

        /// <summary>
        /// The allocator argument is ignored and every block comes from the process heap, whereas
        /// Unity draws memory from a source chosen by the allocator.
        /// </summary>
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

        public static void MemCpy(void* destination, void* source, long size) { Buffer.MemoryCopy(source, destination, size, size); }
        public static void MemMove(void* destination, void* source, long size) { Buffer.MemoryCopy(source, destination, size, size); }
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

        public static void* AddressOf<T>(ref T output) where T : struct { return SUnsafe.AsPointer(ref output); }
        public static ref T AsRef<T>(void* ptr) where T : struct { return ref SUnsafe.AsRef<T>(ptr); }
        public static T ReadArrayElement<T>(void* source, int index) { return SUnsafe.ReadUnaligned<T>((byte*)source + (long)index * SUnsafe.SizeOf<T>()); }
        public static void WriteArrayElement<T>(void* destination, int index, T value) { SUnsafe.WriteUnaligned((byte*)destination + (long)index * SUnsafe.SizeOf<T>(), value); }
        public static void CopyStructureToPtr<T>(ref T input, void* ptr) where T : struct { SUnsafe.WriteUnaligned(ptr, input); }
    }
}

// Stand-in for Unity Entities (RefRW<T>, RefRO<T>): not the package; a pointer to one component value
// in its chunk, valid until the next structural change.
using System;
using System.Runtime.CompilerServices;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;

namespace Unity.Entities
{
    public unsafe struct RefRW<T> : IQueryTypeParameter where T : struct, IComponentData
    {
        /// <summary>
        /// Only a raw pointer here; the package's struct also carries a safety handle when
        /// collection checks are on, so nothing in this stub notices a pointer left stale by a
        /// structural change.
        /// </summary>
        readonly void* _ptr;
        internal RefRW(void* ptr) { _ptr = ptr; }
        public RefRW(NativeArray<T> componentDatas, int index)
        {
            _ptr = (byte*)NativeArrayUnsafeUtility.GetUnsafePtr(componentDatas) + (long)index * Unsafe.SizeOf<T>();
        }
        public static RefRW<T> Optional(NativeArray<T> componentDataNativeArray, int index) =>
            componentDataNativeArray.Length == 0 ? default : new RefRW<T>(componentDataNativeArray, index);
        public bool IsValid => _ptr != null;
        public ref T ValueRW
        {
            get
            {
                if (_ptr == null) throw new NullReferenceException($"RefRW<{typeof(T).Name}> is not valid");
                return ref Unsafe.AsRef<T>(_ptr);
            }
        }
        public ref readonly T ValueRO => ref ValueRW;
    }

    public unsafe struct RefRO<T> : IQueryTypeParameter where T : struct, IComponentData
    {
        readonly void* _ptr;
        internal RefRO(void* ptr) { _ptr = ptr; }
        public RefRO(NativeArray<T> componentDatas, int index)
        {
            _ptr = (byte*)NativeArrayUnsafeUtility.GetUnsafeReadOnlyPtr(componentDatas) + (long)index * Unsafe.SizeOf<T>();
        }
        public static RefRO<T> Optional(NativeArray<T> componentDataNativeArray, int index) =>
            componentDataNativeArray.Length == 0 ? default : new RefRO<T>(componentDataNativeArray, index);
        public bool IsValid => _ptr != null;
        public ref readonly T ValueRO
        {
            get
            {
                if (_ptr == null) throw new NullReferenceException($"RefRO<{typeof(T).Name}> is not valid");
                return ref Unsafe.AsRef<T>(_ptr);
            }
        }
    }
}

// Stand-in for Unity.Burst (attributes, BurstCompiler, FunctionPointer<T>, SharedStatic<T>): not the
// Burst compiler; code runs as ordinary .NET code, a function pointer calls its delegate, a shared static holds a
// real value in unmanaged memory.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Collections.LowLevel.Unsafe;

namespace Unity.Burst
{
    /// <summary>
    /// Only CompileSynchronously and Debug exist on this attribute. The package's attribute also
    /// has settings such as FloatMode, FloatPrecision and OptimizeFor.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Assembly)]
    public class BurstCompileAttribute : Attribute
    {
        public bool CompileSynchronously { get; set; }
        public bool Debug { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
    public class BurstDiscardAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.Struct | AttributeTargets.ReturnValue)]
    public class NoAliasAttribute : Attribute { }

    public static class BurstCompiler
    {
        static readonly Dictionary<IntPtr, Delegate> s_Delegates = new Dictionary<IntPtr, Delegate>();
        static readonly List<GCHandle> s_Handles = new List<GCHandle>();

        public static FunctionPointer<T> CompileFunctionPointer<T>(T delegateMethod) where T : class
        {
            var d = (Delegate)(object)delegateMethod;
            IntPtr ptr;
            lock (s_Delegates)
            {
                // If the delegate can't be marshalled, a GCHandle address becomes the pointer.
                // That address can't be called as native code; it works only through Invoke, which
                // finds the delegate again in s_Delegates.
                try { ptr = Marshal.GetFunctionPointerForDelegate(d); }
                catch (Exception) { var h = GCHandle.Alloc(d); s_Handles.Add(h); ptr = GCHandle.ToIntPtr(h); }
                s_Delegates[ptr] = d;
            }
            return new FunctionPointer<T>(ptr);
        }
        internal static Delegate Find(IntPtr ptr) { lock (s_Delegates) { s_Delegates.TryGetValue(ptr, out var d); return d; } }
    }

    public interface IFunctionPointer { IFunctionPointer FromIntPtr(IntPtr ptr); }

    public readonly struct FunctionPointer<T> : IFunctionPointer
    {
        readonly IntPtr _ptr;
        public FunctionPointer(IntPtr ptr) { _ptr = ptr; }
        public IntPtr Value => _ptr;
        public bool IsCreated => _ptr != IntPtr.Zero;
        public T Invoke
        {
            get
            {
                Delegate d = BurstCompiler.Find(_ptr);
                if (d != null) return (T)(object)d;
                return (T)(object)Marshal.GetDelegateForFunctionPointer(_ptr, typeof(T));
            }
        }
        public IFunctionPointer FromIntPtr(IntPtr ptr) { return new FunctionPointer<T>(ptr); }
    }

    public unsafe readonly struct SharedStatic<T> where T : struct
    {
        static readonly Dictionary<(Type, Type, Type), IntPtr> s_Buffers = new Dictionary<(Type, Type, Type), IntPtr>();
        readonly void* _buffer;
        SharedStatic(void* buffer) { _buffer = buffer; }
        public ref T Data => ref UnsafeUtility.AsRef<T>(_buffer);

        static SharedStatic<T> Get(Type context, Type subContext, uint alignment)
        {
            lock (s_Buffers)
            {
                var key = (context, subContext, typeof(T));
                if (!s_Buffers.TryGetValue(key, out IntPtr p))
                {
                    int size = UnsafeUtility.SizeOf<T>();
                    void* mem = UnsafeUtility.Malloc(size, (int)Math.Max(16u, alignment), Unity.Collections.Allocator.Persistent);
                    UnsafeUtility.MemClear(mem, size);
                    p = (IntPtr)mem;
                    s_Buffers[key] = p;
                }
                return new SharedStatic<T>((void*)p);
            }
        }
        public static SharedStatic<T> GetOrCreate<TContext>(uint alignment = 0) { return Get(typeof(TContext), null, alignment); }
        public static SharedStatic<T> GetOrCreate<TContext, TSubContext>(uint alignment = 0) { return Get(typeof(TContext), typeof(TSubContext), alignment); }
        public static SharedStatic<T> GetOrCreate(Type contextType, uint alignment = 0) { return Get(contextType, null, alignment); }
        public static SharedStatic<T> GetOrCreate(Type contextType, Type subContextType, uint alignment = 0) { return Get(contextType, subContextType, alignment); }
    }
}

// Unity.Burst.CompilerServices: part files import the namespace but call none of its members; one type holds it.
namespace Unity.Burst.CompilerServices
{
    public static class Hint { }
}

// Stand-in for Unity.Burst (attributes, BurstCompiler, FunctionPointer<T>, SharedStatic<T>, BurstRuntime): not the
// Burst compiler; code runs as ordinary .NET code, a function pointer calls its delegate, a shared static holds a
// real value in unmanaged memory.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Collections.LowLevel.Unsafe;

namespace Unity.Burst
{
    public enum FloatMode { Default = 0, Strict = 1, Deterministic = 2, Fast = 3 }
    public enum FloatPrecision { Standard = 0, High = 1, Medium = 2, Low = 3 }
    public enum OptimizeFor { Default = 0, Performance = 1, Size = 2, FastCompilation = 3, Balanced = 4 }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Assembly)]
    public class BurstCompileAttribute : Attribute
    {
        public BurstCompileAttribute() { }
        public BurstCompileAttribute(FloatPrecision floatPrecision, FloatMode floatMode) { FloatPrecision = floatPrecision; FloatMode = floatMode; }
        public FloatMode FloatMode { get; set; }
        public FloatPrecision FloatPrecision { get; set; }
        public bool CompileSynchronously { get; set; }
        public bool Debug { get; set; }
        public bool DisableSafetyChecks { get; set; }
        public bool DisableDirectCall { get; set; }
        public OptimizeFor OptimizeFor { get; set; }
        public string[] Options { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
    public class BurstDiscardAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.Struct | AttributeTargets.ReturnValue)]
    public class NoAliasAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public class BurstAuthorizedExternalMethodAttribute : Attribute { }

    public sealed class BurstCompilerOptions
    {
        public bool EnableBurstCompilation { get; set; }
        public bool EnableBurstCompileSynchronously { get; set; }
        public bool EnableBurstSafetyChecks { get; set; }
        public bool ForceEnableBurstSafetyChecks { get; set; }
        public bool IsEnabled => false;
    }

    public static class BurstCompiler
    {
        static readonly Dictionary<IntPtr, Delegate> s_Delegates = new Dictionary<IntPtr, Delegate>();
        static readonly List<GCHandle> s_Handles = new List<GCHandle>();
        public static readonly BurstCompilerOptions Options = new BurstCompilerOptions();
        public static bool IsEnabled => false;
        public static bool IsLoadAdditionalLibrarySupported() { return false; }

        public static FunctionPointer<T> CompileFunctionPointer<T>(T delegateMethod) where T : class
        {
            var d = (Delegate)(object)delegateMethod;
            IntPtr ptr;
            lock (s_Delegates)
            {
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
        public void* UnsafeDataPointer => _buffer;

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
        public static SharedStatic<T> GetOrCreateUnsafe(uint alignment, long hashCode, long subHashCode) { return Get(typeof(SharedStatic<T>), typeof(T), alignment); }
    }

    public static class BurstRuntime
    {
        public static int GetHashCode32<T>() { return (int)GetHashCode64<T>(); }
        public static int GetHashCode32(Type type) { return (int)GetHashCode64(type); }
        public static long GetHashCode64<T>() { return GetHashCode64(typeof(T)); }
        public static long GetHashCode64(Type type) { return HashString64(type.AssemblyQualifiedName); }
        public static long HashStringWithFNV1A64(string text) { return HashString64(text); }
        static long HashString64(string text)
        {
            unchecked
            {
                ulong h = 14695981039346656037UL;
                foreach (char c in text) { h ^= c; h *= 1099511628211UL; }
                return (long)h;
            }
        }
        public static bool IsLoadAdditionalLibrarySupported() { return false; }
    }
}

namespace Unity.Burst.CompilerServices
{
    public static class Hint
    {
        public static bool Likely(bool condition) { return condition; }
        public static bool Unlikely(bool condition) { return condition; }
        public static void Assume(bool condition) { }
    }

    public static class Constant
    {
        public static bool IsConstantExpression<T>(T t) where T : unmanaged { return false; }
        public static unsafe bool IsConstantExpression(void* t) { return false; }
    }

    public static class Loop
    {
        public static void ExpectVectorized() { }
        public static void ExpectNotVectorized() { }
    }

    public static class Aliasing
    {
        public static unsafe void ExpectAliased(void* a, void* b) { }
        public static unsafe void ExpectNotAliased(void* a, void* b) { }
        public static void ExpectAliased<A, B>(in A a, in B b) where A : struct where B : struct { }
        public static void ExpectNotAliased<A, B>(in A a, in B b) where A : struct where B : struct { }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class SkipLocalsInitAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class AssumeRangeAttribute : Attribute
    {
        public AssumeRangeAttribute(long min, long max) { }
        public AssumeRangeAttribute(ulong min, ulong max) { }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class IgnoreWarningAttribute : Attribute { public IgnoreWarningAttribute(int warning) { } }
}

/*
 * Compiles a delegate to a Burst function pointer through reflection and returns the raw pointer,
 * which can later be viewed as a typed FunctionPointer. For each delegate type T, the static
 * constructor looks up the first non-public static Compile method on BurstCompiler once and makes
 * it generic over T. CompileFunctionPointer invokes that method and unboxes the pointer it
 * returns.
 */
using System;
using System.Reflection;
using Unity.Burst;
using Unity.Collections.LowLevel.Unsafe;

namespace Drasario.DOTS
{
        public struct NonGenericFunctionPointer
        {
            [NativeDisableUnsafePtrRestriction]
            readonly IntPtr ptr;

            public NonGenericFunctionPointer(IntPtr ptr)
            {
                this.ptr = ptr;
            }

            /// <summary>
            /// The pointer is not checked against T, so T must be the delegate type the pointer was
            /// compiled from.
            /// </summary>
            public FunctionPointer<T> Generic<T>() => new FunctionPointer<T>(ptr);
        }

        public static class BurstCompilerUtil<T> where T : class  // satisfy verification requirements of Burst.Compile
        {
            private static readonly MethodInfo compileMethodInfo;

            static BurstCompilerUtil()
            {
                MethodInfo[] methods = typeof(BurstCompiler).GetMethods(BindingFlags.Static | BindingFlags.NonPublic);
                for (int i = 0; i < methods.Length; ++i)
                {
                    if (methods[i].Name == "Compile")
                    {
                        compileMethodInfo = methods[i].MakeGenericMethod(typeof(T));
                        break;
                    }
                }
            }

            public static unsafe NonGenericFunctionPointer CompileFunctionPointer(T del)
            {
                void* value = Pointer.Unbox(compileMethodInfo.Invoke(null, new object[] { del, true }));
                return new NonGenericFunctionPointer(new IntPtr(value));
            }
        }
}

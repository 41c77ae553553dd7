// Stand-in for the Unity engine (AOT.MonoPInvokeCallbackAttribute): not the engine; marks a static method called
// back from native code.
using System;

namespace AOT
{
    [AttributeUsage(AttributeTargets.Method)]
    public class MonoPInvokeCallbackAttribute : Attribute
    {
        public MonoPInvokeCallbackAttribute(Type type) { }
    }
}

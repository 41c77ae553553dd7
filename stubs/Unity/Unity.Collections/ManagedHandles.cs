// Stand-in helper for the container stand-ins (Unity.Collections): not part of the package; managed objects
// reached from unmanaged container structs through GCHandles, with disposal made safe to repeat.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Unity.Collections
{
    internal static class ManagedHandles
    {
        static readonly HashSet<IntPtr> s_Live = new HashSet<IntPtr>();

        public static IntPtr Alloc(object target)
        {
            IntPtr h = GCHandle.ToIntPtr(GCHandle.Alloc(target));
            lock (s_Live) s_Live.Add(h);
            return h;
        }
        public static T Get<T>(IntPtr handle, string what) where T : class
        {
            bool live;
            lock (s_Live) live = handle != IntPtr.Zero && s_Live.Contains(handle);
            if (!live) throw new ObjectDisposedException(what + " has not been created or has been disposed.");
            return (T)GCHandle.FromIntPtr(handle).Target;
        }
        public static void Free(IntPtr handle)
        {
            if (handle == IntPtr.Zero) return;
            lock (s_Live) { if (!s_Live.Remove(handle)) return; }
            GCHandle.FromIntPtr(handle).Free();
        }
    }
}

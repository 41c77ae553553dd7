/*
 * Connects managed code to a native plugin-reload library. The static constructor gives native
 * code a pointer to Dispose. Register passes each plugin's create pointer to native code and adds
 * its dispose pointer to a multicast delegate. When native code calls Dispose back, every dispose
 * function registered so far runs.
 */
using System;
using System.Runtime.InteropServices;
using AOT;

namespace Drasario.Graphics
{
    public static class NativeRenderPluginLoader
    {
        const string PluginLoadLibName = "NativeGraphicsPluginReloadDll";

        delegate void RenderPluginDisposeCallback();

        [DllImport(PluginLoadLibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "RegisterPlugin")]
        unsafe static extern void RegisterPlugin(void* createFuncPtr);
        [DllImport(PluginLoadLibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "Initialize")]
        unsafe static extern void Initialize(void* disposeCallback);

        static event RenderPluginDisposeCallback _disposePlugin = null;

        static RenderPluginDisposeCallback _disposeCallback;

        static unsafe NativeRenderPluginLoader()
        {
            // The delegate is held by a static field, so it stays alive while native code
            // still holds its function pointer.
            _disposeCallback = new RenderPluginDisposeCallback(Dispose);
            Initialize(Marshal.GetFunctionPointerForDelegate(_disposeCallback).ToPointer());
        }

        public static unsafe void Register(void* createFuncPtr, void* disposeFuncPtr)
        {
            RegisterPlugin(createFuncPtr);
            _disposePlugin += Marshal.GetDelegateForFunctionPointer<RenderPluginDisposeCallback>(new IntPtr(disposeFuncPtr));
        }

        /// <summary>
        /// The attribute marks this static method as a native-callable entry, which IL2CPP's
        /// ahead-of-time build needs for a reverse P/Invoke through the pointer passed to
        /// Initialize.
        /// </summary>
        [MonoPInvokeCallback(typeof(RenderPluginDisposeCallback))]
        private static void Dispose()
        {
            _disposePlugin?.Invoke();
            // Clearing after invoking means a later callback runs nothing until plugins call
            // Register again.
            _disposePlugin = null;
        }
    }
}

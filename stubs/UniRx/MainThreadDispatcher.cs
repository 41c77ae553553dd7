// Stand-in for the UniRx plug-in (UniRx.MainThreadDispatcher): not the library; Post hands an action to the main
// thread's SynchronizationContext (the engine stand-in's frame loop), which Initialize captures when it is called
// on the main thread. With no such context the action runs at once on the calling thread.
using System;
using System.Threading;

namespace UniRx
{
    public static class MainThreadDispatcher
    {
        private static SynchronizationContext s_MainContext;
        private static int s_MainThreadId = -1;

        /// <summary>Makes the dispatcher ready; call it on the main thread.</summary>
        public static void Initialize()
        {
            if (s_MainContext != null) return;
            s_MainContext = SynchronizationContext.Current;
            s_MainThreadId = Thread.CurrentThread.ManagedThreadId;
        }

        public static bool IsInitialized => s_MainThreadId != -1;

        /// <summary>Runs the action on the main thread at its next turn.</summary>
        public static void Post(Action action)
        {
            if (action == null) return;
            if (s_MainContext != null) s_MainContext.Post(_ => action(), null);
            else action();
        }

        /// <summary>Runs the action now when on the main thread, otherwise posts it.</summary>
        public static void Send(Action action)
        {
            if (action == null) return;
            if (s_MainContext == null || Thread.CurrentThread.ManagedThreadId == s_MainThreadId) action();
            else s_MainContext.Post(_ => action(), null);
        }
    }
}

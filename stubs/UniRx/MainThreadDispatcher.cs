// Stand-in for the UniRx plug-in (UniRx.MainThreadDispatcher): not the library; Post hands an action to the engine
// stand-in's main-thread SynchronizationContext (run in the frame loop), or, before the engine runs, to the context
// Initialize found on its thread. With neither, the action runs at once on the calling thread.
using System;
using System.Threading;

namespace UniRx
{
    public static class MainThreadDispatcher
    {
        private static SynchronizationContext s_Captured;
        private static SynchronizationContext s_MainContext => UnityEngine.StandIn.Engine.MainThreadContext ?? s_Captured;
        private static int s_MainThreadId = -1;

        /// <summary>Makes the dispatcher ready; call it on the main thread.</summary>
        public static void Initialize()
        {
            if (s_MainThreadId != -1) return;
            s_Captured = SynchronizationContext.Current;
            s_MainThreadId = Thread.CurrentThread.ManagedThreadId;
        }

        /// <summary>Runs the action on the main thread at its next turn.</summary>
        public static void Post(Action action)
        {
            if (action == null) return;
            if (s_MainContext != null) s_MainContext.Post(_ => action(), null);
            else action();
        }
    }
}

using System.Threading;

namespace Drasario.Multithreading
{
    /// <summary>
    /// The game's pool of worker threads for background work items (mesh merging, track task
    /// groups). Work runs on the runtime's thread pool; TryInitInstance sets it up once.
    /// </summary>
    public static class ThreadPool
    {
        private static bool _initialized;

        /// <summary>
        /// Safe to call from every user: only the first call raises the pool's minimum worker
        /// count to the processor count, so queued items start without the ramp-up delay.
        /// </summary>
        public static void TryInitInstance()
        {
            if ( _initialized )
                return;
            _initialized = true;
            System.Threading.ThreadPool.GetMinThreads( out int workers, out int completionPorts );
            int wanted = System.Environment.ProcessorCount;
            if ( workers < wanted )
                System.Threading.ThreadPool.SetMinThreads( wanted, completionPorts );
        }

        public static bool QueueUserWorkItem( WaitCallback callback, object state )
        {
            return System.Threading.ThreadPool.QueueUserWorkItem( callback, state );
        }
    }
}

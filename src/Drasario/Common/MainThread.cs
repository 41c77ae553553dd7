/*
 * Stores one thread as the main thread; IsOnMainThread compares the current thread to it and is
 * false until SetMainThread is called.
 */
using System.Runtime.ConstrainedExecution;
using System.Threading;

namespace Drasario.Common
{
    public static class MainThread
    {
        private static Thread _mainThread;

        public static void SetMainThread(Thread value)
        {
            _mainThread = value;
        }

        public static bool IsOnMainThread()
        {
            return Thread.CurrentThread == _mainThread;
        }
    }
}

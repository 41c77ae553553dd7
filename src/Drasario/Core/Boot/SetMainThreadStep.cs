/*
 * Blocking boot step that records a thread as the main thread for loggers.
 */
using System.Threading;
using System.Threading.Tasks;
using Drasario.Common;

namespace Drasario.Core.Boot
{
    public class SetMainThreadStep : IBootStep
    {
        public SetMainThreadStep()
            : base("Set main thread for loggers", false)
        { }

        protected override async Task InternalProcess()
        {
            // The thread is captured after this yield, so it is the one the continuation resumes
            // on.
            await Task.Yield();

            SetMainThread();
        }

        private void SetMainThread()
        {
            MainThread.SetMainThread(Thread.CurrentThread);
        }
    }
}

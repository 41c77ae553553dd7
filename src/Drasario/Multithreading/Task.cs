using System;

namespace Drasario.Multithreading
{
    /// <summary>
    /// An action run once on the game's worker threads (ThreadPool). HasEnded turns true when the
    /// action has returned, or thrown (the exception is logged).
    /// </summary>
    public class Task
    {
        private readonly Action _action;
        private volatile bool _hasEnded;

        private Task( Action action )
        {
            _action = action;
        }

        public static Task Create( Action action )
        {
            return new Task( action );
        }

        public bool HasEnded { get { return _hasEnded; } }

        public void Run()
        {
            ThreadPool.TryInitInstance();
            ThreadPool.QueueUserWorkItem( Execute, null );
        }

        private void Execute( object state )
        {
            try
            {
                _action?.Invoke();
            }
            catch ( Exception exception )
            {
                UnityEngine.Debug.LogException( exception );
            }
            finally
            {
                _hasEnded = true;
            }
        }
    }
}

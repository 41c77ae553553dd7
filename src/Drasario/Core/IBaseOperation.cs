/*
 * Base for operations driven by a Unity coroutine: Perform runs the subclass's _Perform to the
 * end, then passes the result to SummonCallback, whose callback shape depends on the delegate
 * type.
 */
using System.Collections;

namespace Drasario.Core
{
    public abstract class IBaseOperation<t_callback> where t_callback : System.Delegate
    {
        private bool _isDone;
        public bool IsDone
        {
            get => _isDone;
            protected set => _isDone = value;
        }

        public abstract bool IsSuccess { get; }

        
        public IEnumerator Perform(t_callback callback = null)
        {
            // Yielding the inner enumerator makes Unity run it as a nested coroutine, so the
            // callback fires only after _Perform finishes.
            yield return _Perform();
            SummonCallback(callback);
        }

        protected abstract IEnumerator _Perform();
        protected abstract void SummonCallback(t_callback callback);
    }
}

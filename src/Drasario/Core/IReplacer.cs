/*
 * Tracks whether replacement is applied and runs Replace or Restore only when the state actually
 * changes. The state starts as Restored, so the first RestoreIfNeeded does nothing and the first
 * ReplaceIfNeeded calls Replace.
 */
using UnityEngine;
using UnityEngine.Scripting;

namespace Drasario.Core
{
    public abstract class IReplacer : MonoBehaviour
    {
        protected enum State
        {
            None,
            Restored,
            Replaced
        }

        private State _currentState = State.Restored;



        [Preserve] public void ReplaceIfNeeded()
        {
            if( _currentState == State.Replaced )
                return;

            _currentState = State.Replaced;
            Replace();
        }


        [Preserve] public void RestoreIfNeeded()
        {
            if( _currentState == State.Restored )
                return;

            _currentState = State.Restored;
            Restore();
        }
        
        
        protected abstract void Replace();
        protected abstract void Restore();
    }
}

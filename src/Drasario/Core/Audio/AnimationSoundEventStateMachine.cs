/*
 * Forwards the animator's state enter and exit callbacks to subscribers; enter passes the layer
 * index and exit passes nothing. Each add accessor removes the handler before adding it, so
 * subscribing the same delegate twice still produces a single call.
 */
using UnityEngine;
using System;

namespace Drasario.Core.Audio
{
    /// <summary>
    /// One instance is shared by every animator using this controller, so each subscriber receives
    /// callbacks from all of those animators.
    /// </summary>
    [SharedBetweenAnimators]
    public class AnimationSoundEventStateMachine : StateMachineBehaviour
    {
        #region Events

        private Action _stateExit;
        public event Action StateExit
        {
            add
            {
                // Removing first keeps the invocation list free of duplicates.
                _stateExit -= value;
                _stateExit += value;
            }
            remove
            {
                _stateExit -= value;
            }
        }

        private Action<int> _stateEnter;
        public event Action<int> StateEnter
        {
            add
            {
                _stateEnter -= value;
                _stateEnter += value;
            }
            remove
            {
                _stateEnter -= value;
            }
        }

        #endregion

        override public void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            base.OnStateExit(animator, stateInfo, layerIndex);
            _stateExit?.Invoke();
        }

        override public void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            base.OnStateEnter(animator, stateInfo, layerIndex);
            _stateEnter?.Invoke(layerIndex);
        }
    }
}

/*
 * Base for behaviours that set one animator parameter when their state or sub-state machine is
 * entered, and set or restore it on exit. Subclasses supply the type-specific get and set calls
 * and the enter and exit values. This class caches the parameter hash, saves the parameter's value
 * on each enter, and on exit writes either ExitValue or that saved value, depending on the
 * serialized modifiers. The per-state callbacks act only while _isOnStateMachine is false; once a
 * state machine callback sets it to true, it stays true for the behaviour's lifetime.
 */
using UnityEngine;

namespace Drasario.Core.Animation
{
    /// <summary>
    /// Changes an animator parameter according to state machine entering and exiting.
    /// </summary>
    public abstract class AnimatorParameterSetter<T_Param> : StateMachineBehaviour
    {
        //--------------------------
        // Serialized Fields
        //--------------------------
        [SerializeField]
        [Tooltip("Must correspond to an equally named parameter on animator controller.")]
        private string _paramName = "ParameterName";
        [SerializeField]
        [Tooltip("What do we need to do on enter.")]
        private ModifierOnEnter _modifyOnEnter = ModifierOnEnter.Modify;
        [SerializeField]
        [Tooltip("What do we need to do on exit.")]
        private ModifierOnExit _modifyOnExit = ModifierOnExit.Restore;

        /// <summary>
        /// State machine just entered?
        /// </summary>
        private bool _isOnStateMachine = false;
        /// <summary>
        /// int.MaxValue marks the hash as not computed yet; every callback calls TryGetHashes
        /// before using it.
        /// </summary>
        private int _parameterHash = int.MaxValue;
        /// <summary>
        /// Value read on the last enter; it is written back when the exit modifier is Restore.
        /// </summary>
        private T_Param _valueOnEnter;

        //--------------------------
        // Implementation
        //--------------------------
        protected abstract T_Param EnterValue { get; }
        protected abstract T_Param ExitValue { get; }
        public override void OnStateMachineEnter(Animator animator, int stateMachinePathHash)
        {
            base.OnStateMachineEnter(animator, stateMachinePathHash);
            _isOnStateMachine = true;
            TryGetHashes();
            // Entry for a sub-state machine is handled here, and OnStateEnter then skips its own
            // handling because the flag is set.
            TryChangeParameterEnter(animator, _modifyOnEnter);
        }

        public override void OnStateMachineExit(Animator animator, int stateMachinePathHash)
        {
            base.OnStateMachineExit(animator, stateMachinePathHash);
            _isOnStateMachine = true;
            TryGetHashes();
            TryChangeParameterExit(animator, _modifyOnExit);
        }

        public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            base.OnStateEnter(animator, stateInfo, layerIndex);
            // Only for a behaviour on a plain state, where no state machine callback has set the
            // flag.
            if (!_isOnStateMachine)
            {
                TryGetHashes();
                TryChangeParameterEnter(animator, _modifyOnEnter);
            }
        }

        public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            base.OnStateExit(animator, stateInfo, layerIndex);
            // Mirrors OnStateEnter, so exit is handled by the state callback only while no state
            // machine callback has run.
            if (!_isOnStateMachine)
            {
                TryGetHashes();
                TryChangeParameterExit(animator, _modifyOnExit);
            }
        }

        /// <summary>
        /// Tries to cache the parameter hash.
        /// </summary>
        private void TryGetHashes()
        {
            if (_parameterHash == int.MaxValue)
            {
                _parameterHash = Animator.StringToHash(_paramName);
            }
        }
        private void TryChangeParameterEnter(Animator animator, ModifierOnEnter modifier)
        {
            // The value is saved before any change, even when the modifier leaves the parameter
            // alone, so Restore brings back what the parameter held at entry.
            _valueOnEnter = GetAnimatorParameterValue(animator, _parameterHash);

            // Modifier values other than Modify fall through the switch and leave the parameter
            // unchanged.
            switch (modifier)
            {
                case ModifierOnEnter.Modify:
                    {
                        SetAnimatorParameterValue(animator, _parameterHash, EnterValue);
                        return;
                    }
            }
        }

        private void TryChangeParameterExit(Animator animator, ModifierOnExit modifier)
        {
            // Any modifier value other than Modify or Restore leaves the parameter unchanged.
            switch (modifier)
            {
                case ModifierOnExit.Modify:
                    {
                        SetAnimatorParameterValue(animator, _parameterHash, ExitValue);
                        return;
                    }
                case ModifierOnExit.Restore:
                    {
                        // If no enter has run before this exit, _valueOnEnter still holds the
                        // type's default, so that default is written.
                        SetAnimatorParameterValue(animator, _parameterHash, _valueOnEnter);
                        return;
                    }
            }
        }
        protected abstract T_Param GetAnimatorParameterValue(Animator animator, int parameterHash);
        protected abstract void SetAnimatorParameterValue(Animator animator, int parameterHash, T_Param EnterValue);
    }
}

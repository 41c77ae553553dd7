/*
 * Supplies the int version of AnimatorParameterSetter. The base class decides when to set or
 * restore the parameter, and this class reads and writes it with Animator.GetInteger and
 * SetInteger using the serialized enter and exit values.
 */
using UnityEngine;

namespace Drasario.Core.Animation
{
    /// <summary>
    /// Changes an animator integer parameter according to state machine entering and exiting.
    /// </summary>
    public class AnimatorIntegerSetter : AnimatorParameterSetter<int>
    {
        //--------------------------
        // Serialized Fields
        //--------------------------
        [SerializeField]
        private int _enterValue = 0;
        /// <summary>
        /// Both values default to 0, so a Modify on enter or exit writes 0 unless the value is
        /// changed in the inspector.
        /// </summary>
        [SerializeField]
        private int _exitValue = 0;

        //--------------------------
        // Implementation
        //--------------------------
        protected override int EnterValue => _enterValue;
        protected override int ExitValue => _exitValue;
        protected override int GetAnimatorParameterValue(Animator animator, int parameterHash)
        {
            return animator.GetInteger(parameterHash);
        }

        protected override void SetAnimatorParameterValue(Animator animator, int parameterHash, int value)
        {
            animator.SetInteger(parameterHash, value);
        }
    }

}

/*
 * Supplies the bool version of AnimatorParameterSetter. The base class decides when to set or
 * restore the parameter, and this class reads and writes it with Animator.GetBool and SetBool
 * using the serialized enter and exit values.
 */
using UnityEngine;

namespace Drasario.Core.Animation
{
    /// <summary>
    /// Changes an animator boolean parameter according to state machine entering and exiting.
    /// </summary>
    public class AnimatorBooleanSetter : AnimatorParameterSetter<bool>
    {
        //--------------------------
        // Serialized Fields
        //--------------------------
        [SerializeField]
        private bool _enterValue = true;
        /// <summary>
        /// With the defaults true on enter and false on exit, the parameter is on inside the state
        /// and off after it, but only when the exit mode is Modify.
        /// </summary>
        [SerializeField]
        private bool _exitValue = false;

        //--------------------------
        // Implementation
        //--------------------------
        protected override bool EnterValue => _enterValue;
        protected override bool ExitValue => _exitValue;
        protected override bool GetAnimatorParameterValue(Animator animator, int parameterHash)
        {
            return animator.GetBool(parameterHash);
        }

        protected override void SetAnimatorParameterValue(Animator animator, int parameterHash, bool value)
        {
            animator.SetBool(parameterHash, value);
        }
    }

}

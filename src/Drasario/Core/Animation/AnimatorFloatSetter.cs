/*
 * Supplies the float version of AnimatorParameterSetter. The base class decides when to set or
 * restore the parameter, and this class reads and writes it with Animator.GetFloat and SetFloat
 * using the serialized enter and exit values.
 */
using UnityEngine;

namespace Drasario.Core.Animation
{
    /// <summary>
    /// Changes an animator float parameter according to state machine entering and exiting.
    /// </summary>
    public class AnimatorFloatSetter : AnimatorParameterSetter<float>
    {
        //--------------------------
        // Serialized Fields
        //--------------------------
        [SerializeField]
        private float _enterValue = 0f;
        /// <summary>
        /// Both values default to 0, so a Modify on enter or exit writes 0 unless the value is
        /// changed in the inspector.
        /// </summary>
        [SerializeField]
        private float _exitValue = 0f;

        //--------------------------
        // Implementation
        //--------------------------
        protected override float EnterValue => _enterValue;
        protected override float ExitValue => _exitValue;
        protected override float GetAnimatorParameterValue(Animator animator, int parameterHash)
        {
            return animator.GetFloat(parameterHash);
        }

        protected override void SetAnimatorParameterValue(Animator animator, int parameterHash, float value)
        {
            animator.SetFloat(parameterHash, value);
        }
    }

}

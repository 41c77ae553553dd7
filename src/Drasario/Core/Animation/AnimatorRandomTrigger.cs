/*
 * Fires an animator trigger after a random delay once its state or sub-state machine is entered,
 * and keeps firing after new random delays when _repeat is set. Entering caches the trigger hash
 * and draws the first delay without firing, and OnStateUpdate counts the delay down with
 * Time.deltaTime and fires when it reaches zero. Without _repeat, the countdown is not restarted
 * after the first fire, so later updates do nothing until the next enter.
 */
using UnityEngine;

namespace Drasario.Core.Animation
{
    /// <summary>
    /// Randomly fires animator's triggers according to random lapse.
    /// </summary>
    public class AnimatorRandomTrigger : StateMachineBehaviour
    {
        //--------------------------
        // Serialized Fields
        //--------------------------
        [SerializeField]
        [Tooltip("Must correspond to an equally named trigger parameter on animator controller.")]
        private string _triggerName = "Trigger";
        [SerializeField]
        [Tooltip("If false, triggered just once. If true, another triggers will be fired.")]
        private bool _repeat = true;
        [SerializeField]
        private float _triggerMinLapse = 5.0f;
        [SerializeField]
        private float _triggerMaxLapse = 10.0f;

        // State            
        private bool _isOnStateMachine = false;
        /// <summary>
        /// int.MaxValue marks the hash as not yet computed.
        /// </summary>
        private int _triggerHash = int.MaxValue;
        /// <summary>
        /// Negative infinity means no countdown is running until an enter starts one.
        /// </summary>
        private float _triggerRemainingTime = float.NegativeInfinity;
        public override void OnStateMachineEnter(Animator animator, int stateMachinePathHash)
        {
            base.OnStateMachineEnter(animator, stateMachinePathHash);
            _isOnStateMachine = true;
            SubHierarchyEntered();
        }


        public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            base.OnStateEnter(animator, stateInfo, layerIndex);
            // Once OnStateMachineEnter has set the flag, entering states inside the machine does
            // not restart the countdown.
            if (!_isOnStateMachine)
            {
                SubHierarchyEntered();
            }
        }

        public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            base.OnStateUpdate(animator, stateInfo, layerIndex);

            // The positive check keeps an expired, non-repeating countdown from firing again on
            // later updates.
            if (_triggerRemainingTime > 0f)
            {
                _triggerRemainingTime -= Time.deltaTime;
                if (_triggerRemainingTime <= 0f)
                {
                    Trigger(animator);
                }
            }
        }

        //--------------------------
        // Implementation
        //--------------------------
        private void SubHierarchyEntered()
        {
            TryGetHashes();
            // Entering only starts the countdown; the first trigger fires when it expires.
            RandomizeTriggerLapse();
        }

        /// <summary>
        /// Tries to cache the trigger hash.
        /// </summary>
        private void TryGetHashes()
        {
            if (_triggerHash == int.MaxValue)
            {
                _triggerHash = Animator.StringToHash(_triggerName);
            }
        }

        private void Trigger(Animator animator)
        {
            // The next lapse is drawn before firing; without _repeat the timer stays at or below
            // zero after this call.
            if (_repeat)
            {
                RandomizeTriggerLapse();
            }

            animator.SetTrigger(_triggerHash);
        }

        private void RandomizeTriggerLapse()
        {
            // The float Random.Range includes both ends, so each delay lies between the min and
            // max lapse, in seconds.
            _triggerRemainingTime = Random.Range(_triggerMinLapse, _triggerMaxLapse);
        }
    }
}

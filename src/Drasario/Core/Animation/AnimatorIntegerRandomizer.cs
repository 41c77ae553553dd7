/*
 * Puts a random integer into an animator parameter when its state or sub-state machine is entered
 * and, if repeating, again after each random delay. Entering calls SubHierarchyEntered, which
 * caches the parameter hash and reads the current value, then either randomizes at once or only
 * starts the countdown. OnStateUpdate counts the delay down with Time.deltaTime and randomizes
 * when it reaches zero. A randomization restarts the countdown only when _repeat is set; otherwise
 * the timer stays at or below zero and updates do nothing.
 */
using UnityEngine;

namespace Drasario.Core.Animation
{
    /// <summary>
    /// Randomizes an animator integer parameter according length of the animation.
    /// </summary>
    public class AnimatorIntegerRandomizer : StateMachineBehaviour
    {
        [SerializeField]
        [Tooltip("Must correspond to an equally named integer parameter on animator controller.")]
        private string _integerName = "Integer";
        [SerializeField]
        private int _integerMinValue = 0;
        [SerializeField]
        private int _integerMaxValue = 1;
        [SerializeField]
        [Tooltip("If false, randomized just once. If true, other random will occur.")]
        private bool _repeat = true;
        [SerializeField]
        [Tooltip("If true, randomized as soon as possible. If not, just start a timer for randomization.")]
        private bool _randomizeAtStart = true;
        [SerializeField]
        [Tooltip("If true, a random excluding current value, will occur. If false, we can take back the value before random.")]
        private bool _excludeCurrentValueOnRandom = true;
        [SerializeField]
        private float _randomMinLapse = 5.0f;
        [SerializeField]
        private float _randomMaxLapse = 10.0f;

        /// <summary>
        /// State machine just entered?
        /// </summary>
        private bool _isOnStateMachine = false;
        /// <summary>
        /// int.MaxValue marks the hash as not yet computed.
        /// </summary>
        private int _integerHash = int.MaxValue;
        private int _currentValue = int.MaxValue;
        /// <summary>
        /// Negative infinity means no countdown is running until an enter starts one.
        /// </summary>
        private float _changeRemainingTime = float.NegativeInfinity;
        public override void OnStateMachineEnter(Animator animator, int stateMachinePathHash)
        {
            base.OnStateMachineEnter(animator, stateMachinePathHash);
            _isOnStateMachine = true;
            SubHierarchyEntered(animator);
        }


        public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            base.OnStateEnter(animator, stateInfo, layerIndex);
            // Once OnStateMachineEnter has set the flag, entry is handled there, so entering
            // states inside the machine does not restart the randomization.
            if (!_isOnStateMachine)
            {
                SubHierarchyEntered(animator);
            }
        }

        public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            base.OnStateUpdate(animator, stateInfo, layerIndex);

            // A non-positive value means no countdown is running, which keeps a finished
            // non-repeating timer from firing again.
            if(_changeRemainingTime > 0f)
            {
                _changeRemainingTime -= Time.deltaTime;
                if(_changeRemainingTime <= 0f)
                {
                    RandomizeInteger(animator);
                }
            }
        }

        //--------------------------
        // Implementation
        //--------------------------
        private void SubHierarchyEntered(Animator animator)
        {
            TryGetHashes();
            // The current value is read so that the first random pick can exclude it.
            _currentValue = animator.GetInteger(_integerHash);

            if (_randomizeAtStart)
            {
                RandomizeInteger(animator);
                return;
            }

            RandomizeNextLapse();
        }

        /// <summary>
        /// Tries to cache the parameter hash.
        /// </summary>
        private void TryGetHashes()
        {
            if (_integerHash == int.MaxValue)
            {
                _integerHash = Animator.StringToHash(_integerName);
            }
        }

        private void RandomizeInteger(Animator animator)
        {
            // The next lapse is drawn before the value is picked; without _repeat the timer is
            // left at or below zero and stops.
            if (_repeat)
            {
                RandomizeNextLapse();
            }

            _currentValue = ChoseRandomInteger();
            animator.SetInteger(_integerHash, _currentValue);
        }

        private int ChoseRandomInteger()
        {
            // A plain draw over the inclusive range is used when exclusion is off, when the range
            // holds a single value, or when the current value lies outside the range; integer
            // Random.Range excludes its max, hence the + 1.
            if (!_excludeCurrentValueOnRandom || _integerMinValue == _integerMaxValue
                || _currentValue < _integerMinValue || _currentValue > _integerMaxValue)
            {
                return Random.Range(_integerMinValue, _integerMaxValue + 1);
            }

            // Draws from one fewer value and shifts picks at or above the current value up by one,
            // which skips it with equal odds: for min 0, max 3 and current 1, the draw gives 0, 1
            // or 2, which map to 0, 2 or 3.
            int pickRandomValue = Random.Range(_integerMinValue, _integerMaxValue);
            if (pickRandomValue >= _currentValue)
            {
                pickRandomValue += 1;
            }
            return pickRandomValue;
        }

        private void RandomizeNextLapse()
        {
            // The float Random.Range includes both ends, so the delay lies between the min and max
            // lapse, in seconds as counted down by Time.deltaTime.
            _changeRemainingTime = Random.Range(_randomMinLapse, _randomMaxLapse);
        }
    }

}

/*
 * Adds a per-frame animation loop on top of the reward component. StartAnimation stores the
 * initial value, sets the animating flag and fires _onAnimationStarted. From then on, Update
 * passes that value and the frame delta to DoAnimationStepReward until StopAnimation clears the
 * flag and fires _onAnimationStopped. Subclasses decide when to stop.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Drasario.GCU3.UI
{
    public abstract class IAnimatedRewardUIComponent<T_RewardData> : IRewardUIComponent<T_RewardData>
    {
        [SerializeField]
        private UnityEvent _onAnimationStarted;
        [SerializeField]
        private UnityEvent _onAnimationStopped;

        private T_RewardData _initialRewardData = default;
        private bool _isAnimating = false;

        private void Update()
        {
            if (_isAnimating)
            {
                DoAnimationStepReward(_initialRewardData, Time.deltaTime);
            }
        }

        protected abstract void DoAnimationStepReward(T_RewardData initialRewardData, float deltaTime);

        protected override void OnDestroy()
        {
            // The initial value is released the same way as the reward data that base.OnDestroy
            // releases. DisposeRewardData acts only on IDisposable or IDeletable values.
            if (_initialRewardData != null)
            {
                DisposeRewardData(_initialRewardData);
                _initialRewardData = default;
            }
            base.OnDestroy();
        }

        public virtual void StartAnimation(T_RewardData initialValue)
        {
            _initialRewardData = initialValue;
            _isAnimating = true;
            _onAnimationStarted?.Invoke();
        }

        public virtual void StopAnimation()
        {
            _isAnimating = false;
            _onAnimationStopped?.Invoke();
        }
    }
}

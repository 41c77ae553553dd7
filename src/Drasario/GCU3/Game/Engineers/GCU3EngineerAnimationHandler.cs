/*
 * Wraps an engineer's Animator. It records the Animator's original controller so overrides can be
 * undone, drives an integer motion parameter, and scales playback speed from walking speed. Start
 * must run before SetMotion, because the parameter hash is computed there. Stop restores the
 * recorded controller. Every member except ResetSpeed checks for a missing animator and does
 * nothing when there is none.
 */
using System;
using Drasario.Common;
using Drasario.GCU3.Animations;
using UnityEngine;

namespace Drasario.GCU3.Game.Engineers
{
    [Serializable]
    public class GCU3EngineerAnimationHandler
    {
        [Header("Animation Parameters")]
        [SerializeField, Tooltip("Name of the parameter for Engineer motion")]
        string _motionParameterName = "Motion";
        [SerializeField, Tooltip("Animator that is associated with engineer")]
        Animator _animator;
        [SerializeField, Tooltip("Behaviour that will be the source of synchronization when interacting with other animators. This should be put alongside the Animator")]
        AnimatorEventsObjectReceiver _animatorEventsObjectReceiver;
        [Header("Walking speed")]
        [SerializeField, Range(0.01f, 50.0f), Tooltip("Walking animation reference speed (in m/s)")]
        float _unscaledWalkingSpeed = 1.0f;
        /// <summary>
        /// A factor of 0 keeps the animator speed at 1 whatever the walking speed. A factor of 1
        /// makes the speed follow the walking speed ratio exactly.
        /// </summary>
        [SerializeField, Range(0.0f, 1.0f), Tooltip("Attenuation factor between unscaled and resulting speed")]
        float _walkingSpeedAnimatorScaleFactor = 0.5f;

        public Animator Animator => _animator;
        public AnimatorEventsObjectReceiver AnimatorEventsObjectReceiver => _animatorEventsObjectReceiver;

        RuntimeAnimatorController _defaultAnimationController;
        bool _started;
        int _motionParameterHash;
        int _motion = int.MaxValue;

        internal void Start()
        {
            _started = true;
            
            // The hash is computed only here, so SetMotion called before Start writes to the
            // parameter with hash 0.
            _motionParameterHash = Animator.StringToHash(_motionParameterName);

            if (_animator == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.PerformanceShop.Engineers>(
                    "Start is called even though no _animator has been set on the GCU3EngineerAnimationHandler!");
            }

            // The controller is recorded once, at Start. Passing null to
            // OverrideAnimatorController later restores this one.
            _defaultAnimationController = _animator?.runtimeAnimatorController;
        }

        internal void Stop()
        {
            OverrideAnimatorController(null);

            _started = false;
        }

        public void OverrideAnimatorController(RuntimeAnimatorController animatorController)
        {
            if (_animator == null) return;
            // A null argument falls back to the controller recorded at Start.
            _animator.runtimeAnimatorController = animatorController ?? _defaultAnimationController; // note: directly setting the controller seems to be enough
            // Rebind makes the animator rebuild its bindings and state for the controller it was
            // just given.
            _animator.Rebind();
            _animator.Update(0f); // note: To apply new values
        }

        public void SetMotion(int motion)
        {
            _motion = motion;
            _animator?.SetInteger(_motionParameterHash, _motion);
        }

        public void ResetSpeed()
        {
            SetSpeed(1.0f);
            _animator.speed = 1.0f;
        }

        public void SetSpeedFromWalkingSpeed(float walkingSpeed)
        {
            // The deviation from the reference speed is attenuated around 1. With a reference of 1
            // m/s and a factor of 0.5, walking at 3 m/s gives a ratio of 2, then 1, so the speed
            // is 2.0. Walking at 0 gives -1, then -0.5, so the speed is 0.5.
            var speedRatio = (walkingSpeed / _unscaledWalkingSpeed) - 1.0f;
            var roughSpeedCalc = speedRatio * _walkingSpeedAnimatorScaleFactor;
            SetSpeed(1.0f + roughSpeedCalc);
        }

        void SetSpeed(float animatorSpeed)
        {
            if (_animator != null)
            {
                _animator.speed = animatorSpeed;
            }
        }
    }
}

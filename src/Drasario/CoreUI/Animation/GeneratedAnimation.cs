/*
 * Serializable settings for one generated animation, read by its owner through getters. The owner
 * looks up animated properties by type, fires the five UnityEvents through the Send methods, and
 * calls Delete to release the properties and the listeners. The trigger decides whether the
 * animation is tied to enabling or to an explicit call.
 */
using System;
using System.Collections.Generic;
using Drasario.CoreUI.Animation.Internals;
using UnityEngine;
using UnityEngine.Events;

namespace Drasario.CoreUI.Animation
{
    /// <summary>
    /// One animation of an <see cref="AnimationGenerator"/>: what triggers it, its animated
    /// properties (built into a legacy clip named by <see cref="Id"/>), its timing, and the events
    /// sent while it plays.
    /// </summary>
    [Serializable]
    public class GeneratedAnimation
    {
        public enum TriggerType
        {
            OnEnable,
            ScriptCalled,
        }

        [SerializeField] private string _id = string.Empty;
        [SerializeField] private TriggerType _trigger;
        [SerializeField] private AnimationKinematicsMode _kinematicsMode;
        /// <summary>
        /// By default the animation plays once, lasts a global duration of 1 with no delay, and can
        /// be stopped.
        /// </summary>
        [SerializeField] private WrapMode _wrapMode = WrapMode.Once;
        [SerializeField] private float _globalDuration = 1.0f;
        [SerializeField] private float _globalDelay;
        [SerializeField] private bool _canBeStopped = true;
        /// <summary>
        /// The list and the events are created with the instance, so a new instance can be read or
        /// fired before any values are assigned.
        /// </summary>
        [SerializeField] private List<AnimatedProperty> _animatedProperties = new List<AnimatedProperty>();
        [SerializeField] private UnityEvent _onStarted = new UnityEvent();
        [SerializeField] private UnityEvent _onStopped = new UnityEvent();
        [SerializeField] private UnityEvent _onCompleted = new UnityEvent();
        [SerializeField] private UnityEvent _onCompletedForward = new UnityEvent();
        [SerializeField] private UnityEvent _onCompletedBackwards = new UnityEvent();

        public string Id => _id;
        public TriggerType Trigger => _trigger;
        public AnimationKinematicsMode KinematicsMode => _kinematicsMode;
        public WrapMode WrapMode => _wrapMode;
        public float GlobalDuration => _globalDuration;
        public float GlobalDelay => _globalDelay;
        public bool CanBeStopped => _canBeStopped;
        public List<AnimatedProperty> AnimatedProperties => _animatedProperties;

        public UnityEvent OnStarted => _onStarted;
        public UnityEvent OnCompleted => _onCompleted;
        public UnityEvent OnCompletedForward => _onCompletedForward;
        public UnityEvent OnCompletedBackwards => _onCompletedBackwards;

        /// <summary>
        /// The first property of the given type, or null.
        /// </summary>
        public AnimatedProperty GetAnimatedProperty(AnimatedPropertyType type)
        {
            // Null entries are skipped, and when several properties share a type, only the first
            // in list order is returned.
            for (int i = 0; i < _animatedProperties.Count; i++)
            {
                var property = _animatedProperties[i];

                if (property != null && property.Type == type)
                {
                    return property;
                }
            }

            return null;
        }

        /// <summary>
        /// Each Send method uses ?. so that a null event is skipped instead of throwing.
        /// </summary>
        public void SendStartedEvent() => _onStarted?.Invoke();
        public void SendStoppedEvent() => _onStopped?.Invoke();
        public void SendCompletedEvent() => _onCompleted?.Invoke();
        public void SendCompletedForwardEvent() => _onCompletedForward?.Invoke();
        public void SendCompletedBackwardsEvent() => _onCompletedBackwards?.Invoke();

        /// <summary>
        /// Releases the properties' curves and the listeners, when the generator is destroyed.
        /// </summary>
        public void Delete()
        {
            // Every property releases its own data before the list is cleared, and null entries
            // are skipped. Afterwards the list is empty and none of the five events has listeners
            // left.
            if (_animatedProperties != null)
            {
                for (int i = 0; i < _animatedProperties.Count; i++)
                {
                    _animatedProperties[i]?.Delete();
                }

                _animatedProperties.Clear();
            }

            _onStarted?.RemoveAllListeners();
            _onStopped?.RemoveAllListeners();
            _onCompleted?.RemoveAllListeners();
            _onCompletedForward?.RemoveAllListeners();
            _onCompletedBackwards?.RemoveAllListeners();
        }
    }
}

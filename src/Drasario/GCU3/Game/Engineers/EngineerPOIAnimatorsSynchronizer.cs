/*
 * Forwards animation parameter events from an engineer's event receiver to a second animator set
 * in the inspector, so that animator plays in step with the engineer's. TrySynchronizeAnimations
 * picks the engineer handler whose receiver becomes the source. SetSynchronizationSource
 * unsubscribes the previous receiver before it subscribes the new one, so at most one source feeds
 * this component at a time. OnDestroy passes null, which detaches from the current source.
 */
using Drasario.GCU3.Animations;
using UnityEngine;

namespace Drasario.GCU3.Game.Engineers
{
    public class EngineerPOIAnimatorsSynchronizer : MonoBehaviour, IEngineerAnimatedPOI
    {
        [SerializeField, Tooltip("Target animator, to which events coming from the engineer's animator will be transmitted")]
        Animator _synchronizedAnimator;

        AnimatorEventsObjectReceiver _currentSynchronizationSource;

        void OnDestroy()
        {
            TrySynchronizeAnimations(null);
        }

        public bool TrySynchronizeAnimations(GCU3EngineerAnimationHandler engineerAnimationHandler)
        {
            // With no target animator, the method returns false and leaves the current
            // subscription untouched.
            if (_synchronizedAnimator == null) return false;
            
            // A null handler gives a null receiver, which only unsubscribes from the current
            // source.
            SetSynchronizationSource(engineerAnimationHandler?.AnimatorEventsObjectReceiver);
            return true;
        }

        void SetSynchronizationSource(AnimatorEventsObjectReceiver sourceReceiver)
        {
            // Returning early when the source is unchanged stops the same handler from being
            // subscribed twice.
            if (_currentSynchronizationSource == sourceReceiver) return;

            if (_currentSynchronizationSource != null)
            {
                _currentSynchronizationSource.ParameterReceived -= OnParameterReceived;
            }
            
            _currentSynchronizationSource = sourceReceiver;

            if (_currentSynchronizationSource != null)
            {
                _currentSynchronizationSource.ParameterReceived += OnParameterReceived;
            }
        }

        private void OnParameterReceived(AnimationClipEventObject eventObject)
        {
            eventObject.SetValueToAnimator(_synchronizedAnimator);
        }
    }
}

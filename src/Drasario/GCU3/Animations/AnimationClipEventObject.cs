/*
 * Bridges Animator state callbacks and parameter assets to C# code. StateMachineEventsProvider
 * sits on an Animator state and raises StateEntered and StateExited, with the state info and
 * layer, each time Unity enters or leaves that state. Each AnimationClipEventObject asset holds a
 * parameter name, and its subclasses add a value; SetValueToAnimator hashes the name once and
 * writes the value through the typed override. AnimatorEventsObjectReceiver takes a
 * UnityEngine.Object through SendParameter, casts it to AnimationClipEventObject and forwards it
 * to ParameterReceived subscribers, which can then apply it to an animator.
 */
using System;
using UnityEngine;

namespace Drasario.GCU3.Animations
{
    public sealed class StateMachineEventsProvider : StateMachineBehaviour
    {
         public delegate void StateMachineDelegate(AnimatorStateInfo stateInfo, int layerIndex);
         
         private StateMachineDelegate _stateEnteredEvent;
         public event StateMachineDelegate StateEntered
         {
             add
             {
                 // Removing before adding means a delegate subscribed twice is still called only
                 // once, so handlers that register again on every run do not pile up calls.
                 _stateEnteredEvent -= value;
                 _stateEnteredEvent += value;
             }
             remove => _stateEnteredEvent -= value;
         }

         private StateMachineDelegate _stateExitedEvent;
         public event StateMachineDelegate StateExited
         {
             add
             {
                 // Uses the same remove-then-add step as StateEntered, so duplicate subscriptions
                 // collapse into one.
                 _stateExitedEvent -= value;
                 _stateExitedEvent += value;
             }
             remove => _stateExitedEvent -= value;
         }

         public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
         {
             base.OnStateEnter(animator, stateInfo, layerIndex);
             
             // The null-conditional invoke lets a state with no subscribers pass through silently.
             _stateEnteredEvent?.Invoke(stateInfo, layerIndex);
         }
         
         public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
         {
             base.OnStateExit(animator, stateInfo, layerIndex);
             
             _stateExitedEvent?.Invoke(stateInfo, layerIndex);
         }
    }

    public abstract class AnimationClipEventObject : ScriptableObject
    {
        [Tooltip("Must correspond to an equally named parameter on animator controller.")]
        [SerializeField]
        private string _parameterName = "ParameterName";
		
        /// <summary>
        /// int.MaxValue marks the hash as not yet computed. The first ParameterHash read fills it,
        /// so later edits to _parameterName are not reflected.
        /// </summary>
        private int _parameterHash = int.MaxValue;
        private int ParameterHash
        {
            get
            {
                if (_parameterHash == int.MaxValue)
                {
                    _parameterHash = Animator.StringToHash(_parameterName);
                }
                return _parameterHash;
            }
        }

        /// <summary>
        /// This overloads the public method. Each subclass maps the hash to the Animator setter for
        /// its own parameter type.
        /// </summary>
        protected abstract void SetValueToAnimator(Animator animator, int parameterHash); 

        public void SetValueToAnimator(Animator animator)
        {
            SetValueToAnimator(animator, ParameterHash);
        }
    }

    public sealed class AnimationClipEventIntParameter : AnimationClipEventObject
    {
        [SerializeField]
        private int _parameterValue;

        protected override void SetValueToAnimator(Animator animator, int parameterHash)
        {
            animator.SetInteger(parameterHash, _parameterValue);
        }
    }


    public sealed class AnimationClipEventFloatParameter : AnimationClipEventObject
    {
        [SerializeField]
        private float _parameterValue;

        protected override void SetValueToAnimator(Animator animator, int parameterHash)
        {
            animator.SetFloat(parameterHash, _parameterValue);
        }
    }


    public sealed class AnimationClipEventBoolParameter : AnimationClipEventObject
    {
        [SerializeField]
        private bool _parameterValue;

        protected override void SetValueToAnimator(Animator animator, int parameterHash)
        {
            animator.SetBool(parameterHash, _parameterValue);
        }
    }


    public sealed class AnimationClipEventTriggerParameter : AnimationClipEventObject
    {
        protected override void SetValueToAnimator(Animator animator, int parameterHash)
        {
            // A trigger carries no value, so this subclass has no serialized value field.
            animator.SetTrigger(parameterHash);
        }
    }


    public class AnimatorEventsObjectReceiver : MonoBehaviour
    {
        private Action<AnimationClipEventObject> _parameterReceivedEvent;

        public event Action<AnimationClipEventObject> ParameterReceived
        {
            add => _parameterReceivedEvent += value;
            remove => _parameterReceivedEvent -= value;
        }

        public void SendParameter(UnityEngine.Object @object)
        {
            try
            {
                _parameterReceivedEvent?.Invoke((AnimationClipEventObject)@object);
            }
            catch (InvalidCastException)
            {
                throw new InvalidCastException($"{nameof(AnimatorEventsObjectReceiver)}::{nameof(SendParameter)} can only receive {nameof(AnimationClipEventObject)}!");
            }
        }
    }
}

/*
 * Fires the configured trigger on the configured Animator when SetTrigger is called, and skips it
 * when no Animator reference is held.
 */
using UnityEngine;

namespace Drasario.GCU3.UI
{
    public sealed class AnimatorTriggerHandler : MonoBehaviour
    {
        [SerializeField] private Animator _animator;
        [SerializeField] private string _triggerName = string.Empty;

        public void SetTrigger()
        {
            _animator?.SetTrigger(_triggerName);
        }
    }
}

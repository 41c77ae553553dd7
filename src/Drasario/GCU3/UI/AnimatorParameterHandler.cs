/*
 * Sets one bool parameter on an Animator and remembers the value, so OnEnable can apply it again
 * whenever the object is re-enabled; nothing is reapplied until SetParameterValue has been called
 * once.
 */
using UnityEngine;

namespace Drasario.GCU3.UI
{
    public sealed class AnimatorParameterHandler : MonoBehaviour
    {
        [SerializeField] private Animator _animator;
        [SerializeField] private string _parameterName = string.Empty;
        private bool? _value;

        public void SetParameterValue(in bool value)
        {
            _value = value;

            ApplyValue(in value);
        }

        private void ApplyValue(in bool value)
        {
            _animator.SetBool(_parameterName, value);
        }

        private void OnEnable()
        {
            if (_value.HasValue)
            {
                ApplyValue(_value.Value);
            }
        }

        private void OnDestroy()
        {
            _value = null;
        }
    }
}

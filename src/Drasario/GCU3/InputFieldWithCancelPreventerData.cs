/*
 * Holds an inspector-set reference to a cancel input action, readable only inside the assembly.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace Drasario.GCU3
{
    public sealed class InputFieldWithCancelPreventerData : MonoBehaviour
    {
        internal InputActionReference CancelActionReference => _cancelActionReference;
        [SerializeField]
        private InputActionReference _cancelActionReference = default;

    }
}

/*
 * Serializable pair of an InputActionAsset and an integer priority, both set in the Inspector and
 * read-only from code.
 */
using UnityEngine.InputSystem;
using UnityEngine;

namespace Drasario.Core.Inputs
{
    [System.Serializable]
    public sealed class PrioritizedInputActionAsset
    {
        [SerializeField]
        private InputActionAsset _inputActionsAsset;
        public InputActionAsset InputActionsAsset => _inputActionsAsset;

        [SerializeField]
        private int _priority;
        public int Priority => _priority;
    }
}

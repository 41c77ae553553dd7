/*
 * Looks up an input action asset by name among the input manager's default assets. It returns
 * false with a null asset when no manager instance exists or when no name matches.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using Drasario.Core.Inputs;

namespace Drasario.GCU3.Input
{
    public static class InputActionHelper
    {
        public static bool TryGetInputActionAsset(string inputActionAssetName, out InputActionAsset inputActionAsset)
        {
            if (!IInputManager.HasInstance)
            {
                inputActionAsset = null;
                return false;
            }

            // Names must match exactly, and the first matching asset wins; any later asset with
            // the same name is ignored.
            foreach (var defaultInputActionAsset in IInputManager.Instance.DefaultInputActions)
            {
                if (defaultInputActionAsset.name == inputActionAssetName)
                {
                    inputActionAsset = defaultInputActionAsset;
                    return true;
                }
            }

            inputActionAsset = null;
            return false;
        }
    }
}

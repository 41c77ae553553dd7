/*
 * Lookup from input control paths to sprites, limited to the device layouts the sheet declares.
 * For an action, GetSprite reads the binding's layout and control path and finds the first sprite
 * whose path equals that control path. It keeps that sprite only if the binding's layout relates
 * to one of the sheet's layouts. The string overload skips the layout check.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using Drasario.Common;

namespace Drasario.Core.Inputs
{
    /// <summary>
    /// A ScriptableObject that represent an InputSprite Set. This set contain the layout refered to the sprites and the sprite association.
    /// </summary>
    public class InputSpriteSheet : ScriptableObject
    {
        /* Datas */
        [System.Serializable]
        public class InputSprite
        {
            /// <summary>
            /// Compared by exact string equality against the control path taken from the binding
            /// display string, so it must be stored in that same form.
            /// </summary>
            public string ControlPath;
            public Sprite Sprite;
        }

        /* ~Configurables~ */
        [Tooltip("This is the device layout name as defined by unity (\"XInputController\" for xbox, \"DualShockGamepad\" for playstation and \"Keyboard\" and \"Mouse\" for standalone")]
        [SerializeField]
        private List<InputDeviceLayout> _deviceLayouts;
        [SerializeField]
        private List<InputSprite> _inputSprites;

        /****
         ** Methods
         *****/
        public Sprite GetSprite(InputAction action, int bindingIndex, InputDevice inputDevice = null)
        {
            Sprite result = null;
            // A null action is logged and yields null; any other failed lookup also yields null.
            if (action == null)
            {
                IDrasarioLogger.LogError<CoreTags.Inputs>($"Action given as reference to find its corresponding sprite is null!", null);
                return null;
            }
            else if (TryGetInputSpriteFromAction(action, bindingIndex, out result, inputDevice))
            {
                return result;
            }
            return result;
        }
        public Sprite GetSprite(string controlPath)
        {
            if (TryGetInputSpriteFromControlPath(controlPath, out var sprite))
            {
                return sprite;
            }
            return null;
        }

        private bool TryGetInputSpriteFromAction(InputAction inputAction, int bindingIndex, out Sprite sprite, InputDevice inputDevice = null)
        {
            sprite = null;

            // Only the out values are used; the returned display string is discarded.
            inputAction.GetBindingDisplayString(bindingIndex, out string deviceLayoutName, out string controlPath);
            // The sprite is found before the layout check and is cleared again if no layout
            // qualifies.
            if (!TryGetInputSpriteFromControlPath(controlPath, out sprite))
            {
                return false;
            }

            string deviceStyle = InputStyleParser.GetInputStyleFromDevice(inputDevice).ToString();
            string deviceLayoutKey = "";
            foreach (var deviceLayout in _deviceLayouts)
            {
                deviceLayoutKey = deviceLayout.Name;
                // An empty binding layout name fails every layout, including the style test.
                // Otherwise a sheet layout qualifies if either layout derives from the other, or
                // if the sheet layout derives from the device's style name.
                if (!string.IsNullOrEmpty(deviceLayoutName)
                    && (InputSystem.IsFirstLayoutBasedOnSecond(deviceLayoutName, deviceLayoutKey)
                        || InputSystem.IsFirstLayoutBasedOnSecond(deviceLayoutKey, deviceLayoutName)
                        || InputSystem.IsFirstLayoutBasedOnSecond(deviceLayoutKey, deviceStyle)))
                {
                    return true;
                }
            }
            sprite = null;
            return false;
        }
        private bool TryGetInputSpriteFromControlPath(string controlPath, out Sprite sprite)
        {
            sprite = null;
            // Null or empty paths return false without scanning.
            if (string.IsNullOrEmpty(controlPath))
            {
                return false;
            }

            foreach (var inputSprite in _inputSprites)
            {
                // The first match in list order wins; later duplicates of the same path are never
                // reached.
                if (inputSprite.ControlPath == controlPath)
                {
                    sprite = inputSprite.Sprite;
                    return true;
                }
            }
            return false;
        }
    }
}

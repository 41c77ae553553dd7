/*
 * Shows the key bound to an input action as localized text. UpdateDisplay asks the base class for
 * a binding that matches the device layouts, then builds a catalog identifier from the context
 * filter and that binding's display string. If the identifier resolves, the localized text is
 * shown; otherwise the raw display string is. The static helpers build key and action identifiers
 * and look up localized action names without needing an instance.
 */
using Drasario.Core.Inputs;
using Drasario.Core.Localization;
using Drasario.Core.UI;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Drasario.CoreUI.Input
{
	public class InputActionText : InputActionDisplayer
	{
		[SerializeField]
		private LocalizedTextMeshPro _text;
        [Tooltip("The context filter in which the localized key are defined.")]
        [SerializeField]
        string _keyCatalogContextFilter;
		public override void UpdateDisplay()
		{
			UpdateDisplay(InputDeviceLayouts);
		}
		public override void UpdateDisplay(List<InputDeviceLayout> inputDeviceLayouts, InputDevice inputDevice = null)
		{
            // Returns before the layouts are stored, so InputDeviceLayouts keeps its earlier
            // value. Only the text component is disabled here, not its object.
            if (BindingIds.Count == 0)
            {
                _text.enabled = false;
                return;
            }
            // The parameterless overload reuses these stored layouts.
            InputDeviceLayouts = inputDeviceLayouts;
			// Only the binding index is used; the matched control string is discarded.
			if (!TryGetMatchingControl(out var bindingIndex, out string _, inputDevice))
			{
				_text.gameObject.SetActive(false);
				return;
			}
            string inputkeyIdentifier = GetInputKeyIdentifier(Action, _keyCatalogContextFilter, bindingIndex);

            _text.gameObject.SetActive(true);
            // An identifier that is not in the catalog falls back to the binding's raw display
            // string.
            if (!_text.String.SetIdentifier(inputkeyIdentifier))
            {
                _text.TextMesh.text = GetReadableStringFromBindingIndex(Action, bindingIndex);
            }
            else
            {
                _text.TextMesh.text = _text.String.Text;
            }
        }

        public static string GetInputKeyIdentifier(InputAction inputAction, string keyCatalogContextFilter, int bindingIndex)
        {
            string keyText = GetReadableStringFromBindingIndex(inputAction, bindingIndex);
            // The text is upper-cased first and then spaces become underscores. For example,
            // filter "Menu" and display "Left Shift" give "MENU_LEFT_SHIFT". Other characters are
            // left as they are.
            string inputkeyIdentifier = (keyCatalogContextFilter + "_" + keyText.ToString()).ToUpper().Replace(' ', '_');
            Common.IDrasarioLogger.Log<CoreUITags.InputAction>($"inputKeyIdentifier {inputkeyIdentifier}", null);
            return inputkeyIdentifier;
        }

        public static string GetReadableStringFromBindingIndex(InputAction inputAction, int bindingIndex) 
        { 
            // bindingIndex indexes the action's full bindings list. Interactions are left out of
            // the text.
            return inputAction.bindings[bindingIndex].ToDisplayString(InputBinding.DisplayStringOptions.DontIncludeInteractions);
        }

        public static string GetActionIdentifier(InputAction inputAction, string actionCatalogContextFilter)
        {
            // For example, action "Pause Game" with filter "Action" gives "ACTION_PAUSE_GAME".
            return (actionCatalogContextFilter + "_" + inputAction.name).ToUpper().Replace(' ', '_');
        }

        public static bool TryGetActionText(InputAction inputAction, string contextFilter, out string keyText)
        {
            LocalizedString localizedKeyName = new LocalizedString();
            string actionKeyCatalogIdentifier = GetActionIdentifier(inputAction, contextFilter);
            // A new LocalizedString is made on each call. On failure keyText is null and the
            // result is false.
            if (localizedKeyName.SetIdentifier(actionKeyCatalogIdentifier))
            {
                keyText = localizedKeyName.Text;
                return true;
            }
            keyText = null;
            return false;
        }
    }
}

/*
 * Asks the user through popups whether a remap may go ahead, for a binding that conflicts with
 * another action and for a path that is forbidden. Each method awaits its popup and returns true
 * only when the first button was pressed.
 */
using System.Threading.Tasks;
using Drasario.CoreUI.Inputs.Remapping;
using Drasario.Common;
using Drasario.CoreUI.Input;
using Drasario.Core.Localization;
using Drasario.CoreUI.Popup;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Drasario.GCU3.UI.Rebing
{
    public sealed class GCU3RemapKeyValidator : RemapKeyValidator
    {
        [SerializeField] string _keyCatalogContextFilter = "CONTROLS";
        [SerializeField] string _keyReplacementStringIdentifier = "%%CONTROL%%";

        [SerializeField] LocalizedString _conflictTitleText;
        [SerializeField] LocalizedString _conflictBodyText;
        [SerializeField] LocalizedString _conflictAcceptText;
        [SerializeField] LocalizedString _conflictCancelText;

        [SerializeField] LocalizedString _forbidenPathBodyText;

        /// <returns>true if the conflicting binding can be overriden</returns>
        public override async Task<bool> AcceptOverride(InputAction conflictingAction, InputBinding conflictingBinding, int conflictingBindingIndex)
        {
            // The conflicting binding's effective path is logged, so any override already on it is
            // what shows.
            IDrasarioLogger.Log<Drasario.CoreUI.CoreUITags.Inputs.Remapping>("remapping conflict " + conflictingBinding.effectivePath);

            var actionName = "";
            // The conflicting action's display text goes in place of the replacement identifier in
            // the body; if no text is found, UNKNOWN_ACTION is used.
            if (!InputActionText.TryGetActionText(conflictingAction, _keyCatalogContextFilter, out actionName))
            {
                actionName = "UNKNOWN_ACTION";
            }

            GCU3PopupParameters parameters = new GCU3PopupParameters()
            {
                TitleText = _conflictTitleText.Text,
                BodyText = _conflictBodyText.Text.Replace(_keyReplacementStringIdentifier, actionName),
                FirstButtonText = _conflictAcceptText.Text,
                SecondButtonText = _conflictCancelText.Text,
                ButtonCount = 2
            };

            var result = await PopupManager.Instance.RequestPopup<GCU3TwoButtonsBasicPopup>(parameters);

            return result == PopupResult.First; // returns true if first button was pressed
        }

        /// <summary>
        /// Shows a single-button notice that reuses the conflict accept text for its only button.
        /// </summary>
        public override async Task<bool> AcceptPathIsForbidden(string path)
        {
            GCU3PopupParameters parameters = new GCU3PopupParameters()
            {
                BodyText = _forbidenPathBodyText.Text,
                FirstButtonText = _conflictAcceptText.Text,
                ButtonCount = 1
            };

            var result = await PopupManager.Instance.RequestPopup<GCU3TwoButtonsBasicPopup>(parameters);

            return result == PopupResult.First;
        }
    }
}

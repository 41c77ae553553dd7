/*
 * Restores the default bindings for one player after the user confirms in a two-button popup,
 * removing overrides only on bindings whose path contains one of the configured masks. The owning
 * player defaults to index 0 and can be set with SetOwningPlayerIndex before Restore runs.
 */
using Drasario.Common;
using Drasario.Core.Localization;
using Drasario.Core.Inputs;
using Drasario.CoreUI.Popup;
using Drasario.GCU3.Inputs;

using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Drasario.GCU3.UI.Rebind
{
    [UseVisualElements]
    public sealed class GCU3RestoreDefaultButton : MonoBehaviour
    {
        [SerializeField] LocalizedString _restoreTitleText;
        [SerializeField] LocalizedString _restoreBodyText;
        [SerializeField] LocalizedString _restoreAcceptText;
        [SerializeField] LocalizedString _restoreCancelText;
        /// <summary>
        /// Substrings matched against binding paths; for example, a mask of &lt;Keyboard&gt; would
        /// match a binding path such as &lt;Keyboard&gt;/space.
        /// </summary>
        [SerializeField] List<string> _inputMasks;
        int _owningPlayerIndex = 0;

        public async void Restore()
        {
            GCU3PopupParameters parameters = new GCU3PopupParameters()
            {
                TitleText = _restoreTitleText.Text,
                BodyText = _restoreBodyText.Text,
                FirstButtonText = _restoreAcceptText.Text,
                SecondButtonText = _restoreCancelText.Text,
                ButtonCount = 2
            };

            var popupResult = await PopupManager.Instance.RequestPopup<GCU3TwoButtonsBasicPopup>(parameters);

            // Only the first (accept) button goes on; any other popup result leaves every binding
            // as it is.
            if (popupResult != PopupResult.First)
            {
                return;
            }

            var action = PlayerInput.GetPlayerByIndex(_owningPlayerIndex).actions;

            foreach (var map in action.actionMaps)
            {
                foreach (var mapAction in map.actions)
                {
                    for (int i = 0; i < mapAction.bindings.Count; i++)
                    {
                        var binding = mapAction.bindings[i];

                        foreach (var mask in _inputMasks)
                        {
                            if (Matches(binding, mask))
                            {
                                // Overrides are removed by binding index; break stops after the
                                // first matching mask, so each binding is reset at most once.
                                mapAction.RemoveBindingOverride(i);
                                break;
                            }
                        }
                    }
                }
            }

            // Sent once after all maps are processed rather than once for each binding removed.
            InputManager.Instance.SendBindingChangedEvent(null);
        }

        public void SetOwningPlayerIndex(int owningPlayerIndex)
        {
            _owningPlayerIndex = owningPlayerIndex;
        }

        /// <summary>
        /// Checks the binding's path rather than its effective path, so a binding is matched by its
        /// default path and not by the override being removed.
        /// </summary>
        bool Matches(InputBinding inputBinding, string mask)
        {
            if (inputBinding.path != null && inputBinding.path.Contains(mask))
            {
                return true;
            }

            return false;
        }
    }
}

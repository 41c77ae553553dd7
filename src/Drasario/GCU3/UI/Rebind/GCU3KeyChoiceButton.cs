/*
 * Opens a popup with no buttons that names the action being remapped when the button is clicked,
 * and closes it through a cancellation token once the RemapKey reports that remapping was
 * cancelled or ended. Listeners are added in Awake and removed in OnDestroy, which also disposes
 * the token source.
 */
using Drasario.Common;
using Drasario.CoreUI.Inputs.Remapping;
using Drasario.CoreUI.Input;
using Drasario.CoreUI.Popup;
using Drasario.Core.Localization;

using System.Threading;
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.GCU3.UI.Rebind
{
    [UseVisualElements]
    public sealed class GCU3KeyChoiceButton : MonoBehaviour
    {
        [SerializeField] Button _button;
        [SerializeField] RemapKey _remapKey;
        [SerializeField] string _keyCatalogContextFilter = "CONTROLS";
        [SerializeField] string _keyReplacementStringIdentifier = "%%CONTROL%%";
        [SerializeField] LocalizedString _keyChoiceMenuTitle;
        [SerializeField] LocalizedString _keyChoiceMenuBody;

        CancellationTokenSource _cancellationTokenSource = null;

        void Awake()
        {
            _button.onClick.AddListener(OnButtonPressed);
            _remapKey.InternalRemappingCanceled += CancelPopup;
            _remapKey.InternalRemappingEnded += CancelPopup;
        }

        void OnDestroy()
        {
            _button.onClick.RemoveListener(OnButtonPressed);
            _remapKey.InternalRemappingCanceled -= CancelPopup;
            _remapKey.InternalRemappingEnded -= CancelPopup;
            DisposeCancellationToken();
        }

        void DisposeCancellationToken()
        {
            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Dispose();
                _cancellationTokenSource = null;
            }
        }

        /// <summary>
        /// The action's display text is looked up with the context filter and put in place of the
        /// identifier in both title and body; without a match the text UNKNOWN_ACTION is used.
        /// </summary>
        async void OnButtonPressed()
        {
            string actionName = "";
            if (!InputActionText.TryGetActionText(_remapKey.RemapAction(false), _keyCatalogContextFilter, out actionName))
            {
                actionName = "UNKNOWN_ACTION";
            }

            GCU3PopupParameters parameters = new GCU3PopupParameters()
            {
                TitleText = _keyChoiceMenuTitle.Text.Replace(_keyReplacementStringIdentifier, actionName),
                BodyText = _keyChoiceMenuBody.Text.Replace(_keyReplacementStringIdentifier, actionName),
                ButtonCount = 0
            };

            // Any earlier token source is disposed first, so only the latest popup's token is kept
            // and cancelled.
            DisposeCancellationToken();
            _cancellationTokenSource = new CancellationTokenSource();

            await PopupManager.Instance.RequestPopup<GCU3TwoButtonsBasicPopup>(parameters, _cancellationTokenSource.Token);
        }

        void CancelPopup()
        {
            _cancellationTokenSource.Cancel();
        }
    }
}

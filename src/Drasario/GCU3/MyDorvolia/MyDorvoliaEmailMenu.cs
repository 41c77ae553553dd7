/*
 * Asks the user for an email address. A serialized regex checks the address when editing ends,
 * which shows or hides a format error and enables or disables continue. On continue the address is
 * checked again locally and then sent to the service for validation. Network and service failures
 * show a message and return false, so the base menu raises no continue event. A separate skip
 * button raises SkipRequest.
 */
using Drasario.Common;
using Drasario.Core.Localization;
using Drasario.GCU3.Network;
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.GCU3.MyDorvolia
{
    public sealed class MyDorvoliaEmailMenu : IMyDorvoliaMenu<MyDorvoliaEmailMenuContext>
    {
        [SerializeField]
        private TMP_InputField _emailInputField;
        [SerializeField]
        private Button _skipButton;
        [SerializeField]
        private TextMeshProUGUI _errorText;

        [Header("Errors")]
        [SerializeField]
        private LocalizedString _invalidEmailFormatError;
        [SerializeField]
        private LocalizedString _networkErrorText;

        [Header("Regex for email validation")]
        [SerializeField]
        private string _emailRegex;

        private System.Action _skipRequestEvent;

        /// <summary>
        /// Reads the field live, so it returns whatever text is in it now, whether or not it was
        /// validated.
        /// </summary>
        internal string Email 
        { 
            get 
            { 
                return _emailInputField.text;
            } 
        }

        public event System.Action SkipRequest
        {
            add
            {
                // Removing before adding keeps each handler subscribed at most once.
                _skipRequestEvent -= value;
                _skipRequestEvent += value;
            }
            remove
            {
                _skipRequestEvent -= value;
            }
        }

        protected override void Awake()
        {
            base.Awake();

            _emailInputField.onEndEdit.AddListener(OnEmailEditEnded);
            _skipButton.onClick.AddListener(OnSkipButtonClicked);

            _errorText.enabled = false;

            // Continue stays disabled until an edit ends with an address that matches the regex.
            SetDisableContinueButton(true);
        }

        protected override void OnDestroy()
        {
            if (_emailInputField != null)
            {
                _emailInputField.onEndEdit.RemoveListener(OnEmailEditEnded);
            }

            if (_skipButton != null)
            {
                _skipButton.onClick.RemoveListener(OnSkipButtonClicked);
            }

            base.OnDestroy();
        }

        public override void Hide()
        {
            // The error text is hidden so that it isn't still showing the next time the menu is
            // opened.
            _errorText.enabled = false;
            base.Hide();
        }

        private bool IsEmailValid(string email)
        {
            return Regex.IsMatch(email, _emailRegex);
        }

        protected override async Task<bool> TryContinue()
        {
            // A second local check catches text changed without an end-edit, which saves a service
            // call.
            if (!IsEmailValid(_emailInputField.text))
            {
                return false;
            }

            var requestDTO = new ValidateEmailFormatRequestDTO()
            {
                email = _emailInputField.text
            };

            IDrasarioLogger.LogDebug<GCU3Tags.MyDorvolia>(GetType().Name, $"Requesting email validation...");
            var serviceResponse = await DorvoliaService.Instance.ValidateEmailFormat(requestDTO);

            // Network failures are checked first. Every failure returns false and leaves the user
            // on this menu.
            if (serviceResponse.IsNetworkError)
            {
                NotifyNetworkError();
                return false;
            }
            else if (!serviceResponse.IsSuccess)
            {
                IDrasarioLogger.LogError<GCU3Tags.MyDorvolia>(GetType().Name, $"Failed to validate the email: {serviceResponse.FunctionalErrorCode}");
                // The service's reason is shown only when a response body exists. Otherwise the
                // error is only logged.
                if (serviceResponse.Response != null)
                {
                    _errorText.text = serviceResponse.Response.Reason;
                    _errorText.enabled = true;
                }
                return false;
            }

            IDrasarioLogger.LogDebug<GCU3Tags.MyDorvolia>(GetType().Name, $"email validated.");

            return true;
        }

        internal void NotifyNetworkError()
        {
            _errorText.text = _networkErrorText.Text;
            _errorText.enabled = true;
        }

        private void EnableEmailFormatError(bool enable)
        {
            // The format message is written even when it is being hidden, so a later enable always
            // shows that message.
            _errorText.text = _invalidEmailFormatError.Text;
            _errorText.enabled = enable;
        }

        private void OnEmailEditEnded(string newEmail)
        {
            var isEmailValid = IsEmailValid(newEmail);

            EnableEmailFormatError(!isEmailValid);
            SetDisableContinueButton(!isEmailValid);
        }

        private void OnSkipButtonClicked()
        {
            _skipRequestEvent?.Invoke();
        }
    }
}

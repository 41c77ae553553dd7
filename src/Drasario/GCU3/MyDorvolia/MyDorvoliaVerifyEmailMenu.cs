/*
 * Email verification step of the MyDorvolia flow. Showing the menu starts a loop that polls the
 * account service at a fixed interval and updates the success object, the skip button and the
 * continue button from each result. Continuing checks confirmation again and shows an error when
 * the account is not confirmed. The resend button sends a new confirmation email behind a
 * cooldown, and the skip button raises an event for the owner to handle. SetEmail must be called
 * before Show, because every request uses the stored email.
 */
using UnityEngine;
using System;
using Drasario.Core.Localization;
using UnityEngine.UI;
using TMPro;
using Drasario.GCU3.Network;
using Drasario.GCU3.UI;
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Core.UI;

namespace Drasario.GCU3.MyDorvolia
{
    public sealed class MyDorvoliaVerifyEmailMenu : IMyDorvoliaMenu<MyDorvoliaVerifyEmailMenuContext>
    {
        #region Events
        /// <summary>
        /// Removing before adding keeps the same handler from being subscribed twice, so repeated
        /// subscriptions still invoke it only once per skip.
        /// </summary>
        public event Action SkipRequested
        {
            add
            {
                _skipRequestedEvent -= value;
                _skipRequestedEvent += value;
            }
            remove => _skipRequestedEvent -= value;
        }
        #endregion Events

        #region Serialized Editor Fields
        /// <summary>
        /// Polling interval in seconds, converted to milliseconds with Constants.SToMS for each
        /// delay.
        /// </summary>
        [SerializeField] float _verifyEmailValidatedCycleDurationInS = 1f;
        /// <summary>
        /// Key in the read-email text that SetEmail replaces with the email address.
        /// </summary>
        [SerializeField] string _readEmailTextReplacementKey = string.Empty;
        [SerializeField] Button _resendValidationEmailButton;
        [SerializeField] ButtonUIHandler _resendValidationEmailButtonUIHandler;
        [SerializeField] Button _skipMyDorvoliaButton;
        [SerializeField] ButtonUIHandler _skipMyDorvoliaButtonUIHandler;
        [SerializeField] TextMeshProUGUI _errorText;
        [SerializeField] LocalizedString _emailNotVerifiedString;
        [SerializeField] LocalizedString _networkErrorText;
        [SerializeField] CooldownAction _resendEmailCooldown;
        [SerializeField] GameObject _objectToEnableWhenEmailValided;
        [SerializeField] LocalizedTextMeshPro _readEmailText;

        #endregion Serialized Editor Fields

        #region Private Fields
        string _email = string.Empty;
        bool _isEmailValidated;
        Action _skipRequestedEvent;
        #endregion Private Fields

        #region Unity Methods
        protected override void Awake()
        {
            _resendValidationEmailButton.onClick.AddListener(OnResendValidationEmailButtonClicked);
            _skipMyDorvoliaButton.onClick.AddListener(OnSkipButtonClicked);
            // Continue starts disabled, and only a confirmed result in the polling loop enables
            // it.
            SetDisableContinueButton(true);
            DisplayEmailNotVerifiedErrorMessage(false);
            base.Awake();
        }

        protected override void OnDestroy()
        {
            if (_resendValidationEmailButton != null)
            {
                _resendValidationEmailButton.onClick.RemoveListener(OnResendValidationEmailButtonClicked);
            }

            if (_skipMyDorvoliaButton != null)
            {
                _skipMyDorvoliaButton.onClick.RemoveListener(OnSkipButtonClicked);
            }
            base.OnDestroy();
        }
        #endregion Unity Methods

        #region IMyDorvoliaMenu
        public override void Show()
        {
            base.Show();
            // The polling loop never sets this flag itself, so it keeps running until TryContinue
            // records a confirmed check.
            _isEmailValidated = false;
            AutoVerifyEmailValidation();
        }

        public override void Hide()
        {
            // Clears any error text so that it does not reappear on the next Show.
            _errorText.enabled = false;
            base.Hide();
        }

        protected override async Task<bool> TryContinue()
        {
            // The service is queried before the cached flag is read, so a request is made even
            // when confirmation is already known.
            bool isEmailValidated = await IsEmailValidated();
            if (_isEmailValidated)
            {
                return true;
            }

            // Caching the confirmed result also ends the polling loop on its next pass.
            if (isEmailValidated)
            {
                _isEmailValidated = true;
                return true;
            }

            DisplayEmailNotVerifiedErrorMessage(isDisplayed: true);
            return false;
        }
        #endregion IMyDorvoliaMenu

        #region Internal Methods
        internal void SetEmail(string email)
        {
            _email = email;
            // Registers the email as the replacement for the configured key so that the read-email
            // text shows it.
            _readEmailText.AddReplacementString(_readEmailTextReplacementKey, email);
        }

        internal void SetNetworkError()
        {
            _errorText.text = _networkErrorText.Text;
            _errorText.enabled = true;
        }
        #endregion Internal Methods

        #region Private Methods
        /// <summary>
        /// Runs detached from Show as an async void method. Each pass waits the interval, queries
        /// the service, hides any error text, and then shows the success object, disables skip and
        /// enables continue only when the account is confirmed. A failed request counts as not
        /// confirmed, so the controls return to the unconfirmed state.
        /// </summary>
        async void AutoVerifyEmailValidation()
        {
            while (!_isEmailValidated)
            {
                await Task.Delay((int)(_verifyEmailValidatedCycleDurationInS * Constants.SToMS));
                bool isEmailValidated = await IsEmailValidated();
                _errorText.enabled = false;
                _objectToEnableWhenEmailValided.SetActive(isEmailValidated);
                _skipMyDorvoliaButtonUIHandler.SetDisabled(isEmailValidated);
                SetDisableContinueButton(!isEmailValidated);
            }
        }

        void DisplayEmailNotVerifiedErrorMessage(bool isDisplayed)
        {
            if (isDisplayed)
            {
                _errorText.text = _emailNotVerifiedString.Text;
            }
            _errorText.enabled = isDisplayed;
        }

        private async void ResendValidationEmail()
        {
            ServiceResponse<DorvoliaBaseResponseDTO, SendConfirmationRequest.SendConfirmationError> serviceResponse = await DorvoliaService.Instance.ResendConfirmationEmail(_email);
            // A network failure shows the network error text and starts no cooldown, so the button
            // stays enabled.
            if (serviceResponse.IsNetworkError)
            {
                _errorText.text = _networkErrorText.Text;
                _errorText.enabled = true;
                return;
            }

            // A functional error is only logged: nothing is shown to the user, and the button
            // stays usable right away.
            if (!serviceResponse.IsSuccess)
            {
                IDrasarioLogger.LogError<GCU3Tags.MyDorvolia>(GetType().Name, $"Failed to resend the confirmation email: {serviceResponse.FunctionalErrorCode}");
                return;
            }

            IDrasarioLogger.Log<GCU3Tags.MyDorvolia>(GetType().Name, $"Successfully resend the confirmation email: {serviceResponse.Response.data}");
            // Only a successful send disables the button, and the cooldown callback enables it
            // again when the cooldown ends.
            _resendValidationEmailButtonUIHandler.SetDisabled(true);
            _resendEmailCooldown.StartCooldown(EnableResendValidationEmailButton);
        }

        void EnableResendValidationEmailButton()
        {
            _resendValidationEmailButtonUIHandler.SetDisabled(false);
        }

        async Task<bool> IsEmailValidated()
        {
            // Any unsuccessful response, whether network or functional, is logged and treated as
            // not confirmed. On success, the response's boolean data is the answer.
            ServiceResponse<DorvoliaBoolResponseDTO, AccountConfirmationVerificationRequest.AccountConfirmationVerificationError> serviceResponse = await DorvoliaService.Instance.IsAccountConfirmed(_email);
            if (!serviceResponse.IsSuccess)
            {
                IDrasarioLogger.LogError<GCU3Tags.MyDorvolia>(GetType().Name, $"Failed to request the account confirmation for email \"{_email}\": {serviceResponse.FunctionalErrorCode}");
                return false;
            }

            return serviceResponse.Response.data;
        }
        #endregion Private Methods

        #region Internal Events Callbacks
        private void OnResendValidationEmailButtonClicked()
        {
            // Clicks during a running cooldown are logged and ignored, in addition to the button
            // being disabled.
            if (_resendEmailCooldown.IsRunning)
            {
                IDrasarioLogger.Log<GCU3Tags.MyDorvolia>(GetType().Name, "Resend Validation Email under cooldown...");
                return;
            }
            ResendValidationEmail();
        }

        void OnSkipButtonClicked()
        {
            // The event is null when no handler is subscribed, in which case a skip click does
            // nothing.
            _skipRequestedEvent?.Invoke();
        }
        #endregion Internal Events Callbacks
    }
}

/*
 * Asks for the password of an existing account. Continue is enabled when editing ends with a
 * non-blank password, and TryContinue accepts the same check without any service call. Credential
 * and network errors are shown when outside code calls the internal Notify methods. The
 * forgotten-password button raises ForgottenPasswordRequest unless the serialized cooldown is
 * still running.
 */
using Drasario.Common;
using Drasario.Core.Localization;
using Drasario.GCU3.UI;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.GCU3.MyDorvolia
{
    public sealed class MyDorvoliaExistingAccountMenu : IMyDorvoliaMenu<MyDorvoliaExistingAccountMenuContext>
    {
        [SerializeField]
        private Button _forgottenPasswordButton;
        [SerializeField]
        private ButtonUIHandler _forgottenPasswordButtonUIHandler;
        [SerializeField]
        private TMP_InputField _passwordInputField;
        [SerializeField]
        private TextMeshProUGUI _errorMessage;

        [SerializeField]
        private LocalizedString _incorrectPasswordString;
        [SerializeField]
        private LocalizedString _networkErrorText;

        [SerializeField]
        private CooldownAction _passwordResetEmailCooldown;

        private System.Action _forgottenPasswordRequestEvent;

        /// <summary>
        /// Reads the field live, so it returns the current text, blank or not.
        /// </summary>
        internal string Password
        {
            get
            {
                return _passwordInputField.text;
            }
        }

        internal event System.Action ForgottenPasswordRequest
        {
            add
            {
                _forgottenPasswordRequestEvent -= value;
                _forgottenPasswordRequestEvent += value;
            }
            remove
            {
                _forgottenPasswordRequestEvent -= value;
            }
        }

        protected override void Awake()
        {
            base.Awake();

            _passwordInputField.onEndEdit.AddListener(OnPasswordEditEnded);
            _forgottenPasswordButton.onClick.AddListener(OnForgottenPasswordButtonClicked);

            EnableError(false);

            // Continue stays disabled until an edit ends with a non-blank password.
            SetDisableContinueButton(true);
        }

        protected override void OnDestroy()
        {
            // Dropping the subscribers stops destroyed listeners from being called through this
            // menu.
            _forgottenPasswordRequestEvent = null;

            if (_passwordInputField != null)
            {
                _passwordInputField.onEndEdit.RemoveListener(OnPasswordEditEnded);
            }

            if (_forgottenPasswordButton != null)
            {
                _forgottenPasswordButton.onClick.RemoveListener(OnForgottenPasswordButtonClicked);
            }

            base.OnDestroy();
        }

        public override void Hide()
        {
            _errorMessage.enabled = false;
            base.Hide();
        }

        internal void NotifyInvalidCreditentials()
        {
            DisplayError(_incorrectPasswordString.Text);
        }

        internal void NotifyNetworkError()
        {
            DisplayError(_networkErrorText.Text);
        }

        protected override async Task<bool> TryContinue()
        {
            var password = _passwordInputField.text;
            // Returns synchronously: the result is only whether the password is non-blank.
            return IsPasswordValid(password);
        }

        private bool IsPasswordValid(string password)
        {
            // Whitespace-only input such as "   " is rejected the same way as an empty string.
            return !string.IsNullOrWhiteSpace(password);
        }

        private void EnableError(bool isEnabled)
        {
            _errorMessage.enabled = isEnabled;
        }

        private void DisplayError(string text)
        {
            _errorMessage.text = text;
            EnableError(true);
        }

        private void RequestPasswordReset()
        {
            _forgottenPasswordRequestEvent?.Invoke();
        }

        private void EnableRequestResetPasswordButton()
        {
            _forgottenPasswordButtonUIHandler.SetDisabled(false);
        }

        private void OnPasswordEditEnded(string password)
        {
            SetDisableContinueButton(!IsPasswordValid(password));
        }

        private void OnForgottenPasswordButtonClicked()
        {
            // While the cooldown runs, a click is logged and ignored, so no reset request is
            // raised.
            if (_passwordResetEmailCooldown.IsRunning)
            {
                IDrasarioLogger.Log<GCU3Tags.MyDorvolia>(GetType().Name, $"Password Reset under cooldown...");
                return;
            }

            RequestPasswordReset();
        }
    }
}

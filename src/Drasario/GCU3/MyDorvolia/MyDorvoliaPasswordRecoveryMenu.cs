using System.Text.RegularExpressions;
using System.Threading.Tasks;

using TMPro;
using UnityEngine;

using Drasario.Core.Localization;

namespace Drasario.GCU3.MyDorvolia
{
    /// <summary>
    /// Menu to request a password recovery email
    /// </summary>
    public sealed class MyDorvoliaPasswordRecoveryMenu : IMyDorvoliaMenu<MyDorvoliaPasswordRecoveryMenuContext>
    {
        #region Serialized fields
        /// <summary>
        /// Field displaying the email
        /// </summary>
        [SerializeField] private TMP_InputField _emailInputField = default;
        
        /// <summary>
        /// One label is shared by the email format error and the network error.
        /// </summary>
        [SerializeField] private TextMeshProUGUI _errorText = default;
        
        [Header("Errors")]
        /// <summary>
        /// Error singifying the email format is invalid.
        /// </summary>
        [SerializeField] private LocalizedString _invalidEmailFormatError = default;
        /// <summary>
        /// Error message indication a network error.
        /// </summary>
        [SerializeField] private LocalizedString _networkErrorText = default;

        [Header("Regex for email validation")]
        /// <summary>
        /// Regex used to validate the email's content
        /// </summary>
        [SerializeField] private string _emailRegex = default;
        #endregion

        internal string Email => _emailInputField.text;

        protected override void Awake()
        {
            base.Awake();
            
            _emailInputField.onEndEdit.AddListener(OnEmailEditEnded);
            
            _errorText.enabled = false;
        }

        protected override void OnDestroy()
        {
            if (_emailInputField != null)
                _emailInputField.onEndEdit.RemoveListener(OnEmailEditEnded);
            
            base.OnDestroy();
        }

        public override void Hide()
        {
            _errorText.enabled = false;
            
            base.Hide();
        }

        internal void SetEmailInputField(string email)
        {
            // Assigning .text directly does not raise onEndEdit, so the button state has to be set
            // here by hand.
            _emailInputField.text = email;
            // Check is the email we are filling in, is already valid, so we don't have to manually validate it
            SetDisableContinueButton(!IsEmailValid(email));
        }

        private bool IsEmailValid(string email)
        {
            return Regex.IsMatch(email, _emailRegex);
        }

        protected override Task<bool> TryContinue()
        {
            // With an empty pattern every address passes, including an empty one.
            if (!IsEmailValid(_emailInputField.text))
            {
                return Task.FromResult(false);
            }

            return Task.FromResult(true);
        }

        /// <summary>
        /// Intended for the caller to use when its recovery request fails, since this menu sends
        /// nothing itself.
        /// </summary>
        internal void NotifyNetworkError()
        {
            _errorText.text = _networkErrorText.Text;
            _errorText.enabled = true;
        }

        private void EnableEmailFormatError(bool enable)
        {
            // The format message is written even when it is being hidden.
            _errorText.text = _invalidEmailFormatError.Text;
            _errorText.enabled = enable;
        }

        private void OnEmailEditEnded(string newEmail)
        {
            bool isEmailValid = IsEmailValid(newEmail);
            
            EnableEmailFormatError(!isEmailValid);
            SetDisableContinueButton(!isEmailValid);
        }
    }
}

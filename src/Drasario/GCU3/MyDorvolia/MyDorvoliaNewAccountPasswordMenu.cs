/*
 * Collects a new account password entered twice and enables continue only when the first entry
 * matches the configured regex and both entries are equal. Both fields share one end-of-edit check
 * of these rules. On continue, the same local checks run again before DorvoliaService validates
 * the password remotely, and any reasons it returns are listed in the error label. Password reads
 * both fields on each access and throws PasswordNotIdenticalException when they differ, so it
 * should be read only after the entries match.
 */
using System;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

using Drasario.Common;
using Drasario.Core.Localization;
using Drasario.GCU3.Network;

using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.GCU3.MyDorvolia
{
    /// <summary>
    /// Error if the password and repeated passwords are not identical
    /// </summary>
    internal sealed class PasswordNotIdenticalException : Exception
    {
    }

    /// <summary>
    /// Menu to answer the new password account question
    /// </summary>
    public sealed class MyDorvoliaNewAccountPasswordMenu : IMyDorvoliaMenu<MyDorvoliaNewAccountPasswordMenuContext>
    {
        #region Serialized fields
        /// <summary>
        /// Field displaying the password
        /// </summary>
        [SerializeField] private TMP_InputField _passwordInputField = default;

        /// <summary>
        /// Field displaying the repeated password
        /// </summary>
        [SerializeField] private TMP_InputField _repeatPasswordInputField = default;
        
        /// <summary>
        /// A single label shared by network errors and by the server's list of failed requirements.
        /// </summary>
        [SerializeField] private TextMeshProUGUI _errorText = default;

        [SerializeField] private LocalizedString _networkErrorText = default;

        [Header("Regex for password validation")]
        /// <summary>
        /// Regex used to validate the password's content
        /// </summary>
        /// <remarks>
        /// Should be the same regex as
        /// <see cref="MyDorvoliaNewAccountUsernameMenu._usernameRegex"/>
        /// </remarks>
        [SerializeField] private string _passwordRegex = default;
        #endregion

        /// <summary>
        /// Reads the live field text on every access, so the result reflects the latest edits
        /// rather than a value captured at validation time.
        /// </summary>
        internal string Password
        {
            get
            {
                string currentPassword = _passwordInputField.text;
                string currentRepeatPassword = _repeatPasswordInputField.text;

                if (currentPassword != currentRepeatPassword)
                    throw new PasswordNotIdenticalException();
                
                return currentPassword;
            }
        }

        protected override void Awake()
        {
            base.Awake();
            
            _passwordInputField.onEndEdit.AddListener(OnPasswordEditEnded);
            _repeatPasswordInputField.onEndEdit.AddListener(OnRepeatPasswordEditEnded);
            
            // The error label starts hidden and continue starts disabled until both fields pass
            // the local checks.
            EnableErrorMessage(false);
            SetDisableContinueButton(true);
        }

        protected override void OnDestroy()
        {
            if (_passwordInputField != null)
                _passwordInputField.onEndEdit.RemoveListener(OnPasswordEditEnded);

            if (_repeatPasswordInputField != null)
                _repeatPasswordInputField.onEndEdit.RemoveListener(OnRepeatPasswordEditEnded);
            
            base.OnDestroy();
        }

        public override void Hide()
        {
            _errorText.enabled = false;
            
            base.Hide();
        }

        /// <summary>
        /// Regex.IsMatch succeeds if the pattern matches anywhere in the text, so the configured
        /// pattern needs anchors to constrain the whole password.
        /// </summary>
        private bool IsPasswordValid(string password)
        {
            return Regex.IsMatch(password, _passwordRegex);
        }

        private bool ArePasswordsIdentical()
        {
            string currentPassword = _passwordInputField.text;
            string currentRepeatPassword = _repeatPasswordInputField.text;

            return currentPassword == currentRepeatPassword;
        }

        /// <summary>
        /// Checks the format before equality, and both must hold. Only the first field is tested
        /// against the regex; the repeated entry is covered by the equality check.
        /// </summary>
        private bool ArePasswordRequirementsValid()
        {
            if (!IsPasswordValid(_passwordInputField.text))
                return false;

            if (!ArePasswordsIdentical())
                return false;

            return true;
        }

        /// <summary>
        /// Local failures only disable continue and leave the current error label as it is. Passing
        /// both checks hides the label, including any server reasons left from an earlier attempt.
        /// </summary>
        private void HandlePasswordRequirementsErrors()
        {
            if (!IsPasswordValid(_passwordInputField.text))
            {
                SetDisableContinueButton(true);
                return;
            }
            
            if (!ArePasswordsIdentical())
            {
                SetDisableContinueButton(true);
                return;
            }

            EnableErrorMessage(false);
            SetDisableContinueButton(false);
        }

        /// <inheritdoc cref="IMyDorvoliaMenu.TryContinue"/>
        protected override async Task<bool> TryContinue()
        {
            // This check also guarantees that both fields are equal, so reading Password below
            // cannot throw.
            if (!ArePasswordRequirementsValid())
            {
                return false;
            }

            var validatePasswordRequirementsRequest = new ValidatePasswordRequirementsRequestDTO
            {
                password = Password
            };

            IDrasarioLogger.LogDebug<GCU3Tags.MyDorvolia>(GetType().Name, "Requesting password requirements validation...");
            ServiceResponse<ValidatePasswordRequirementsResponseDTO,
                    ValidatePasswordRequirementsRequest.ValidatePasswordRequirementsError> serviceResponse =
                await DorvoliaService.Instance.ValidatePasswordRequirements(validatePasswordRequirementsRequest);

            if (serviceResponse.IsNetworkError)
            {
                DisplayError(_networkErrorText);
                return false;
            }

            if (!serviceResponse.IsSuccess)
            {
                IDrasarioLogger.LogError<GCU3Tags.MyDorvolia>(GetType().Name, $"Failed to validate the password requirements: {serviceResponse.FunctionalErrorCode}");
                // The label is cleared first, and each reason is appended with a trailing newline,
                // so reasons A and B give A, newline, B, newline.
                _errorText.text = string.Empty;
                foreach (string reason in serviceResponse.Response.Reasons)
                {
                    _errorText.text += reason + '\n';
                }
                EnableErrorMessage(true);

                return false;
            }

            IDrasarioLogger.LogDebug<GCU3Tags.MyDorvolia>(GetType().Name,
                "Password requirements validated.");
            return true;
        }

        private void DisplayError(LocalizedString localizedString)
        {
            _errorText.text = localizedString.Text;
            EnableErrorMessage(true);
        }

        private void EnableErrorMessage(bool enabled)
        {
            _errorText.enabled = enabled;
        }

        /// <summary>
        /// Editing either field reruns the same check, because a change to one entry can make or
        /// break the match with the other.
        /// </summary>
        private void OnPasswordEditEnded(string password)
        {
            HandlePasswordRequirementsErrors();
        }

        private void OnRepeatPasswordEditEnded(string password)
        {
            HandlePasswordRequirementsErrors();
        }
    }
}

/*
 * Checks a new account username when the player finishes editing it: length first, then the
 * configured regex, then an availability query to DorvoliaService. The results are stored in
 * _isUsernameValid and _isUsernameAvailable, which TryContinue reads without calling the service
 * again. Continue is enabled only when every check passes, and Username returns the live field
 * text.
 */
using System;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using Drasario.Core.Localization;
using Drasario.Common;
using Drasario.GCU3.Network;

namespace Drasario.GCU3.MyDorvolia
{
    /// <summary>
    /// Menu to answer the new account username question
    /// </summary>
    public sealed class MyDorvoliaNewAccountUsernameMenu : IMyDorvoliaMenu<MyDorvoliaNewAccountUsernameMenuContext>
    {
        [SerializeField] private string _usernameRegex = string.Empty;

        #region Serialized fields
        /// <summary>
        /// Field displaying the username
        /// </summary>
        [SerializeField] private TMP_InputField _usernameInputField = default;

        [SerializeField] private TextMeshProUGUI _errorText = default;

        /// <summary>
        /// Error returned if the username do not follow the
        /// username rule
        /// </summary>
        [SerializeField] private LocalizedString _invalidUsernameFormatString = default;
        /// <summary>
        /// Error returned if the username already exists
        /// </summary>
        [SerializeField] private LocalizedString _usernameAlreadyExistsString = default;
        
        /// <summary>
        /// Error returned if username contains less than 4 or more than 15 characters
        /// </summary>
        [SerializeField] private LocalizedString _toManyCharacterError = default;
        
        
        /// <summary>
        /// Error message indication a network error.
        /// </summary>
        [SerializeField] private LocalizedString _networkErrorText = default;
        #endregion

        /// <summary>
        /// Set by each edit that reaches the availability query. It is false until then, so
        /// TryContinue refuses before the first completed check.
        /// </summary>
        private bool _isUsernameAvailable;

        private bool _isUsernameValid;

        /// <summary>
        /// Written by CheckForUsernameAvailability so the edit handler can tell a network failure
        /// apart from a name that is taken.
        /// </summary>
        private bool _hasNetworkError;

        internal string Username
        {
            get => _usernameInputField.text;
        }

        protected override void Awake()
        {
            base.Awake();
            
            _usernameInputField.onEndEdit.AddListener(OnUsernameEditEnded);
            
            _errorText.enabled = false;
            SetDisableContinueButton(true);
        }

        protected override void OnDestroy()
        {
            if (_usernameInputField != null)
                _usernameInputField.onEndEdit.RemoveListener(OnUsernameEditEnded);
            
            base.OnDestroy();
        }

        public override void Hide()
        {
            _errorText.enabled = false;
            
            base.Hide();
        }

        /// <summary>
        /// Makes no service call of its own; it only reads the flags left by the last edit check.
        /// </summary>
        protected override Task<bool> TryContinue()
        {
            if (!_isUsernameAvailable || !_isUsernameValid)
            {
                return Task.FromResult(false);
            }

            return Task.FromResult(true);
        }

        private bool IsUsernameValid(string username)
        {
            // Regex.IsMatch accepts a match anywhere in the text, so the configured pattern
            // decides through anchors whether it covers the whole username.
            return Regex.IsMatch(username, _usernameRegex);
        }

        /// <summary>
        /// Any unsuccessful response, network or functional, reports the name as unavailable. The
        /// caller checks _hasNetworkError first to choose which message to show.
        /// </summary>
        private async Task<bool> CheckForUsernameAvailability(string username)
        {
            ServiceResponse<DorvoliaBoolResponseDTO, AvailableUsernameRequest.AvailableUsernameError> serviceResponse =
                await DorvoliaService.Instance.IsUsernameAvailable(username);

            _hasNetworkError = serviceResponse.IsNetworkError;
            
            if (!serviceResponse.IsSuccess)
            {
                IDrasarioLogger.LogError<GCU3Tags.MyDorvolia>(GetType().Name, $"Failed while requesting the username availability: {serviceResponse.FunctionalErrorCode}.");
                return false;
            }
            
            return serviceResponse.Response.data;
        }

        private void DisplayError(LocalizedString localizedString)
        {
            _errorText.text = localizedString.Text;
            _errorText.enabled = true;
        }

        /// <summary>
        /// Declared async void so it can be registered as an onEndEdit listener while it awaits the
        /// service.
        /// </summary>
        private async void OnUsernameEditEnded(string username)
        {
            // Accepts 4 to 15 characters inclusive. A 3-character or 16-character name stops here
            // with the length message before any regex or network work.
            if (username.Length > 15 || username.Length < 4)
            {
                DisplayError(_toManyCharacterError);
                SetDisableContinueButton(true);
                return;
            }
            
            
            _isUsernameValid = IsUsernameValid(username);
            if (!_isUsernameValid)
            {
                DisplayError(_invalidUsernameFormatString);
                SetDisableContinueButton(true);
                return;
            }

            _isUsernameAvailable = await CheckForUsernameAvailability(username);
            // The network check comes before the availability check because a failed request also
            // leaves _isUsernameAvailable false.
            if (_hasNetworkError)
            {
                DisplayError(_networkErrorText);
                SetDisableContinueButton(true);
                return;
            }
            if (!_isUsernameAvailable)
            {
                DisplayError(_usernameAlreadyExistsString);
                SetDisableContinueButton(true);
                return;
            }
            
            _errorText.enabled = false;
            SetDisableContinueButton(false);
        }
    }    
}

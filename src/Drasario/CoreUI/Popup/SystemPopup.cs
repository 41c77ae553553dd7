/*
 * System popup that displays a level, a numeric code and a message and resolves as Accept when its
 * button is clicked; as a ContextualizedPopup using NotCancellablePopupContext it keeps that
 * context pushed while shown.
 */
using Drasario.Core.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.CoreUI.Popup
{
    public class SystemPopup : ContextualizedPopup<NotCancellablePopupContext>
    {
        [SerializeField]
        private TextMeshProUGUI _titleText;
        [SerializeField]
        private TextMeshProUGUI _messageText;
        [SerializeField]
        private Button _acceptButton;

        private SystemPopupLevel _level;
        private int _code;
        private string _message = string.Empty;

        public override void Init(IPopupParameters parameters = null)
        {
            // The direct cast means parameters must be SystemPopupParameters; null or any other
            // type makes this method throw.
            var typedParameters = (SystemPopupParameters)parameters;
            _level = typedParameters._level;
            _code = typedParameters._code;
            _message = typedParameters._message;

            _titleText.text = _level.ToString();
            // Example: code 7 with message "Disk full" is displayed as "(7) Disk full".
            _messageText.text = $"({_code}) {_message}";

            // Each Init adds one more listener; since OnAccept only sets the result, repeated
            // listeners have the same effect as one.
            _acceptButton.onClick.AddListener(OnAccept);
        }
    }
}

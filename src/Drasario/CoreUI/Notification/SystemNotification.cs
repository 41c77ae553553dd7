/*
 * Notification that displays a level, a numeric code and a message and resolves as Accept when its
 * button is clicked; timeout and the other outcomes come from the base class.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.CoreUI.Notification
{
    public class SystemNotification : INotification
    {
        [SerializeField]
        private TextMeshProUGUI _titleText;
        [SerializeField]
        private TextMeshProUGUI _messageText;
        [SerializeField]
        private Button _acceptButton;

        private SystemNotificationLevel _level;
        private int _code;
        private string _message = string.Empty;

        public override void Init(INotificationParameters parameters = null)
        {
            // The direct cast means parameters must be SystemNotificationParameters; null or any
            // other type makes this method throw.
            var typedParameters = (SystemNotificationParameters)parameters;
            _level = typedParameters._level;
            _code = typedParameters._code;
            _message = typedParameters._message;

            _titleText.text = _level.ToString();
            // Example: code 42 with message "Timeout" is displayed as "(42) Timeout".
            _messageText.text = $"({_code}) {_message}";

            // Each Init adds one more listener; since OnAccept only sets the result, repeated
            // listeners have the same effect as one.
            _acceptButton.onClick.AddListener(OnAccept);
        }
    }
}

/*
 * Toggles a password field between hidden and plain text when a button is clicked, and swaps the
 * button image to match. Awake treats the image's current sprite as the one for the field's
 * starting mode and the serialized counterpart as the one for the other mode.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Drasario.GCU3.MyDorvolia
{
    internal sealed class PasswordFieldHandler : MonoBehaviour
    {
        [SerializeField]
        private TMP_InputField _passwordField;
        [SerializeField]
        private Button _showHideButton;
        [SerializeField]
        private Image _image;
        [SerializeField]
        private Sprite _counterpartSprite;

        private Sprite _hideSprite;
        private Sprite _showSprite;

        private void Awake()
        {
            // Example: the field starts as Password with sprite A and counterpart B. Then hide is
            // A and show is B, so the first click shows B with plain text and the second restores
            // A.
            if (_passwordField.contentType == TMP_InputField.ContentType.Password)
            {
                _showSprite = _counterpartSprite;
                _hideSprite = _image.sprite;
            }
            else
            {
                _showSprite = _image.sprite;
                _hideSprite = _counterpartSprite;
            }

            _showHideButton.onClick.AddListener(OnShowHideButtonClick);
        }

        private void OnDestroy()
        {
            if (_showHideButton != null)
            {
                _showHideButton.onClick.RemoveListener(OnShowHideButtonClick);
            }
        }

        private void OnShowHideButtonClick()
        {
            if (_passwordField.contentType == TMP_InputField.ContentType.Password)
            {
                _passwordField.contentType = TMP_InputField.ContentType.Standard;
                _image.sprite = _showSprite;
            }
            else
            {
                _passwordField.contentType = TMP_InputField.ContentType.Password;
                _image.sprite = _hideSprite;
            }

            // Forces the label to redraw, so that changing the content type masks or reveals the
            // text already typed.
            _passwordField.ForceLabelUpdate();
        }
    }
}

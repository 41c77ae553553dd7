/*
 * Keeps a text field locked behind a button. Pressing the button hands focus to the field, and
 * ending the edit hands it back.
 */
using Drasario.Common;
using Drasario.GCU3.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.GCU3.MyDorvolia
{
    public sealed class InputFieldButtonHandler : MonoBehaviour
    {
        [SerializeField]
        private Button _button;
        [SerializeField]
        private TMP_InputField _inputField;


        private void OnDestroy()
        {
            if (_button != null)
            {
                _button.onClick.RemoveListener(OnButtonPressed);
            }

            if (_inputField != null)
            {
                _inputField.onEndEdit.RemoveListener(OnEndEdit);
            }
        }

        private void Awake()
        {
            // If either reference is missing, Awake logs and returns before subscribing anything,
            // so the component does nothing.
            if (_button == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.MyDorvolia>($"Missong Button !");
                return;
            }

            if (_inputField == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.MyDorvolia>($"Missing InputField !");
                return;
            }

            _button.onClick.AddListener(OnButtonPressed);
            _inputField.onEndEdit.AddListener(OnEndEdit);
            // The field starts disabled so that it can only be reached through the button.
            _inputField.enabled = false;
        }

        private void OnButtonPressed()
        {
            _button.enabled = false;
            _inputField.enabled = true;
            _inputField.Select();
        }

        private void OnEndEdit(string text)
        {
            _button.enabled = true;
            _inputField.enabled = false;

            // The button is reselected only while its object is active in the hierarchy.
            if (_button.gameObject.activeInHierarchy)
            {
                _button.Select();
            }
        }
    }
}

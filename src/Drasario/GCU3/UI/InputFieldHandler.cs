/*
 * Pairs a Button with a TMP_InputField so that the field becomes editable only after the button is
 * clicked. A click disables the button, then enables and selects the field. Ending the edit
 * reverses this, gives selection back to the button if it is active, clears the wrong-entry
 * feedback and raises EditEnded with the text. When the field has a character limit, each change
 * can strip a disallowed last character, writes the text back and refreshes a count-over-limit
 * label. The wrong-entry feedback is two inspector UnityEvents fired by EnableWrongEntry and
 * DisableWrongEntry.
 */
using System;
using System.Text.RegularExpressions;
using Drasario.Common;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Drasario.GCU3.UI
{
    public class InputFieldHandler: MonoBehaviour
    {
        [SerializeField] private Button _button;
        [SerializeField] private TMP_InputField _inputField;
        [SerializeField] private TextMeshProUGUI _charatersCountText;
        [SerializeField] private bool _allowOnlySimpleCharacters;

        public TMP_InputField InputField => _inputField;
        
        [SerializeField] private UnityEvent _onWrongEntryEnable = new UnityEvent();
        
        [SerializeField] private UnityEvent _onWrongEntryDisable = new UnityEvent();

        private Action<string> _editEndedEvent;
        /// <summary>
        /// The add accessor removes before adding, so a handler subscribed twice is invoked only
        /// once.
        /// </summary>
        public event Action<string> EditEnded
        {
            add
            {
                _editEndedEvent -= value;
                _editEndedEvent += value;
            }
            remove
            {
                _editEndedEvent -= value;
            }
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

            // Selection returns to the button only while it is active in the hierarchy.
            if (_button.gameObject.activeInHierarchy)
            {
                _button.Select();
            }
			
			DisableWrongEntry();
            
            _editEndedEvent?.Invoke(text);
        }
        
        private void OnValueChanged(string text)
        {
            DisableWrongEntry();
            // Filtering and the counter run only with a positive limit; with a limit of 0 the text
            // passes through untouched.
            if (_inputField.characterLimit > 0)
            {
                if (_allowOnlySimpleCharacters)
                {
                    // Anchored at both ends, so the whole text must consist of ASCII letters,
                    // digits and spaces.
                    var regex = new Regex(@"^[a-zA-Z0-9 ]*$");
                    
                    if (text.Length > 0 && !regex.IsMatch(text))
                    {
                        // Only the last character is dropped: typing ab! leaves ab.
                        text = text.Substring(0, text.Length-1);
                    }
                }

                _inputField.text = text;
                
                RefreshCharatersCountTextIfNeeded();
            }
        }
        
        public void EnableWrongEntry()
        {
            _onWrongEntryEnable?.Invoke();
        }
        
        public void DisableWrongEntry()
        {
            _onWrongEntryDisable?.Invoke();
        }
        
        protected void Awake()
        {
            // If either reference is missing, Awake logs and returns before wiring any listener or
            // disabling the field.
            if (_button == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>($"No Button !");
                return;
            }
            
            if (_inputField == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>($"No InputField !");
                return;
            }

            _button.onClick.AddListener(OnButtonPressed);
            _inputField.onEndEdit.AddListener(OnEndEdit);
            _inputField.onValueChanged.AddListener(OnValueChanged);
            // The field starts disabled so it can only be entered through the button.
            _inputField.enabled = false;

            DisableWrongEntry();

            RefreshCharatersCountTextIfNeeded();
        }

        private void RefreshCharatersCountTextIfNeeded()
        {
            if (_inputField.characterLimit > 0 && _charatersCountText != null)
            {
                // For example, 7 characters with a limit of 20 shows 7/20.
                _charatersCountText.text = $"{_inputField.text.Length}/{_inputField.characterLimit}";
            }
        }

        protected void OnDestroy()
        {
            _button?.onClick?.RemoveListener(OnButtonPressed);
            _inputField?.onEndEdit.RemoveListener(OnEndEdit);
            _inputField?.onValueChanged.RemoveListener(OnValueChanged);
            // Drops all EditEnded subscribers along with the UI listeners.
            _editEndedEvent = null;
        }
    }
}

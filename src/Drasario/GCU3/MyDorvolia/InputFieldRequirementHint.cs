/*
 * Checks an input field's text against a serialized regular expression on every change and shows
 * the result by recolouring a text element and firing the validated or invalidated event. Effects
 * run only when the outcome flips, except on the first check, which always applies one side.
 */
using UnityEngine;
using UnityEngine.Events;
using System.Text.RegularExpressions;
using TMPro;

namespace Drasario.GCU3.MyDorvolia
{
    internal sealed class InputFieldRequirementHint : MonoBehaviour
    {
        [SerializeField]
        private Color _validatedColor = Color.white;
        [SerializeField]
        private Color _invalidatedColor = Color.white;

        [SerializeField]
        private TMP_InputField _targetInputField;
        [SerializeField]
        private TextMeshProUGUI _targetText;

        [SerializeField]
        private string _regex;

        [SerializeField]
        private UnityEvent _onValidated;
        [SerializeField]
        private UnityEvent _onInvalidated;

        private bool _wasRequirementsMet;
        private bool _initialized;

        private void Start()
        {
            _initialized = false;
            // The listener is attached before the first check so that later edits are seen. The
            // initial check then applies a state for the text already present.
            _targetInputField.onValueChanged.AddListener(OnInputFieldValueChanged);
            EvaluateRequirement(_targetInputField.text);
        }

        private void OnDestroy()
        {
            if (_targetInputField != null)
            {
                _targetInputField.onValueChanged.RemoveListener(OnInputFieldValueChanged);
            }
        }

        private void EvaluateRequirement(string text)
        {
            var match = Regex.IsMatch(text, _regex);
            // Example with a pattern that needs a digit: "" first applies invalid, "a" changes
            // nothing, and "a1" applies valid once.
            if (match && (!_wasRequirementsMet || !_initialized))
            {
                _targetText.color = _validatedColor;
                _onValidated?.Invoke();
                _wasRequirementsMet = true;
            }
            else if (!match && (_wasRequirementsMet || !_initialized))
            {
                _targetText.color = _invalidatedColor;
                _onInvalidated?.Invoke();
                _wasRequirementsMet = false;
            }

            _initialized = true;
        }

        private void OnInputFieldValueChanged(string newValue)
        {
            EvaluateRequirement(newValue);
        }
    }
}

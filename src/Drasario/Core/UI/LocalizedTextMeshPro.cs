/*
 * Keeps a TextMeshPro label in step with a localized string. On enable it subscribes to the
 * string's load event, initializes the string and reloads it. Each loaded text is stored as raw
 * text, passed through the registered token replacements, written to the cached text component and
 * announced through OnTextValueChanged. Update compares the string's identifier with the one last
 * loaded every frame and reloads when they differ, so changing the identifier refreshes the label
 * in edit mode as well as at runtime.
 */
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System;
using Drasario.Common;
using Drasario.Core.Localization;

namespace Drasario.Core.UI
{
    [ExecuteInEditMode]
    [UseVisualElements]
    public class LocalizedTextMeshPro : MonoBehaviour
    {
        [SerializeField]
        private LocalizedString _string = new LocalizedString();

        /// <summary>
        /// Holds the identifier used at the last reload; Update compares the current identifier
        /// with it to detect a change.
        /// </summary>
        private string _lastId = string.Empty;

        private System.Action _onTextValueChangedEvent;

        public event System.Action OnTextValueChanged
        {
            add
            {
                // Removing the handler before adding it keeps each handler subscribed at most
                // once, so a repeated subscription does not make it fire twice.
                _onTextValueChangedEvent -= value;
                _onTextValueChangedEvent += value;
            }
            remove
            {
                _onTextValueChangedEvent -= value;
            }
        }

        public LocalizedString String { get { return _string; } }

        private System.Collections.Generic.Dictionary<string, string> _replacementStrings = new System.Collections.Generic.Dictionary<string, string>();

        private string _rawText = string.Empty;
        private string _text = string.Empty;

        public TextMeshProUGUI TextMesh
        {
            get
            {
                if (_textMesh == null)
                {
                    _textMesh = gameObject.GetComponent<TextMeshProUGUI>();
                }

                return _textMesh;
            }
        }

        private TextMeshProUGUI _textMesh = null;

        public bool SetUniqueId(string uniqueId)
        {
            return _string.SetIdentifier(uniqueId);
        }

        /// <summary>
        /// Reformats only when the token is new or its replacement text has changed; setting the
        /// same value again leaves the label untouched.
        /// </summary>
        public void AddReplacementString(string reserved, string replacement)
        {
            if (_replacementStrings.ContainsKey(reserved))
            {
                if (_replacementStrings[reserved] != replacement)
                {
                    _replacementStrings[reserved] = replacement;
                    FormatString();
                }
            }
            else
            {
                _replacementStrings.Add(reserved, replacement);
                FormatString();
            }
        }

        public void FormatString()
        {
            _text = ReplaceAllReservedStrings(_rawText);

            // Writes only to a component already cached by OnEnable, TextMesh or GetTextMesh; with
            // nothing cached, _text is still updated but nothing is displayed.
            if (_textMesh != null)
            {
                _textMesh.text = _text;
                _textMesh.ForceMeshUpdate();
                _textMesh.UpdateMeshPadding();
            }
        }

        /// <summary>
        /// Does the same lazy lookup as TextMesh; both fill the cache that FormatString writes to.
        /// </summary>
        public TextMeshProUGUI GetTextMesh()
        {
            if (_textMesh == null)
            {
                _textMesh = gameObject.GetComponent<TextMeshProUGUI>();
            }

            return _textMesh;
        }
        
        protected void OnEnable()
        {
            // The component is fetched again on every enable, so one added or replaced while this
            // behaviour was disabled is picked up.
            _textMesh = gameObject.GetComponent<TextMeshProUGUI>();

            // Subscribing before Init means any load event that Init raises already reaches
            // OnTextChanged.
            _string.TextLoadedEvent += OnTextChanged;
            _string.Init();
            
            UpdateText();
        }

        protected void OnDisable()
        {
            // Pairs with the subscription in OnEnable, so a disable and re-enable cycle does not
            // register the handler twice.
            _string.TextLoadedEvent -= OnTextChanged;
        }
        
        protected void Update()
        {
            if (_string.Identifier != _lastId)
            {
                UpdateText();
            }
        }

        /// <summary>
        /// Keeps the unformatted text so that later AddReplacementString calls can reformat from it
        /// without reloading the string.
        /// </summary>
        private void OnTextChanged(string identifier, string newText)
        {
            _rawText = newText;
            FormatString();
            _onTextValueChangedEvent?.Invoke();
        }

        private static string ReplaceReservedString(string txt, string reserved, string replacement)
        {
            if (!txt.IsNullOrWhiteSpace())
            {
                return txt.Replace(reserved, replacement);
            }

            return txt;
        }

        private string ReplaceAllReservedStrings(string txt)
        {
            if (txt.IsNullOrWhiteSpace() || _replacementStrings == null)
            {
                return txt;
            }

            // Replacements are applied one after another to the running result in dictionary
            // order, so a replacement value that contains another token can itself be replaced.
            foreach (var rs in _replacementStrings)
            {
                txt = ReplaceReservedString(txt, rs.Key, rs.Value);
            }

            return txt;
        }

        private void UpdateText()
        {
            // _lastId is recorded before the reload so that Update does not trigger again for the
            // same identifier.
            _lastId = _string.Identifier;
            _string.ReloadText();
            OnTextChanged(_string.Identifier, _string.Text);
        }
    }
}
